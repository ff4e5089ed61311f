/*
 * Drives a one-field email form that requests a password-reset code. Edits to Email are trimmed
 * and validated quietly while typing. ResetPasswordCommand validates strictly, then calls
 * ApiCalls.ForgotPasswordTokenRequestAsync. When the response carries a true success flag, it
 * copies the email to the parent AuthenicationViewModel and opens the parent's code-sent page.
 * Otherwise it shows the failure through ErrorTitle and ErrorSubtitle. PrepareForEditEmail and
 * ConsumeEmailFocusRequest form a one-shot focus request: the first raises the flag, and the
 * second lowers it once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Model;
using Obdavex.Properties;
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Obdavex.ViewModels.LoginStack.ForgetPass
{
    public class ForgetPasswordViewModel : ReactiveObject
    {
        private readonly AuthenicationViewModel _parent;

        private string _email = "";
        public string Email
        {
            get => _email;
            set
            {
                this.RaiseAndSetIfChanged(ref _email, (value ?? "").Trim());
                ValidateForm(false);
            }
        }

        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            set => this.RaiseAndSetIfChanged(ref _isBusy, value);
        }

        private string _errorTitle = string.Empty;
        public string ErrorTitle
        {
            get => _errorTitle;
            private set
            {
                this.RaiseAndSetIfChanged(ref _errorTitle, value ?? string.Empty);
                // HasInlineError is computed from ErrorTitle, so bindings only refresh it when
                // this extra notification is raised.
                this.RaisePropertyChanged(nameof(HasInlineError));
            }
        }

        private string _errorSubtitle = string.Empty;
        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            private set => this.RaiseAndSetIfChanged(ref _errorSubtitle, value ?? string.Empty);
        }

        public bool HasInlineError => !string.IsNullOrWhiteSpace(ErrorTitle);
        public bool ShouldFocusEmailOnActivate { get; private set; }

        public ReactiveCommand<Unit, Unit> ResetPasswordCommand { get; }
        public ICommand BacktoLogin { get; }

        public ForgetPasswordViewModel(AuthenicationViewModel authenicationViewModel)
        {
            _parent = authenicationViewModel;
            ResetPasswordCommand = ReactiveCommand.Create(OnResetPassword);
            BacktoLogin = new RelayCommand(OnBackToLogin);
        }

        private async void OnResetPassword()
        {
            // This records whether navigation happened. On success, finally then leaves IsBusy
            // true and the form stays locked while the next page is shown.
            bool navigatedToNextPage = false;

            if (!ValidateForm(true)) return;

            try
            {
                ClearInlineError();
                IsBusy = true;

                var forgotPasswordTask = ApiCalls.ForgotPasswordTokenRequestAsync(Email);
                // The request and a 2-second delay run together, so the busy state lasts at least
                // 2 seconds. A 300 ms reply still waits until 2000 ms, and a 3-second reply adds
                // no extra wait.
                var delayTask = Task.Delay(2000);

                await Task.WhenAll(forgotPasswordTask, delayTask);

                // Reading Result is non-blocking here because WhenAll has already completed. A
                // faulted request would have thrown at the await and gone to catch.
                ApiResponse response = forgotPasswordTask.Result;

                // A null response shows no error; finally simply unlocks the form.
                if (response != null)
                {
                    // Non-JSON content makes Parse throw, so the parser's message ends up as the
                    // inline error subtitle.
                    JObject json = JObject.Parse(response.Content);
                    // A missing or null success key counts as failure.
                    bool apiSuccess = json["success"]?.Value<bool>() ?? false;

                    if (apiSuccess)
                    {
                        navigatedToNextPage = true;
                        // The parent receives the email before openCodeSendPage is called.
                        _parent.Username = this.Email;
                        _parent.openCodeSendPage();
                    }
                    else
                    {
                        string message = json["message"]?.ToString() ?? "We couldn't process your request right now.";
                        ShowInlineError("Reset password failed", message);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowInlineError("Something went wrong", ex.Message);
            }
            finally
            {
                if (!navigatedToNextPage)
                    IsBusy = false;
            }
        }

        private void OnBackToLogin()
        {
            // This only switches the parent's selected screen; Email and any error stay as they
            // were.
            _parent.SelectedAuthenicationModel = _parent.LoginVM;
        }

        public void PrepareForEditEmail(string email)
        {
            // This goes through the Email setter, so the value is trimmed and validated quietly; a
            // malformed address shows its error immediately.
            Email = email ?? string.Empty;
            IsBusy = false;
            ShouldFocusEmailOnActivate = true;
            ClearInlineError();
            // ShouldFocusEmailOnActivate has a private auto setter with no notification, so the
            // change is raised by hand.
            this.RaisePropertyChanged(nameof(ShouldFocusEmailOnActivate));
        }

        public void ConsumeEmailFocusRequest()
        {
            // The early return means repeated calls after the flag is consumed raise nothing.
            if (!ShouldFocusEmailOnActivate) return;
            ShouldFocusEmailOnActivate = false;
            this.RaisePropertyChanged(nameof(ShouldFocusEmailOnActivate));
        }

        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
        }

        /// <summary>
        /// When showRequired is false, an empty Email is valid and clears any error; a non-empty
        /// one is still checked. When showRequired is true, empty fails with "Email required". The
        /// first failing check wins, and passing clears the error.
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

                if (!IsValidEmail(Email))
                {
                    ShowInlineError("Invalid email address", "Enter a valid email address, then try again.");
                    return false;
                }
            }

            ClearInlineError();
            return true;
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var mail = new System.Net.Mail.MailAddress(email);
                return mail.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private void ClearInlineError()
        {
            // The early return avoids raising change notifications when nothing is shown.
            if (!HasInlineError)
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
        }
    }
}
