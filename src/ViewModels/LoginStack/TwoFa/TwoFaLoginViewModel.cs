/*
 * Handles the second step of a two-factor login. Prepare stores the challenge token and the
 * credentials from the first step, the user types a code, and ContinueClicked sends the token and
 * code for verification. On success it stores the returned tokens and a protected login, loads the
 * full subscriber profile, copies VPN access credentials and saves login state to user settings.
 * On failure it shows the server's message or a fixed one.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Properties;
using System;
using System.Threading.Tasks;

namespace Obdavex.ViewModels.LoginStack.TwoFa
{
    public class TwoFaLoginViewModel : Screen
    {
        private readonly AuthenicationViewModel _parent;
        private bool _isBusy;
        /// <summary>
        /// Filled by Prepare, which must run before ContinueClicked; these values persist across
        /// attempts, so a mistyped code can be retried.
        /// </summary>
        private string _challengeToken = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _code = string.Empty;
        private string _errorMessage = string.Empty;
        public TwoFaLoginViewModel(AuthenicationViewModel parent)
        {
            _parent = parent;
        }

        public void Prepare(string challengeToken, string username, string password)
        {
            _challengeToken = challengeToken;
            _username = username;
            _password = password;
            Code = string.Empty;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Any edit clears the shown error and refreshes CanContinue, so a new attempt starts
        /// without the old message.
        /// </summary>
        public string Code
        {
            get => _code;
            set
            {
                _code = value ?? string.Empty;
                NotifyOfPropertyChange(() => Code);
                NotifyOfPropertyChange(() => CanContinue);
                ErrorMessage = string.Empty;
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; NotifyOfPropertyChange(() => IsBusy); NotifyOfPropertyChange(() => CanContinue); }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; NotifyOfPropertyChange(() => ErrorMessage); NotifyOfPropertyChange(() => HasError); }
        }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Only the length is checked, so any six characters enable continuing; the value is false
        /// while a request runs, which blocks a second submit.
        /// </summary>
        public bool CanContinue => !IsBusy && Code.Length == 6;

        public async void ContinueClicked()
        {
            if (!CanContinue) return;
            await VerifyAsync();
        }
        private async Task VerifyAsync()
        {
            IsBusy = true;
            ErrorMessage = string.Empty;
            try
            {
                var response = await VaultApiCalls.TwoFaLoginVerifyAsync(_challengeToken, Code);
                // Both a success flag and data are required; a null response falls to the error
                // branch and shows the fixed message.
                if (response?.Success == true && response.Data != null)
                {
                    NewSubscriber subscriber = response.Data.Subscriber;
                    // Tokens are stored before the profile request because that request reads
                    // AuthSession.AccessToken.
                    AuthSession.SetTokens(response.Data.AccessToken, response.Data.RefreshToken, persist: true);
                    AuthSession.SaveProtectedLogin(_username, _password);

                    // Fetch the full subscriber profile
                    var profileResponse = await ApiCalls.GetSubscriberProfileAsync(AuthSession.AccessToken);
                    // If the profile request fails, the subscriber sent with the verify response
                    // is kept.
                    if (profileResponse?.Success == true && profileResponse.Data != null)
                    {
                        subscriber = profileResponse.Data;
                    }

                    AuthSession.CurrentSubscriber = subscriber;

                    // Without a vpn subscription the access credentials keep their previous
                    // values, and the validity and expiry settings are saved as empty.
                    var vpnSub = AuthSession.FindSubscription("vpn");
                    if (vpnSub != null)
                    {
                        AuthSession.VpnAccessUsername = vpnSub.AccessUsername ?? "";
                        AuthSession.VpnAccessPassword = vpnSub.AccessPassword ?? "";
                    }

                    // Save login settings and clear the stored password
                    Settings.Default.Username = _username;
                    Settings.Default.Password = string.Empty;
                    Settings.Default.FullName = subscriber?.FullName ?? "";
                    Settings.Default.ValidityDate = vpnSub?.ExpireAt ?? "";
                    Settings.Default.ExpiredAt = (vpnSub?.IsExpired ?? false) ? "expired" : "";
                    Settings.Default.isStartedApp = true;
                    Settings.Default.isLoggedIn = true;
                    Settings.Default.Save();
                }
                else
                {
                    ErrorMessage = response?.Message ?? "Invalid code. Please try again.";
                }
            }
            catch (Exception)
            {
                // The exception text is not shown; every thrown failure gets the same message.
                ErrorMessage = "An error occurred. Please try again.";
            }
            finally
            {
                // Runs on both outcomes, so continuing becomes possible again once a six-character
                // code is present.
                IsBusy = false;
            }
        }
        public void GoBack() => _parent.NavigateToLogin();
    }
    }
