/*
 * Drives one password-change form in two modes that are fixed at construction: the vault master
 * password or the account sign-in password. Mode-dependent label properties feed the view. The
 * three password setters call ValidateForm for live inline feedback, and Submit repeats the checks
 * before contacting the server. In master mode Submit fetches vault unlock data, verifies the
 * current password with VaultCrypto, builds a change request and sends it; in account mode it
 * posts the three fields through ApiCalls. Errors and successes are each a title, subtitle and
 * message set together, and the title alone decides HasError or HasSuccess.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using System;
using System.Linq;
using System.Windows.Threading;

namespace Obdavex.ViewModels.HomeStack.SettingsStack
{
    public class ChangeMasterPasswordViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly PasswordChangeMode _mode;
        /// <summary>
        /// True only while Submit blanks the fields after a success, so ClearFeedbackMessages and
        /// ValidateForm leave the success banner alone; finally resets it.
        /// </summary>
        private bool _suppressFeedbackClear;
        private string _currentPassword = string.Empty;
        private string _newPassword = string.Empty;
        private string _confirmPassword = string.Empty;
        private bool _showCurrentPassword;
        private bool _showNewPassword;
        private bool _showConfirmPassword;
        private string _errorMessage = string.Empty;
        private string _errorTitle = string.Empty;
        private string _errorSubtitle = string.Empty;
        private string _successMessage = string.Empty;
        private string _successTitle = string.Empty;
        private string _successSubtitle = string.Empty;
        private bool _isBusy;

        /// <summary>
        /// The mode is readonly, so every mode-dependent label stays fixed for the screen's
        /// lifetime; it defaults to MasterPassword.
        /// </summary>
        public ChangeMasterPasswordViewModel(HomeViewModel homeViewModel, PasswordChangeMode mode = PasswordChangeMode.MasterPassword)
        {
            _homeViewModel = homeViewModel;
            _mode = mode;
        }


        public bool IsMasterPasswordMode => _mode == PasswordChangeMode.MasterPassword;

        public bool IsAccountPasswordMode => _mode == PasswordChangeMode.AccountPassword;

        public string ScreenTitle => IsMasterPasswordMode ? "Change Master Password" : "Change Password";

        // Header
        public string SignedInAsPrefix => "Signed in as: ";

        public string InfoBannerText => IsMasterPasswordMode
            ? "Your Master Password is used to decrypt your Vault"
            : "Your password is used to sign in to your account";

        public string RulesTitleText => IsMasterPasswordMode ? "Your Master Password must have" : "Your password must have";

        public string CurrentPasswordLabel => IsMasterPasswordMode ? "Current master password" : "Current password";

        public string CurrentPasswordPlaceholderLabel => IsMasterPasswordMode ? "Current master password*" : "Current password*";

        public string NewPasswordLabel => IsMasterPasswordMode ? "New master password" : "New password";

        public string NewPasswordPlaceholderLabel => IsMasterPasswordMode ? "New master password*" : "New password*";

        public string ConfirmPasswordLabel => IsMasterPasswordMode ? "Confirm new master password*" : "Confirm new password*";

        public string ConfirmPasswordPlaceholderLabel => IsMasterPasswordMode ? "Confirm new master password*" : "Confirm new password*";

        /// <summary>
        /// Depends on IsBusy, which is why the IsBusy setter also raises this property.
        /// </summary>
        public string SubmitButtonDisplayText => IsBusy
        ? (IsMasterPasswordMode ? "Updating..." : "Changing...")
        : (IsMasterPasswordMode ? "Create Master Password" : "Change Password");

        public string SignedInAsEmail
            => Properties.Settings.Default.Username ?? string.Empty;

        //Fields
        public string CurrentPassword
        {
            get => _currentPassword;
            set
            {
                _currentPassword = value;
                NotifyOfPropertyChange(() => CurrentPassword);
                // Every change to any of the three fields re-runs validation, so inline errors
                // follow the current text.
                ValidateForm();
            }
        }

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                _newPassword = value;
                NotifyOfPropertyChange(() => NewPassword);
                ValidateForm();
            }
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                _confirmPassword = value;
                NotifyOfPropertyChange(() => ConfirmPassword);
                ValidateForm();
            }
        }

        public bool ShowCurrentPassword
        {
            get => _showCurrentPassword;
            set
            {
                _showCurrentPassword = value;
                NotifyOfPropertyChange(() => ShowCurrentPassword);
            }
        }

        public bool ShowNewPassword
        {
            get => _showNewPassword;
            set
            {
                _showNewPassword = value;
                NotifyOfPropertyChange(() => ShowNewPassword);
            }
        }

        public bool ShowConfirmPassword
        {
            get => _showConfirmPassword;
            set
            {
                _showConfirmPassword = value;
                NotifyOfPropertyChange(() => ShowConfirmPassword);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
                NotifyOfPropertyChange(() => CanSubmit);
                NotifyOfPropertyChange(() => SubmitButtonDisplayText);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(() => ErrorMessage);
            }
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set
            {
                // Null is stored as empty so HasError and the view never see null.
                _errorTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorTitle);
                NotifyOfPropertyChange(() => HasError);
            }
        }

        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            set
            {
                _errorSubtitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorSubtitle);
            }
        }

        public string SuccessMessage
        {
            get => _successMessage;
            set
            {
                _successMessage = value;
                NotifyOfPropertyChange(() => SuccessMessage);
            }
        }

        public string SuccessTitle
        {
            get => _successTitle;
            set
            {
                _successTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => SuccessTitle);
                NotifyOfPropertyChange(() => HasSuccess);
            }
        }

        public string SuccessSubtitle
        {
            get => _successSubtitle;
            set
            {
                _successSubtitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => SuccessSubtitle);
            }
        }

        // Validation
        public bool HasError => !string.IsNullOrEmpty(ErrorTitle);

        /// <summary>
        /// Like HasError, only the title counts; ShowSuccessMessage always sets all three parts
        /// together.
        /// </summary>
        public bool HasSuccess => !string.IsNullOrEmpty(SuccessTitle);

        /// <summary>
        /// Nine characters is the minimum: 'Abcdef1!x' (9 characters) passes and 'Abcdef1!' (8)
        /// fails.
        /// </summary>
        public bool IsNewPasswordLongEnough => NewPassword.Length >= 9;

        public bool HasStrongPasswordPattern
        {
            get
            {
                string password = NewPassword ?? string.Empty;

                if (string.IsNullOrWhiteSpace(password))
                    return false;

                bool hasUpper = password.Any(char.IsUpper);
                bool hasLower = password.Any(char.IsLower);
                bool hasDigit = password.Any(char.IsDigit);
                // Anything that is not a letter or digit counts as a symbol, including a space:
                // 'Abcdef12 x' passes all four checks.
                bool hasSymbol = password.Any(ch => !char.IsLetterOrDigit(ch));

                return hasUpper && hasLower && hasDigit && hasSymbol;
            }
        }
        /// <summary>
        /// False while NewPassword is empty, so two blank fields do not count as a match.
        /// </summary>
        public bool DoPasswordsMatch => !string.IsNullOrEmpty(NewPassword) && NewPassword == ConfirmPassword;

        /// <summary>
        /// Only the busy flag gates the button; field validity is enforced inside Submit.
        /// </summary>
        public bool CanSubmit => !IsBusy;

        /// <summary>
        /// Raises the rule properties first so the checklist updates even when feedback is
        /// suppressed. It then shows at most one inline error, in priority order: same as current,
        /// too short, weak pattern, mismatch. If none applies and the shown title is one of those
        /// four, that error is cleared; other errors, such as server failures, stay until
        /// ClearFeedbackMessages or Submit clears them.
        /// </summary>
        private void ValidateForm()
        {
            NotifyOfPropertyChange(() => IsNewPasswordLongEnough);
            NotifyOfPropertyChange(() => HasStrongPasswordPattern);
            NotifyOfPropertyChange(() => DoPasswordsMatch);
            NotifyOfPropertyChange(() => CanSubmit);

            // Skipped while a request runs and during the post-success reset, so neither a server
            // error nor the success message is overwritten by live checks.
            if (_suppressFeedbackClear || IsBusy)
                return;

            if (!string.IsNullOrEmpty(CurrentPassword) &&
                !string.IsNullOrEmpty(NewPassword) &&
                string.Equals(CurrentPassword, NewPassword, StringComparison.Ordinal))
            {
                ShowInlineError("New password must be different", "Choose a new password that is different from your current password.");
            }
            else if (!string.IsNullOrEmpty(NewPassword) && !IsNewPasswordLongEnough)
            {
                ShowInlineError("Password is too short", "Use at least 9 characters for your new password.");
            }
            else if (!string.IsNullOrEmpty(NewPassword) && !HasStrongPasswordPattern)
            {
                ShowInlineError("Password pattern is too weak", "Use uppercase, lowercase, number, and symbol in your new password.");
            }
            else if ((!string.IsNullOrEmpty(NewPassword) || !string.IsNullOrEmpty(ConfirmPassword)) &&
                     !string.IsNullOrEmpty(ConfirmPassword) &&
                     !string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                ShowInlineError("Passwords do not match", "Make sure the new password and confirmation match.");
            }
            else if (!string.IsNullOrEmpty(ErrorTitle) &&
                     (ErrorTitle == "Password is too short" ||
                      ErrorTitle == "Password pattern is too weak" ||
                      ErrorTitle == "Passwords do not match" ||
                      ErrorTitle == "New password must be different"))
            {
                ClearInlineError();
            }
        }

        // Toggle Pwd
        public void ToggleCurrentPassword() => ShowCurrentPassword = !ShowCurrentPassword;

        public void ToggleNewPassword() => ShowNewPassword = !ShowNewPassword;

        public void ToggleConfirmPassword() => ShowConfirmPassword = !ShowConfirmPassword;

        /// <summary>
        /// Clears both banners unless the post-success reset is in progress.
        /// </summary>
        public void ClearFeedbackMessages()
        {
            if (_suppressFeedbackClear)
                return;

            ClearInlineError();
            ClearSuccessMessage();
        }

        public void GoBack()
        {
            _homeViewModel.RequestCloseSettingsChildPanel();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: missing fields, same as
        /// current, mismatch, length, pattern. Mismatch comes before length here, unlike in
        /// ValidateForm; for example, new 'short' with confirm 'shorT' reports a mismatch rather
        /// than 'too short'.
        /// </summary>
        public async void Submit()
        {
            if (IsBusy)
                return;

            ClearInlineError();
            ClearSuccessMessage();

            if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword) || string.IsNullOrEmpty(ConfirmPassword))
            {
                ShowInlineError("All fields are required", "Complete the current, new, and confirm password fields to continue.");
                return;
            }

            if (string.Equals(CurrentPassword, NewPassword, StringComparison.Ordinal))
            {
                ShowInlineError("New password must be different", "Choose a new password that is different from your current password.");
                return;
            }

            if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                ShowInlineError("Passwords do not match", "Make sure the new password and confirmation match.");
                return;
            }

            if (!IsNewPasswordLongEnough)
            {
                ShowInlineError("Password is too short", "Use at least 9 characters for your new password.");
                return;
            }

            if (!HasStrongPasswordPattern)
            {
                ShowInlineError("Password pattern is too weak", "Use uppercase, lowercase, number, and symbol in your new password.");
                return;
            }

            // Set before the try so finally always clears it; while it is true, CanSubmit is false
            // and ValidateForm leaves feedback untouched.
            IsBusy = true;

            try
            {
                string email = Properties.Settings.Default.Username ?? string.Empty;

                if (IsMasterPasswordMode)
                {
                    // The vault's unlock data is fetched first so the current master password can
                    // be checked before anything is changed.
                    var unlockResponse = await VaultApiCalls.VaultUnlockAsync();

                    if (unlockResponse == null || !unlockResponse.Success || unlockResponse.Data == null)
                    {
                        ShowInlineError("Vault connection failed", "Failed to connect to vault. Please try again.");
                        return;
                    }

                    VaultUnlockData unlockData = unlockResponse.Data;
                    // A false result is reported as a wrong current password, and nothing is sent
                    // to the server.
                    bool verified = VaultCrypto.UnlockVault(email, CurrentPassword, unlockData);
                    if (!verified)
                    {
                        ShowInlineError("Current password is incorrect", "Enter your current master password again to continue.");
                        return;
                    }

                    VaultChangeMasterPasswordRequest req = VaultCrypto.ResetMasterPassword(email, NewPassword, null);
                    // A null request means no new encrypted key was produced, so the change is
                    // abandoned before any server call.
                    if (req == null)
                    {
                        ShowInlineError("Couldn't prepare password change", "Failed to generate a new encrypted vault key.");
                        return;
                    }

                    VaultBaseResponse result = await VaultApiCalls.VaultChangeMasterPasswordAsync(req);

                    if (result == null || !result.Success)
                    {
                        // Shows the server's message when there is one, otherwise a generic text.
                        ShowInlineError("Master password change failed", result?.Message ?? "Failed to change master password.");
                        return;
                    }

                    ShowSuccessMessage("Master password updated", "Your new master password is active on all devices.");
                }
                else
                {
                    // Account mode sends all three fields, including the confirmation, to the
                    // server.
                    ApiResponse result = await ApiCalls.ChangeAccountPasswordAsync(CurrentPassword, NewPassword, ConfirmPassword);

                    if (result == null || !result.IsSuccess)
                    {
                        // Falls back to a generic text when TryExtractMessage yields null, which
                        // also covers a null result.
                        ShowInlineError("Password change failed", ApiCalls.TryExtractMessage(result?.Content) ?? "Failed to change password.");
                        return;
                    }

                    ShowSuccessMessage("Password updated", "Your new password is active on all devices.");
                }

                // IsBusy is still true here, so the setters' ValidateForm calls already return
                // early. The flag also makes ClearFeedbackMessages a no-op if the view calls it as
                // the fields empty, so the success banner survives the reset.
                _suppressFeedbackClear = true;
                CurrentPassword = string.Empty;
                NewPassword = string.Empty;
                ConfirmPassword = string.Empty;
            }
            catch (Exception ex)
            {
                // The exception's own text becomes the subtitle shown to the user.
                ShowInlineError("Something went wrong", ex.Message);
            }
            finally
            {
                // Reset on every path, including the early returns inside the try.
                _suppressFeedbackClear = false;
                IsBusy = false;
            }
        }

        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
            // ErrorMessage mirrors the subtitle, so views bound to either property show the same
            // text.
            ErrorMessage = subtitle;
        }

        private void ShowSuccessMessage(string title, string subtitle)
        {
            SuccessTitle = title;
            SuccessSubtitle = subtitle;
            SuccessMessage = subtitle;
        }

        private void ClearInlineError()
        {
            // Returns early when nothing is shown, avoiding redundant change notifications.
            if (!HasError && string.IsNullOrEmpty(ErrorMessage))
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
            ErrorMessage = string.Empty;
        }

        private void ClearSuccessMessage()
        {
            if (!HasSuccess && string.IsNullOrEmpty(SuccessMessage))
                return;

            SuccessTitle = string.Empty;
            SuccessSubtitle = string.Empty;
            SuccessMessage = string.Empty;
        }
    }
}
