/*
 * Holds the login-stack pages and switches which one is shown through SelectedAuthenicationModel.
 * The pages are login, sign-up, forgot password, reset password, two-factor and code-sent. Each
 * page view model is built with this instance and calls back into its Navigate/open methods to
 * move between pages. The shared Username carries the email from page to page. _lastPage records
 * which flow opened the code-sent page, and that page uses it to pick its resend call and return
 * target. RelayCommand wraps plain actions as ICommands whose CanExecute WPF re-checks through
 * CommandManager.
 */
using Obdavex.Helpers;
using Obdavex.ViewModels.LoginStack.Login;
using Obdavex.ViewModels.LoginStack.ForgetPass;
using Obdavex.ViewModels.LoginStack.SignUp;
using Obdavex.ViewModels.LoginStack.TwoFa;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Obdavex.ViewModels.LoginStack
{
    public class AuthenicationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the page on screen; it is null until the constructor selects LoginVM.
        /// </summary>
        private object _selectedViewModel;
        public LoginViewModel LoginVM { get; }
        public SignupViewModel SignupVM { get; }
        public ForgetPasswordViewModel ForgotPasswordVM { get; }
        public ResetPasswordViewModel ResetPasswordVM { get; }
        /// <summary>
        /// Reassigned on every code-sent visit, so each visit gets a fresh countdown; it is null
        /// until the first open method succeeds.
        /// </summary>
        public CodeSendViewModel CodeSendVM { get; private set; }
        public TwoFaLoginViewModel TwoFaLoginVM { get; }

        // 🔥 Use 'object' NOT 'IViewModel'
        public object SelectedAuthenicationModel
        {
            get => _selectedViewModel;
            set
            {
                // Reference comparison, so selecting the page already shown raises no
                // notification.
                if (_selectedViewModel == value)
                    return;

                _selectedViewModel = value;
                OnPropertyChanged(nameof(SelectedAuthenicationModel));
            }
        }

        private string _username = "";
        public string Username
        {
            get => _username;
            set
            {
                // Null becomes empty, so the IsNullOrWhiteSpace guards and the copies into child
                // forms never see null.
                _username = value ?? "";
                OnPropertyChanged(nameof(Username));
            }
        }

        /// <summary>
        /// Flow marker handed to CodeSendViewModel, which compares it with "SignUp", "FpPass" and
        /// "LoginVerification". Login and two-factor navigation leave it unchanged, so it keeps the
        /// last flow that set it.
        /// </summary>
        private string _lastPage = "Login";

        public AuthenicationViewModel()
        {
            
            // A password found in settings is moved into AuthSession only when a username is also
            // stored, but it is wiped from settings in both cases.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.Password))
            {
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.Username))
                {
                    ApiManager.AuthSession.SaveProtectedLogin(
                        Properties.Settings.Default.Username,
                        Properties.Settings.Default.Password
                    );
                }

                // Güvenlik: settings.xml'deki plaintext şifreyi sil
                Properties.Settings.Default.Password = string.Empty;
                Properties.Settings.Default.Save();
            }



            // The child pages get this instance so they can navigate and read the shared Username.
            LoginVM = new LoginViewModel(this);
            SignupVM = new SignupViewModel(this);
            ForgotPasswordVM = new ForgetPasswordViewModel(this);
            ResetPasswordVM = new ResetPasswordViewModel(this);
            TwoFaLoginVM = new TwoFaLoginViewModel(this);

            SelectedAuthenicationModel = LoginVM;
        }

        public void NavigateToLogin() => SelectedAuthenicationModel = LoginVM;

        public void NavigateToTwoFaLogin(string challengeToken, string username, string password)
        {
            // Prepare runs before the switch, so the two-factor page already holds the challenge
            // and credentials when it is shown.
            TwoFaLoginVM.Prepare(challengeToken, username, password);
            SelectedAuthenicationModel = TwoFaLoginVM;
        }

        public void NavigateToSignUp()
        {
            _lastPage = "SignUp";
            SelectedAuthenicationModel = SignupVM;
        }

        public void NavigateToForgotPassword()
        {
            _lastPage = "FpPass";
            SelectedAuthenicationModel = ForgotPasswordVM;
        }
        public void NavigateToResetPassword(string email = null)
        {
            _lastPage = "FpPass";
            // With no email argument, the reset page is prefilled from the shared Username.
            ResetPasswordVM.Prefill(email ?? Username);
            SelectedAuthenicationModel = ResetPasswordVM;
        }
        public void openCodeSendPage()
        {
            // A blank email shows a warning and leaves the current page and CodeSendVM as they
            // were.
            if (string.IsNullOrWhiteSpace(this.Username))
            {
                System.Windows.MessageBox.Show(
                    "Please enter your email address.",
                    "Obdavex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            // The email is copied into the login and forgot-password forms so they show it when
            // the user returns to them.
            LoginVM.Username = this.Username;
            ForgotPasswordVM.Email = this.Username;
    
            // No password is passed, so the code page stores an empty verification password.
            CodeSendVM = new CodeSendViewModel(this, _lastPage, this.Username);
            SelectedAuthenicationModel = CodeSendVM;
        }

        public void openSignUpCodeSendPage()
        {
            if (string.IsNullOrWhiteSpace(this.Username))
            {
                System.Windows.MessageBox.Show(
                    "Please enter your email address.",
                    "Obdavex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            LoginVM.Username = this.Username;
            SignupVM.Email = this.Username;
       
            // _lastPage is not set here, so it relies on NavigateToSignUp having set "SignUp". The
            // sign-up password goes along so that a resend can request email verification with it.
            CodeSendVM = new CodeSendViewModel(this, _lastPage, this.Username, SignupVM.Password);
            SelectedAuthenicationModel = CodeSendVM;
        }

        public void OpenLoginVerificationCodeSendPage()
        {
            if (string.IsNullOrWhiteSpace(this.Username))
            {
                System.Windows.MessageBox.Show(
                    "Please enter your email address.",
                    "Obdavex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            // Setting "LoginVerification" makes resend use email verification and makes Edit email
            // open the sign-up form.
            _lastPage = "LoginVerification";
            LoginVM.Username = this.Username;

            CodeSendVM = new CodeSendViewModel(this, _lastPage, this.Username, LoginVM.Password);
            SelectedAuthenicationModel = CodeSendVM;
        }

        public void setLogin(string username, string password)
        {
            // If either value is blank, nothing is stored and the page does not change.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return;

            // Only the username stays in settings; the password is blanked there and kept only
            // through AuthSession.
            Properties.Settings.Default.Username = username;
            Properties.Settings.Default.Password = string.Empty;
            Properties.Settings.Default.Save();

            ApiManager.AuthSession.SaveProtectedLogin(username, password);

            SelectedAuthenicationModel = LoginVM;
        }
        /// <summary>
        /// Each read builds a new RelayCommand without a canExecute, so the command is always
        /// enabled.
        /// </summary>
        public ICommand ShowLoginCommand
        {
            get => new RelayCommand(() => NavigateToLogin());
        }

        public ICommand ShowSignupCommand
        {
            get => new RelayCommand(() => NavigateToSignUp());
        }

        public ICommand ShowForgotPasswordCommand
        {
            get => new RelayCommand(() => NavigateToForgotPassword());
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
        }
    }
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // execute is required; a null canExecute means CanExecute is always true.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
            => _canExecute == null || _canExecute();

        public void Execute(object parameter)
            => _execute();

        /// <summary>
        /// Subscriptions are forwarded to CommandManager.RequerySuggested, so bound buttons
        /// re-check CanExecute after input or after InvalidateRequerySuggested is called.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add    => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }
    }


}
