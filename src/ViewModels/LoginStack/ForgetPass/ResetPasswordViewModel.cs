/*
 * This Caliburn Screen collects an email, reset token, new password and confirmation. It
 * revalidates after every edit and fully on submit, then calls ApiCalls.ResetPasswordAsync with
 * the trimmed token and both passwords; Email is validated but not sent. On a true success flag it
 * shows a message box, clears every field and switches the parent to LoginVM; BackCommand switches
 * to ForgotPasswordVM instead. One inline error is shown at a time, taken from the first failing
 * check in field order.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Model;
using Obdavex.Properties;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;


namespace Obdavex.ViewModels.LoginStack.ForgetPass
{
    public class ResetPasswordViewModel : Screen
    {
        private readonly AuthenicationViewModel _parent;

        private string _email = "";
        public string Email
        {
            get => _email;
            set
            { 
                // Email is stored as typed, without trimming, so surrounding spaces make it fail
                // the MailAddress comparison in ValidateForm.
                _email = value ?? ""; 
                NotifyOfPropertyChange(nameof(Email));
                // Every field setter revalidates the whole form. Editing one field can therefore
                // replace the shown error with another field's error, or clear it.
                ValidateForm(false);
            }
        }

        private string _token = "";
        public string Token
        {
            get => _token;
            set
            {
                // The token is kept as typed; OnSubmit trims it only when sending.
                _token = value ?? "";
                NotifyOfPropertyChange(nameof(Token));
                ValidateForm(false);
            }
        }

        private string _password = "";
        public string Password
        {
            get => _password;
            set 
            { 
                _password = value ?? ""; 
                NotifyOfPropertyChange(nameof(Password));
                ValidateForm(false);
            }
        }

        private string _passwordConfirmation = "";
        public string PasswordConfirmation
        {
            get => _passwordConfirmation;
            set
            { 
                _passwordConfirmation = value ?? ""; 
                NotifyOfPropertyChange(nameof(PasswordConfirmation));
                ValidateForm(false);
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(nameof(IsBusy));                        
            }
        }

        private string _errorTitle = string.Empty;
        public string ErrorTitle
        {
            get => _errorTitle;
            private set
            {
                _errorTitle = value ?? string.Empty;
                NotifyOfPropertyChange(nameof(ErrorTitle));
                // HasInlineError depends on ErrorTitle, so bindings need this extra notification.
                NotifyOfPropertyChange(nameof(HasInlineError));
            }
        }

        private string _errorSubtitle = string.Empty;
        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            private set
            {
                _errorSubtitle = value ?? string.Empty;
                NotifyOfPropertyChange(nameof(ErrorSubtitle));
            }
        }

        public bool HasInlineError => !string.IsNullOrWhiteSpace(ErrorTitle);

        public ICommand BackCommand { get; }
        public ICommand SubmitCommand { get; }

        public ResetPasswordViewModel(AuthenicationViewModel parent)
        {
            _parent = parent;
            // Going back keeps all entered values; only the parent's selected screen changes.
            BackCommand = new RelayCommand(() => _parent.SelectedAuthenicationModel = _parent.ForgotPasswordVM);
            SubmitCommand = new RelayCommand(OnSubmit);
        }

        public void Prefill(string email)
        {
            // This uses the setter, so validation runs immediately and a malformed email shows an
            // error at once.
            Email = email ?? "";
        }

        public void ClearState()
        {
            // Clearing fields one by one can briefly leave Password empty while
            // PasswordConfirmation is not, which raises a mismatch error. Clearing the
            // confirmation and the final ClearInlineError remove it.
            Email = string.Empty;
            Token = string.Empty;
            Password = string.Empty;
            PasswordConfirmation = string.Empty;
            IsBusy = false;
            ClearInlineError();
        }

        private static bool IsPasswordComplex(string password)
        {
            // The lookaheads each require a lowercase letter, an uppercase letter, a digit, and a
            // character that is none of these; a space counts as the symbol. The `.{9,}` part
            // requires at least 9 characters. "Abcdefg1!" passes, while "abcdefg1!" fails for
            // lacking an uppercase letter.
            return Regex.IsMatch(
                password ?? "",
                @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[^\da-zA-Z]).{9,}$");
        }

        private async void OnSubmit()
        {
            // This stops a second submit while a request is in flight, since the command itself is
            // not disabled here.
            if (IsBusy) return;
            // ValidateForm(true) reports empty fields that quiet validation skipped.
            if (!ValidateForm(true)) return;

            try
            {
                ClearInlineError();
                IsBusy = true;

                // Only the token is trimmed; both passwords go exactly as typed.
                var response = await ApiCalls.ResetPasswordAsync(
                    Token.Trim(),
                    Password,
                    PasswordConfirmation);

                // An empty or missing body fails before parsing. The return still runs finally,
                // which resets IsBusy.
                if (response == null || string.IsNullOrEmpty(response.Content))
                {
                    ShowInlineError("Reset failed", "Please try again.");
                    return;
                }

                var json = JObject.Parse(response.Content);
                bool apiSuccess = json["success"]?.Value<bool>() ?? false;
                // The fallback message depends on the success flag, so a success without a message
                // still shows text.
                string message = json["message"]?.ToString() ?? (apiSuccess ? "Password reset successfully." : "Reset failed.");

                if (!apiSuccess)
                {
                    ShowInlineError("Reset failed", message);
                    return;
                }

                // MessageBox.Show blocks until dismissed, so fields are cleared and the login
                // screen opens only after the user clicks OK.
                MessageBox.Show(message, "Obdavex", MessageBoxButton.OK, MessageBoxImage.Information);
                ClearState();
                _parent.SelectedAuthenicationModel = _parent.LoginVM;
            }
            catch (Exception ex)
            {
                ShowInlineError("Something went wrong", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: email, token, password strength, confirmation, then match;
        /// the first failure wins. With showRequired false each empty field is skipped, but the
        /// match check still runs.
        /// </summary>
        private bool ValidateForm(bool showRequired = false)
        {
            if (showRequired || !string.IsNullOrWhiteSpace(Email))
            {
                if (string.IsNullOrWhiteSpace(Email))
                {
                    ShowInlineError("Email required", "Enter your email address to continue.");
                    return false;
                }

                try
                {
                    var mail = new System.Net.Mail.MailAddress(Email);
                    if (mail.Address != Email)
                    {
                        ShowInlineError("Invalid email address", "Enter a valid email address, then try again.");
                        return false;
                    }
                }
                catch
                {
                    ShowInlineError("Invalid email address", "Enter a valid email address, then try again.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(Token))
            {
                if (string.IsNullOrWhiteSpace(Token))
                {
                    ShowInlineError("Reset token required", "Enter the reset token from your email to continue.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(Password))
            {
                if (string.IsNullOrWhiteSpace(Password))
                {
                    ShowInlineError("Password required", "Enter a new password to continue.");
                    return false;
                }

                if (!IsPasswordComplex(Password))
                {
                    ShowInlineError("Password is too weak", "Use at least 9 characters with uppercase, lowercase, a number, and a symbol.");
                    return false;
                }
            }

            if (showRequired || !string.IsNullOrWhiteSpace(PasswordConfirmation))
            {
                if (string.IsNullOrWhiteSpace(PasswordConfirmation))
                {
                    ShowInlineError("Confirm your password", "Re-enter your new password to continue.");
                    return false;
                }
            }

            // This check runs whenever either password is non-empty, regardless of showRequired.
            // For example, with Password "Abcdefg1!" and an empty confirmation, "Passwords don't
            // match" appears while the user is still typing the first field. The comparison is
            // Ordinal, so case matters.
            if (!string.IsNullOrWhiteSpace(Password) || !string.IsNullOrWhiteSpace(PasswordConfirmation))
            {
                if (!string.Equals(Password, PasswordConfirmation, StringComparison.Ordinal))
                {
                    ShowInlineError("Passwords don't match", "Make sure both password fields are identical, then continue.");
                    return false;
                }
            }

            ClearInlineError();
            return true;
        }

        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
        }

        private void ClearInlineError()
        {
            // The early return avoids raising notifications when no error is shown.
            if (!HasInlineError)
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
        }
    }
}
