/*
 * Drives the "code sent" page. A countdown keeps the main and resend buttons disabled, then the
 * main button turns into "Got it". LastPage, chosen by the parent, picks the subtitle, the resend
 * API call, the form Edit email returns to and where "Got it" leads. A DispatcherTimer ticks on
 * the UI thread. Each change to SecondsLeft or CanClickButton also notifies the properties derived
 * from them and asks CommandManager to re-query, so the RelayCommand buttons enable on their own.
 */
using Caliburn.Micro;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.LoginStack
{
    public class CodeSendViewModel : Screen, INotifyPropertyChanged
    {
        private string _username = "";
        private string _subtitle;
        private int _secondsLeft;
        private bool _canClickButton;
        private DispatcherTimer _timer;
        private bool _isBusy;

        private readonly AuthenicationViewModel _parent;
        /// <summary>
        /// Empty in the forgot-password flow; it is sent with the email-verification resend.
        /// </summary>
        private readonly string _verificationPassword;

        public string LastPage { get; }
        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(nameof(Username)); }
        }

        public string Subtitle
        {
            get => _subtitle;
            set { _subtitle = value; OnPropertyChanged(nameof(Subtitle)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        public int SecondsLeft
        {
            get => _secondsLeft;
            private set
            {
                _secondsLeft = value;
                OnPropertyChanged(nameof(SecondsLeft));
                OnPropertyChanged(nameof(MainButtonText));
                // Re-query so the commands gated on CanClickButton refresh with the countdown.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CanClickButton
        {
            get => _canClickButton;
            private set
            {
                _canClickButton = value;
                OnPropertyChanged(nameof(CanClickButton));
                OnPropertyChanged(nameof(MainButtonText));
                OnPropertyChanged(nameof(CanResend));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// The guard blocks clicks while disabled or while a request is in flight. The countdown
        /// restarts before the await, so the buttons are disabled at once. IsBusy is cleared in
        /// finally even when the call throws.
        /// </summary>
        private async void OnResendClicked()
        {
            if (!CanClickButton || IsBusy) return;

            try
            {
                IsBusy = true;
                StartCountdown();

                // "SignUp" and "LoginVerification" resend the verification email with the stored
                // password; any other value, including "Login", "FpPass" or empty, requests a
                // password-reset token.
                if (LastPage == "SignUp" || LastPage == "LoginVerification")
                {
                    await ApiCalls.ResendEmailVerificationAsync(Username, _verificationPassword);
                }
                else
                {
                    await ApiCalls.ForgotPasswordTokenRequestAsync(Username);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The "00" format pads the seconds: SecondsLeft 7 gives "0:07", and 30 gives "0:30".
        /// </summary>
        public string MainButtonText =>
            CanClickButton ? "Got it" : $"0:{SecondsLeft:00}";

        public bool CanResend => CanClickButton;

        public ICommand MainButtonCommand { get; }
        public ICommand ResendEmailCommand { get; }

        public CodeSendViewModel(AuthenicationViewModel parent, string lastPage, string username, string verificationPassword = null)
        {
            _parent = parent;

            // Nulls become empty. An empty LastPage takes the default branches: the verify
            // subtitle, the reset-token resend and the sign-up edit target.
            LastPage = lastPage ?? string.Empty;
            Username = username ?? string.Empty;
            _verificationPassword = verificationPassword ?? string.Empty;

            UpdateSubtitle();

            // Both commands are gated on CanClickButton, so they share one enabled state.
            MainButtonCommand = new RelayCommand(OnMainButtonClicked, () => CanClickButton);
            ResendEmailCommand = new RelayCommand(() => OnResendClicked(), () => CanClickButton);

            // The countdown starts at construction, so the page opens with both buttons disabled.
            StartCountdown();
        }

        private void UpdateSubtitle()
        {
            Subtitle = LastPage == "FpPass"
                ? "to reset password"
                : "to verify your email account";
        }

        private void StartCountdown()
        {
            // The previous timer is stopped before it is replaced, so two timers never decrement
            // together.
            _timer?.Stop();

            SecondsLeft = 30;
            CanClickButton = false;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            // From 30, thirty ticks bring SecondsLeft to 0. The next tick, with the value at 0,
            // enables the buttons and stops the timer, so they unlock after about 31 seconds.
            _timer.Tick += (s, e) =>
            {
                if (SecondsLeft > 0)
                {
                    SecondsLeft--;
                }
                else
                {
                    CanClickButton = true;
                    _timer.Stop();
                }
            };

            _timer.Start();
        }
       

        public void EditEmail()
        {
           
                // The email is written back to the parent and the matching form opens:
                // forgot-password for "FpPass", sign-up for every other value. The
                // "LoginVerification" branch does the same as the default one.
                if (LastPage == "FpPass")
                {
                    _parent.Username = Username ?? "";
                    _parent.ForgotPasswordVM.PrepareForEditEmail(Username ?? "");
                    _parent.SelectedAuthenicationModel = _parent.ForgotPasswordVM;
                }
                else if (LastPage == "LoginVerification")
                {
                    _parent.Username = Username ?? string.Empty;
                    _parent.SignupVM.PrepareForEditEmail(Username ?? string.Empty);
                    _parent.SelectedAuthenicationModel = _parent.SignupVM;
                }
                else
                {
                    _parent.Username = Username ?? "";
                    _parent.SignupVM.PrepareForEditEmail(Username ?? "");
                    _parent.SelectedAuthenicationModel = _parent.SignupVM;
                }
           
            
           
        }

        private void OnMainButtonClicked()
        {
            // Repeats the command's CanExecute check for calls that bypass the command.
            if (!CanClickButton) return;

            // After a reset email, the reset page opens with the address, and login gets the
            // address and an empty password for when the reset is done. Otherwise the sign-up
            // form is cleared and login is shown unchanged.
            if (LastPage == "FpPass")
            {
                // The reset page is cleared before NavigateToResetPassword prefills it with the
                // email.
                _parent.ResetPasswordVM.ClearState();
                _parent.LoginVM.Username = Username ?? string.Empty;
                _parent.LoginVM.ClearPasswordForManualEntry();
                _parent.NavigateToResetPassword(Username);
            }
            else
            {
                // The sign-up form is reset so the next visit starts empty.
                _parent.SignupVM.ResetForm();
                _parent.SelectedAuthenicationModel = _parent.LoginVM;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
        }
    }
}
