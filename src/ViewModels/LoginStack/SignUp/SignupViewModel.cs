/*
 * Drives the account sign-up form. Four text properties feed a shared validator that shows the
 * first problem as an inline title and subtitle, and the sign-up command reruns that validator in
 * strict mode before posting the form to the API. The server reply is sorted into three cases: a
 * new account, an already-registered email that gets a fresh verification message, or an error
 * whose text is mapped to friendlier wording. Both success paths hand the email to the parent
 * authentication view model, switch it to the code page and store the email in user settings.
 * ResetForm and PrepareForEditEmail put the form back into an editable state when the user returns
 * to it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Shell;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.ViewModels;
using Obdavex.ViewModels.LoginStack.Login;
using Obdavex.Views;
using System.ComponentModel;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows;

namespace Obdavex.ViewModels.LoginStack.SignUp

{
    public class SignupViewModel : Screen
    {
        /// <summary>
        /// Parent that owns navigation between the login, sign-up and code pages; it also receives
        /// the email after a successful sign-up.
        /// </summary>
        private readonly AuthenicationViewModel _parent;

        // Slugs fixed for this signup flow: Free tier, VPN domain.
        private const string SubscriptionModelSlug = "free";
        private const string BusinessDomainSlug = "vpn";

        private bool _isBusy;

        private string _name = "";
        /// <summary>
        /// Each field setter turns null into an empty string and revalidates in live mode, so
        /// errors appear while typing but a still-empty field is not yet reported.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value ?? "";
                OnPropertyChanged();
                ValidateForm(showRequired: false);
            }
        }
        private string _email = "";
        public string Email
        {
            get => _email;
            set
            {
                _email = value ?? "";
                OnPropertyChanged();
                ValidateForm(showRequired: false);
            }
        }
        private string _password = "";
        public string Password
        {
            get => _password;
            set
            {
                _password = value ?? "";
                OnPropertyChanged();
                ValidateForm(showRequired: false);
            }
        }
        private string _confirmedPassword = "";
        public string ConfirmedPassword
        {
            get => _confirmedPassword;
            set
            {
                _confirmedPassword = value ?? "";
                OnPropertyChanged();
                ValidateForm(showRequired: false);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        private string _errorTitle = string.Empty;
        /// <summary>
        /// The title alone decides whether an inline error is shown, so its setter also raises
        /// HasInlineError; the subtitle has no such link.
        /// </summary>
        public string ErrorTitle
        {
            get => _errorTitle;
            private set
            {
                _errorTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorTitle);
                NotifyOfPropertyChange(() => HasInlineError);
            }
        }

        private string _errorSubtitle = string.Empty;
        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            private set
            {
                _errorSubtitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorSubtitle);
            }
        }

        public bool HasInlineError => !string.IsNullOrWhiteSpace(ErrorTitle);
        /// <summary>
        /// One-shot request for the view to focus the email box, set by PrepareForEditEmail and
        /// cleared by ConsumeEmailFocusRequest; its setter raises no change event, so callers
        /// notify by hand.
        /// </summary>
        public bool ShouldFocusEmailOnActivate { get; private set; }

        public ICommand BacktoLogin { get; }
        public ICommand SignUpCommand { get; }
        public ICommand Terms { get; }
        public ICommand PrivacyPolicy { get; }

        /// <summary>
        /// Wraps each handler in a RelayCommand for the view to bind; the parent is dereferenced by
        /// navigation, so it must not be null.
        /// </summary>
        public SignupViewModel(AuthenicationViewModel parent)
        {
            _parent = parent;
            BacktoLogin = new RelayCommand(OnBackToLogin);
            SignUpCommand = new RelayCommand(OnSignUpCommand);
            Terms = new RelayCommand(OpenTerms);
            PrivacyPolicy = new RelayCommand(OpenPrivacy);
        }
        /// <summary>
        /// Clears fields, busy flag and any error before switching the parent back to the login
        /// page, so a later visit starts blank.
        /// </summary>
        private void OnBackToLogin()
        {
            ResetForm();
            _parent.SelectedAuthenicationModel = _parent.LoginVM;
        }
        /// <summary>
        /// UseShellExecute lets Process.Start hand the web address to the shell, which opens it in
        /// the default browser; OpenPrivacy works the same way.
        /// </summary>
        public void OpenTerms()
        {
            Process.Start(new ProcessStartInfo("https://product.example/terms-of-service/") { UseShellExecute = true });
        }
        public void OpenPrivacy()
        {
            Process.Start(new ProcessStartInfo("https://product.example/privacy-policy/") { UseShellExecute = true });
        }

        /// <summary>
        /// Strict validation runs first so empty fields get reported; the request is then started
        /// without awaiting and reports its own errors inline.
        /// </summary>
        private void OnSignUpCommand()
        {
            if (!ValidateForm(showRequired: true))
                return;

            SignUpApiManagerAsync();
        }
        private bool IsPasswordComplex(string password)
        {
            // At least 1 uppercase, 1 lowercase, 1 number, 1 symbol
            // Minimum length: 9
            string pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[^\da-zA-Z]).{9,}$";
            // Each lookahead demands one character class somewhere in the text; for example
            // Abcdefg1! has nine characters and passes, while Abcdef1! fails on length alone.
            return Regex.IsMatch(password, pattern);
        }
        private bool IsValidEmail(string email)
        {
            try
            {
                // MailAddress also accepts forms such as a display name followed by an address in
                // angle brackets; comparing the parsed Address with the input rejects those, so
                // only a bare address passes, and parse exceptions count as invalid.
                var mail = new MailAddress(email);
                return mail.Address == email;
            }
            catch { return false; }
        }
        /// <summary>
        /// Checks name, email, password, confirmation and then that both passwords match, stopping
        /// at the first failure and showing its message. With showRequired false a blank field is
        /// skipped rather than reported, which is how the setters validate while the user types.
        /// The match check still runs in that mode once either password is non-blank, so typing the
        /// strong password Abcdefg1! while the confirmation is still empty already shows the
        /// mismatch message.
        /// </summary>
        private bool ValidateForm(bool showRequired = false)
        {
            if (showRequired || !string.IsNullOrWhiteSpace(Name))
            {
                if (string.IsNullOrWhiteSpace(Name))
                {
                    ShowInlineError("Name required", "Enter your full name to continue.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(Email))
            {
                if (string.IsNullOrWhiteSpace(Email))
                {
                    ShowInlineError("Email required", "Enter your email address to continue.");
                    return false;
                }
                else if (!IsValidEmail(Email))
                {
                    ShowInlineError("Invalid email address", "Enter a valid email address, then try again.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(Password))
            {
                if (string.IsNullOrWhiteSpace(Password))
                {
                    ShowInlineError("Password required", "Create a password to continue.");
                    return false;
                }
                else if (!IsPasswordComplex(Password))
                {
                    ShowInlineError(
                        "Password is too weak",
                        "Use at least 9 characters with uppercase, lowercase, a number, and a symbol.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(ConfirmedPassword))
            {
                if (string.IsNullOrWhiteSpace(ConfirmedPassword))
                {
                    ShowInlineError("Confirm your password", "Re-enter your password to continue.");
                    return false;
                }
            }

            if ((!string.IsNullOrWhiteSpace(Password) || !string.IsNullOrWhiteSpace(ConfirmedPassword))
                && ConfirmedPassword != Password)
            {
                ShowInlineError(
                    "Passwords don't match",
                    "Make sure both password fields are identical, then continue.");
                return false;
            }

            // Reached only when every check passed, so an error left over from an earlier
            // keystroke is removed here.
            ClearInlineError();
            return true;
        }
        /// <summary>
        /// Attempts to sign up the user via API.
        /// On success, redirects to code verification page.
        /// Handles error 1049 (email already registered) by resending verification and redirecting.
        /// </summary>
        private async void SignUpApiManagerAsync()
        {
            // Set on both paths that leave for the code page; the busy flag then stays on after
            // leaving, and ResetForm or PrepareForEditEmail turn it off when the form is used
            // again.
            bool navigatedToNextPage = false;
            try
            {
                ClearInlineError();
                IsBusy = true;
                // Splits the trimmed name at a space into at most two parts: Ana Maria Lopez gives
                // first name Ana and last name Maria Lopez, and a single word leaves the last name
                // empty.
                var nameParts = (Name ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var firstName = nameParts.Length > 0 ? nameParts[0] : (Name ?? "");
                var lastName = nameParts.Length > 1 ? nameParts[1] : "";

                // Use the same device ID that LoginViewModel sends, so this PC
                // isn't counted as a second device.
                var deviceUdid = LoginViewModel.GetDeviceUDID();

                ApiResponse response = await ApiCalls.SignUpAsync(
                    subscriptionModelSlug: SubscriptionModelSlug,
                    businessDomainSlug: BusinessDomainSlug,
                    username: Email,
                    password: Password,
                    passwordConfirmation: ConfirmedPassword,
                    firstName: firstName,
                    lastName: lastName,
                    deviceName: Environment.MachineName,
                    platformSlug: "windows",
                    deviceUdid: deviceUdid,
                    pushToken: "",
                    pushType: "onesignal"
                );

                // Only a response marked successful and carrying a body is parsed here; a body
                // that is not JSON throws and lands in the outer catch.
                if (response.IsSuccess && !string.IsNullOrEmpty(response.Content))
                {
                    var responseObject = JObject.Parse(response.Content);
                    bool signupSuccess = responseObject["success"]?.Value<bool>() ?? false;
                    // A missing errors object or error_code yields 0, which matches neither
                    // handled case and falls through to the generic error branch.
                    int errorCode = (responseObject["errors"] as JObject)?["error_code"]?.Value<int>() ?? 0;

                    if (signupSuccess)
                    {
                        // New account — go to code page
                        navigatedToNextPage = true;
                        _parent.Username = Email;
                        _parent.openSignUpCodeSendPage();
                        // Remember the email and clear the saved password
                        Obdavex.Properties.Settings.Default.Username = Email;
                        Obdavex.Properties.Settings.Default.Password = string.Empty;
                        Obdavex.Properties.Settings.Default.Save();
                    }
                    else if (errorCode == 1049)
                    {
                        navigatedToNextPage = true;
                        _parent.Username = Email;
                        // Email already registered — resend verification
                        await ApiCalls.ResendEmailVerificationAsync(Email, Password);
                        _parent.openSignUpCodeSendPage();
                        Obdavex.Properties.Settings.Default.Username = Email;
                        Obdavex.Properties.Settings.Default.Password = string.Empty;
                        Obdavex.Properties.Settings.Default.Save();
                    }
                    else
                    {
                        // Other error — show message
                        string apiErrorMessage = ExtractApiErrorMessage(responseObject, "Sign up failed. Please try again.");
                        ShowInlineError(ResolveSignupErrorTitle(apiErrorMessage), ResolveSignupErrorSubtitle(apiErrorMessage, "Sign up failed. Please try again."));
                    }
                }
                else
                {
                    // API call failed
                    string errorMessage = "Sign up failed. Please check your connection and try again.";
                    // The failure body is tried as JSON with the message key first and then the
                    // error key; a body that is not JSON becomes the message itself, and an empty
                    // body keeps the connection text.
                    if (!string.IsNullOrEmpty(response.Content))
                    {
                        try
                        {
                            var errorObj = JObject.Parse(response.Content);
                            errorMessage = errorObj["message"]?.Value<string>()
                                        ?? errorObj["error"]?.Value<string>()
                                        ?? errorMessage;
                        }
                        catch { errorMessage = response.Content; }
                    }
                    ShowInlineError(ResolveSignupErrorTitle(errorMessage), ResolveSignupErrorSubtitle(errorMessage, "Sign up failed. Please check your connection and try again."));
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a JSON parse failure on a successful response, show their
                // own message under a generic title.
                ShowInlineError("Something went wrong", ex.Message);
            }
            finally
            {
                // Only paths that stay on this page release the busy flag, which makes the form
                // usable again.
                if (!navigatedToNextPage)
                    IsBusy = false;
            }
        }

        /// <summary>
        /// Looks for the server's text in this order: message, error, the first entry of an errors
        /// object shown as its field name plus its first value, then the first item of an errors
        /// array. For example errors {"email": ["taken"]} gives email: taken. When none of these is
        /// present, the fallback is returned.
        /// </summary>
        private static string ExtractApiErrorMessage(JObject responseObject, string fallback)
        {
            if (responseObject["message"] != null)
                return responseObject["message"].Value<string>();

            if (responseObject["error"] != null)
                return responseObject["error"].Value<string>();

            if (responseObject["errors"] is JObject errorsObject)
            {
                var firstError = errorsObject.Properties().FirstOrDefault();
                if (firstError != null)
                    return firstError.Name + ": " + (firstError.Value is JArray ? firstError.Value.FirstOrDefault() : firstError.Value)?.Value<string>();
            }

            if (responseObject["errors"] is JArray errorsArray)
                return errorsArray.First?.Value<string>() ?? fallback;

            return fallback;
        }

        /// <summary>
        /// Every message without an already-used phrase gets the same generic title.
        /// </summary>
        private static string ResolveSignupErrorTitle(string errorMessage)
        {
            if (ContainsUsernameAlreadyUsed(errorMessage))
                return "Email already in use";

            return "Couldn't create your account";
        }

        /// <summary>
        /// An already-used message is replaced by fixed advice, any other non-blank server text is
        /// shown as it is, and blank text gives the fallback.
        /// </summary>
        private static string ResolveSignupErrorSubtitle(string errorMessage, string fallback)
        {
            if (ContainsUsernameAlreadyUsed(errorMessage))
                return "That email is already linked to an account. Try signing in or use a different email address.";

            return string.IsNullOrWhiteSpace(errorMessage) ? fallback : errorMessage;
        }

        /// <summary>
        /// Case-insensitive substring test; the first phrase contains the second, so any text with
        /// already used or already in use counts, such as Username Already Used.
        /// </summary>
        private static bool ContainsUsernameAlreadyUsed(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
                return false;

            return errorMessage.IndexOf("username already used", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("already used", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("already in use", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// PasswordBox does not expose Password for data binding, so the view pushes values through
        /// these methods, and each goes through the validating setter.
        /// </summary>
        public void UpdatePassword(string password)
        {
            Password = password;
        }
        public void UpdateConfirmedPassword(PasswordBox source)
        {
            ConfirmedPassword = source.Password;
        }
        public void OnPasswordChanged(PasswordBox source)
        {
            Password = source.Password;
        }

        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
        }

        public void PrepareForEditEmail(string email)
        {
            // Refills the email, empties both passwords and keeps the name, then asks the view to
            // focus the email box; a live validation error raised by these setters is removed by
            // ClearInlineError.
            Email = email ?? string.Empty;
            Password = string.Empty;
            ConfirmedPassword = string.Empty;
            IsBusy = false;
            ShouldFocusEmailOnActivate = true;
            ClearInlineError();
            NotifyOfPropertyChange(() => ShouldFocusEmailOnActivate);
        }

        public void ConsumeEmailFocusRequest()
        {
            // Called once the view has acted on the request; returning early avoids a redundant
            // change notice.
            if (!ShouldFocusEmailOnActivate)
                return;

            ShouldFocusEmailOnActivate = false;
            NotifyOfPropertyChange(() => ShouldFocusEmailOnActivate);
        }

        public void ResetForm()
        {
            // Each setter revalidates as it clears, and blank fields raise no errors in live mode,
            // so the form ends empty and without a message.
            Name = string.Empty;
            Email = string.Empty;
            Password = string.Empty;
            ConfirmedPassword = string.Empty;
            IsBusy = false;
            ShouldFocusEmailOnActivate = false;
            ClearInlineError();
            NotifyOfPropertyChange(() => ShouldFocusEmailOnActivate);
        }

        private void ClearInlineError()
        {
            // The subtitle is only cleared together with the title, since HasInlineError reads the
            // title alone.
            if (!HasInlineError)
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
        }

        // ---------------- INotifyPropertyChanged ----------------
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            NotifyOfPropertyChange(name);
        }
    }
}
