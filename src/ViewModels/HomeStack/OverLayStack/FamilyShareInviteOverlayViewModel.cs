/*
 * Backs an overlay that invites a family member by email. Each edit to UsernameOrEmail
 * re-validates and updates ErrorTitle and ErrorMessage at once. CanSend, the Caliburn guard for
 * Send, needs a non-busy state and an address that parses exactly as typed. Send trims the input
 * and calls the vault invite API. On success it closes the overlay and passes the identifier to
 * the onSuccess callback on the UI dispatcher; on failure the overlay stays open and shows the
 * error text.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using System.Net.Mail;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class FamilyShareInviteOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        /// <summary>
        /// Receives the trimmed identifier after a successful invite; it may be null.
        /// </summary>
        private readonly Action<string> _onSuccess;

        private bool _isBusy;
        private string _usernameOrEmail = string.Empty;
        private string _errorTitle = string.Empty;
        private string _errorMessage = string.Empty;

        public FamilyShareInviteOverlayViewModel(HomeViewModel homeViewModel, Action<string> onSuccess)
        {
            _homeViewModel = homeViewModel;
            _onSuccess = onSuccess;
        }

        public string UsernameOrEmail
        {
            get => _usernameOrEmail;
            set
            {
                // Null becomes empty, so the ordinal comparison and the later Trim calls never see
                // null. Setting the same text again returns before any notification or validation.
                var normalized = value ?? string.Empty;
                if (string.Equals(_usernameOrEmail, normalized, StringComparison.Ordinal))
                    return;

                _usernameOrEmail = normalized;
                NotifyOfPropertyChange(() => UsernameOrEmail);
                // Validation runs without showRequired, so clearing the box removes the error
                // instead of showing "Email required".
                ValidateInput();
                NotifyOfPropertyChange(() => CanSend);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
                NotifyOfPropertyChange(() => CanSend);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (string.Equals(_errorMessage, value, StringComparison.Ordinal))
                    return;

                // The comparison uses the raw value, so assigning null while the field holds ""
                // still passes, stores "" and notifies once.
                _errorMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorMessage);
                NotifyOfPropertyChange(() => HasError);
            }
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set
            {
                if (string.Equals(_errorTitle, value, StringComparison.Ordinal))
                    return;

                _errorTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorTitle);
                NotifyOfPropertyChange(() => HasError);
            }
        }

        /// <summary>
        /// Only the message decides visibility; a title with an empty message shows no error.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

        public bool CanSend => !IsBusy && IsValidEmail(UsernameOrEmail);

        public void Cancel()
        {
            _homeViewModel.HideOverlay();
        }

        public async void Send()
        {
            // When Send is reached with CanSend false, validation runs with showRequired. An empty
            // box then gets the required-field error instead of nothing happening.
            if (!CanSend)
            {
                ValidateInput(showRequired: true);
                return;
            }

            ClearError();
            IsBusy = true;

            try
            {
                var identifier = (UsernameOrEmail ?? string.Empty).Trim();
                var response = await VaultApiCalls.VaultInviteFamilyMemberAsync(identifier);

                if (response?.Success != true)
                {
                    ErrorTitle = "Couldn't send invitation";
                    // FullErrorMessage is preferred, then Message, then a fixed fallback text.
                    ErrorMessage = response?.FullErrorMessage ?? response?.Message ?? "Could not send family invitation.";
                    return;
                }

                // Hiding the overlay and running the callback are sent to the WPF dispatcher. The
                // await keeps IsBusy true until both have run.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _homeViewModel.HideOverlay();
                    _onSuccess?.Invoke(identifier);
                });
            }
            catch (Exception exception)
            {
                ErrorTitle = "Couldn't send invitation";
                ErrorMessage = exception.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// With showRequired false, blank input clears the errors. A non-blank value that fails
        /// IsValidEmail always sets the "Invalid email address" pair.
        /// </summary>
        private void ValidateInput(bool showRequired = false)
        {
            var value = (UsernameOrEmail ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(value))
            {
                if (showRequired)
                {
                    ErrorTitle = "Email required";
                    ErrorMessage = "Enter a valid email address to invite a family member.";
                }
                else
                {
                    ClearError();
                }

                return;
            }

            if (!IsValidEmail(value))
            {
                ErrorTitle = "Invalid email address";
                ErrorMessage = "Enter a valid email address like user@example.com.";
                return;
            }

            ClearError();
        }

        private static bool IsValidEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                var address = new MailAddress(value.Trim());
                return string.Equals(address.Address, value.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception from parsing counts as an invalid address.
                return false;
            }
        }

        private void ClearError()
        {
            ErrorTitle = string.Empty;
            ErrorMessage = string.Empty;
        }
    }
}
