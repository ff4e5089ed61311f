/*
 * Signs a user in from typed fields (loginBtnClicked) or from saved settings (login); both paths
 * go through OnLoginAsync. That method validates, reads a device id, pings a configured address
 * and calls ApiCalls.LoginAsync. A two-factor challenge goes to the parent's verification screen.
 * Success stores tokens, subscriber and VPN access values in AuthSession and writes user details
 * to Settings.Default. Failure either redirects unverified accounts to email verification or shows
 * an inline error. Commands also navigate to sign-up and forgot-password, and open the terms and
 * privacy pages in the browser.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.LayoutRenderers;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Model;
using Obdavex.Properties;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static Obdavex.ApiManager.ApiCalls;
using System.Management;

namespace Obdavex.ViewModels.LoginStack.Login
{
    public class LoginViewModel : Screen
    {
        private readonly AuthenicationViewModel _parent;

        private string _username = "";
        public string Username
        {
            get => _username;
            set
            {
                // Any edit clears a shown error instead of revalidating, so errors appear only
                // from a login attempt. The setter notifies even when the value is unchanged.
                _username = (value ?? "").Trim();
                NotifyOfPropertyChange(() => Username);
                ClearInlineError();
            }
        }

        /// <summary>Trim the username.</summary>
        public void ConfirmUsername()
        {
            // Comparing with the trimmed form first means no notification is raised when the value
            // is already trimmed.
            var t = (_username ?? "").Trim();
            if (_username == t) return;
            _username = t;
            NotifyOfPropertyChange(() => Username);
        }

        private string _password = "";
        public string Password
        {
            get => _password;
            set
            {
                _password = value ?? "";
                NotifyOfPropertyChange(() => Password);
                ClearInlineError();
            }
        }

        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        private bool _isLoginEnabled = true;    
        public bool IsLoginEnabled
        {
            get => _isLoginEnabled;
            set
            {
                _isLoginEnabled = value;
                NotifyOfPropertyChange(() => IsLoginEnabled);
            }
        }

        public bool isLoggedIn
        {
            // This reads and writes Settings.Default in memory only; the setter does not call
            // Save.
            get => Settings.Default.isLoggedIn;
            set
            {
                if (Settings.Default.isLoggedIn == value) return;
                Settings.Default.isLoggedIn = value;
                NotifyOfPropertyChange(nameof(isLoggedIn));
            }
        }

        private string _errorTitle = string.Empty;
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

        public ReactiveCommand<Unit, Unit> SignUpCommand { get; }
        public ReactiveCommand<Unit, Unit> ForgetPassCommand { get; }
        public ICommand Terms { get;  }
        public ICommand PrivacyPolicy { get; }
        
        public LoginViewModel(AuthenicationViewModel parent)
        {
            _parent = parent;
            SignUpCommand = ReactiveCommand.Create(OnSignUp);
            ForgetPassCommand = ReactiveCommand.Create(OnForgotPassword);
            Terms = new RelayCommand(OpenTerms);
            PrivacyPolicy = new RelayCommand(OpenPrivacy);
        }

        /// <summary>
        /// An identical value, with null treated as empty, bypasses the setter, so no notification
        /// fires and any shown error stays.
        /// </summary>
        public void setPassword(string password)
        {
            if (_password == (password ?? "")) return;
            Password = password ?? "";
        }

        public void ClearPasswordForManualEntry()
        {
            // This clears both the in-memory password and the stored setting, and saves the
            // settings immediately.
            Password = string.Empty;
            Settings.Default.Password = string.Empty;
            Settings.Default.Save();
        }

        public async void login()
        {
            string savedUser = Settings.Default.Username;
            string savedPass = Settings.Default.Password;

            // When either saved value is blank this returns without showing an error. A successful
            // OnLoginAsync stores an empty Password, so such a login leaves nothing here to reuse.
            if (string.IsNullOrWhiteSpace(savedUser) || string.IsNullOrWhiteSpace(savedPass))
                return;
            // Setting the properties first matters because ValidateForm inside OnLoginAsync checks
            // these properties, not the parameters.
            Username = savedUser;
            Password = savedPass;

            await OnLoginAsync(savedUser, savedPass);
        }

        //#####  LOGIN STARTED ######
        public async void loginBtnClicked()
        {
            // Username is normalised before it is read and validated.
            ConfirmUsername();
            await OnLoginAsync(Username, Password);
        }
        private async Task OnLoginAsync(string username, string password)
        {
           
            // This trimmed local copy is what gets sent, while ValidateForm checks the Username
            // and Password properties; both callers set those to matching values first.
            username = username?.Trim() ?? "";
            if (!ValidateForm(true)) return;
            
            try
            {
                ClearInlineError();
                // Show loading by setting IsBusy to true
                IsBusy = true;
                // Both flags are restored in finally on every exit, including the early returns
                // below.
                IsLoginEnabled = false;

                // The WMI query runs on the thread pool rather than the UI thread.
                var udid = await Task.Run(GetDeviceUDID);
                // Check internet connection
                bool internetAvailable = await IsInternetAvailableAsync();

                // This return still passes through finally, which re-enables the controls.
                if (!internetAvailable)
                {
                    ShowInlineError("No internet connection", "Check your network connection, then try again.");
                    return;
                }
                
                // The device fields are fixed strings plus the OS version text and machine name.
                var loginTask = ApiCalls.LoginAsync(
                    username,
                    password,
                    udid,
                    "windows",
                    "Windows",
                    "Windows",
                    System.Environment.OSVersion.VersionString,
                    Environment.MachineName
                );
                // This guarantees the busy state lasts at least 1 second. Awaiting loginTask again
                // returns its result, or rethrows its exception into catch.
                await Task.WhenAll(loginTask, Task.Delay(1000));
                NewLoginApiResponse response = await loginTask;
               

                // Parse the API response
                if (response?.Data?.TwoFactorRequired == true && !string.IsNullOrEmpty(response.Data.ChallengeToken))
                {
                    // User has 2FA enabled, redirect to verification screen
                    Settings.Default.isLoggedIn = false;
                    // The challenge branch is checked before Success, so a challenge with a token
                    // wins even when Success is true, and the false flag is written to disk.
                    Settings.Default.Save();
                    // The parent receives the challenge token plus the trimmed username and the
                    // password.
                    _parent.NavigateToTwoFaLogin(response.Data.ChallengeToken, username, password);
                }
                else if (response?.Success == true && response.Data != null)
                {
                    // Regular login successful
                    NewSubscriber subscriber = response.Data.Subscriber;

                    // Store tokens in session
                    AuthSession.SetTokens(response.Data.AccessToken, response.Data.RefreshToken,true);

                    // Store protected login
                    AuthSession.SaveProtectedLogin(username, password);

                    // Fetch full profile
                    var profileResponse = await ApiCalls.GetSubscriberProfileAsync(AuthSession.AccessToken);
                    // If the profile fetch fails or has no data, the subscriber from the login
                    // response is kept.
                    if (profileResponse?.Success == true && profileResponse.Data != null)
                    {
                        subscriber = profileResponse.Data;
                    }

                    AuthSession.CurrentSubscriber = subscriber;

                    // Store VPN access credentials from the VPN subscription
                    var vpnSub = AuthSession.FindSubscription("vpn", false);
                    if (vpnSub != null)
                    {
                        // Null access values become empty strings. With no matching subscription,
                        // the previous AuthSession values are left unchanged.
                        AuthSession.VpnAccessUsername = vpnSub.AccessUsername ?? "";
                        AuthSession.VpnAccessPassword = vpnSub.AccessPassword ?? "";
                    }

                    // Settings writes, the disk Save and the helper user switches run on the
                    // thread pool; the await resumes before isLoggedIn is set.
                    await Task.Run(() =>
                    {
                        Settings.Default.Username = username;
                        Settings.Default.Password = string.Empty;   // never persist plaintext password
                        Settings.Default.FullName = subscriber?.FullName ?? "";
                        Settings.Default.Udid = udid;
                        Settings.Default.isLoggedIn = true;
                        Settings.Default.isStartedApp = true;
                        // With no subscription, ValidityDate is empty. ExpiredAt becomes "expired"
                        // only when IsExpired is true, so a null subscription or false gives
                        // empty.
                        Settings.Default.ValidityDate = vpnSub?.ExpireAt ?? "";
                        Settings.Default.ExpiredAt = vpnSub?.IsExpired == true ? "expired" : "";
                        Settings.Default.Save();
                        FavoriteServerHelper.SetCurrentUser(username);
                        RecentServersHelper.SetCurrentUser(username);
                    });

                
                    isLoggedIn = true;
                }
                else
                {
                    // This branch also covers a null response, whose message falls back to the
                    // generic text.
                    isLoggedIn = false;
                    // Show error message
                    string errorMessage = response?.Message ?? "Login failed. Please try again.";
                    // Unverified accounts are detected only from the message text; the redirect's
                    // return still runs finally.
                    if (IsUnverifiedAccountMessage(errorMessage))
                    {
                        await RedirectToEmailVerificationAsync(username, password);
                        return;
                    }

                    ShowInlineError("Login failed", errorMessage);
                }
            }
            catch (Exception ex)
            {
                // An exception marks the user logged out and shows generic text when its message
                // is blank.
                isLoggedIn = false;
                ShowInlineError(
                    "Something went wrong",
                    string.IsNullOrWhiteSpace(ex.Message) ? "Please try again." : ex.Message);
            }
            finally
            {
                // Hide loading and re-enable controls
                IsBusy = false;
                IsLoginEnabled = true;
            }
        }

        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
        }

        /// <summary>
        /// Validates login fields. When <paramref name="showRequired"/> is false, empty fields are considered valid
        /// and any prior error is cleared (used while the user is typing).
        /// </summary>
        private bool ValidateForm(bool showRequired = false)
        {
            // With showRequired false, one non-empty field is enough to check both. For example,
            // username "ann" with an empty password gives "Password required".
            bool anyInput = !string.IsNullOrWhiteSpace(Username) ||
                            !string.IsNullOrWhiteSpace(Password);

            if (showRequired || anyInput)
            {
                if (string.IsNullOrWhiteSpace(Username))
                {
                    ShowInlineError("Email or username required", "Enter your email or username to continue.");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(Password))
                {
                    ShowInlineError("Password required", "Enter your password to continue.");
                    return false;
                }
            }

            ClearInlineError();
            return true;
        }

        // ---------------------------------------------------------
        // HANDLE EMAIL VERIFICATION
        // ---------------------------------------------------------
        private async Task RedirectToEmailVerificationAsync(string username, string password)
        {
            // The setter trims the value, and the parent receives the trimmed username.
            Username = username ?? string.Empty;
            _parent.Username = Username;

            try
            {
                // The call's result is not checked, and any exception is swallowed, so the
                // verification page opens either way.
                await ApiCalls.ResendEmailVerificationAsync(Username, password ?? string.Empty);
            }
            catch (HttpRequestException)
            {
            }
            catch (Exception)
            {
                // Do not block the verification screen if resend fails unexpectedly.
            }

            _parent.OpenLoginVerificationCodeSendPage();
        }

        private static bool IsUnverifiedAccountMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            // This is a case-insensitive substring match on four phrases. "Account NOT VERIFIED"
            // matches, while "Invalid password" does not.
            return message.IndexOf("not verified", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("unverified", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("verify your email", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("email verification", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ClearInlineError()
        {
            // Unlike HasInlineError, which looks only at the title, this checks both backing
            // fields before clearing.
            if (string.IsNullOrEmpty(_errorTitle) && string.IsNullOrEmpty(_errorSubtitle))
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
        }


        private void OnSignUp() => _parent.NavigateToSignUp();
        private void OnForgotPassword()
        {
            // Email is reset before navigating; its setter validates quietly, so the empty field
            // shows no error.
            _parent.ForgotPasswordVM.Email = "";
            _parent.NavigateToForgotPassword();
        }

        // ---------------------------------------------------------
        // OPEN TERMS OF SERVICE
        // ---------------------------------------------------------
        public void OpenTerms()
        {
            // UseShellExecute must be true for Process.Start to open a URL in the default browser.
            Process.Start(new ProcessStartInfo("https://vendor-site.example/terms-of-service/")
            { UseShellExecute = true });
        }
        // ---------------------------------------------------------
        // OPEN PRIVACY POLICY
        // ---------------------------------------------------------
        public void OpenPrivacy()
        {
            Process.Start(new ProcessStartInfo("https://vendor-site.example/privacy-policy/")
            { UseShellExecute = true });
        }

        // ---------------------------------------------------------
        // INTERNET CHECK
        // ---------------------------------------------------------
        private static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using (var ping = new Ping())
                {
                    // The address comes from settings, with a 3-second timeout. Any status other
                    // than Success, including a host that drops ICMP, counts as offline, and so
                    // does any exception.
                    PingReply reply = await ping.SendPingAsync(Settings.Default.InternetCheckAddress, 3000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Returns the serial number of the first Win32_BaseBoard row. A null serial, no rows, or a
        /// WMI exception each fall back to a new random GUID, so in those cases the id changes on
        /// every call.
        /// </summary>
        public static string GetDeviceUDID()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        return obj["SerialNumber"]?.ToString() ?? Guid.NewGuid().ToString();
                    }
                }
            }
            catch
            {
                // ignore error and fallback
            }

            // fallback if something goes wrong
            return Guid.NewGuid().ToString();
        }
    }
}
