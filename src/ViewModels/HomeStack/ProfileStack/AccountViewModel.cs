/*
 * Builds the account tab's name, email and plan status from the current auth session, falling back
 * to saved settings where the session has nothing. The whole set is rebuilt whenever any saved
 * setting changes. The navigation actions only raise events, so whoever subscribes decides which
 * page opens. Logout first persists the logged-out flag and notifies the optional vault view
 * model. It then starts the server logout request and clears the session without waiting for the
 * reply.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class AccountViewModel : Screen, IProfileTabItem
    {
        
        /// <summary>
        /// Optional and may be null, which is why logout calls it with a null-conditional.
        /// </summary>
        private readonly PasswordVaultViewModel _vaultVm;
        private string _userStatus = string.Empty;
        private string _userName = string.Empty;
        private string _userEmail = string.Empty;


        /// <summary>
        /// Fixed key that identifies this tab among the profile tab items.
        /// </summary>
        public string TabHeaderTitle { get; } = "AccountPage";

        public event EventHandler OpenDeviceRequested;
        public event EventHandler OpenSubscriptionRequested;
        public event EventHandler OpenSupporteRequested;
        public event EventHandler OpenRateUsRequested;
        public event EventHandler OpenShareRequested;
        public event EventHandler OpenDeleteRequested;

        public string UserStatus
        {
            get => _userStatus;
            set
            {
                _userStatus = value;
                NotifyOfPropertyChange(() => UserStatus);
            }
        }

        public string UserName
        {
            get => _userName;
            set
            {
                _userName = value;
                NotifyOfPropertyChange(() => UserName);
            }
        }

        public string UserEmail
        {
            get => _userEmail;
            set
            {
                _userEmail = value;
                NotifyOfPropertyChange(() => UserEmail);
            }
        }

        public AccountViewModel(PasswordVaultViewModel vaultVm = null)
        {
            _vaultVm = vaultVm;
            // Every settings property change triggers a full refresh, not just changes to a named
            // property. The handler is attached before the first refresh so that later changes are
            // not missed.
            Settings.Default.PropertyChanged += OnVpnManagerPropertyChanged;
            RefreshAccountDetails();
        }

        private void OnVpnManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // If the dispatcher helper reports that it deferred the call, this invocation stops,
            // and the re-invoked call does the refresh.
            if (Obdavex.Helpers.UiDispatcher.DeferIfRequired(() => OnVpnManagerPropertyChanged(sender, e)))
                return;

            RefreshAccountDetails();
        }

        private void RefreshAccountDetails()
        {
            NewSubscriber subscriber = AuthSession.CurrentSubscriber;
            // The name comes from the session's full name first, then from first and last name
            // joined by a space, then from the saved settings name. Example: a blank FullName,
            // FirstName "Ana" and a null LastName give "Ana".
            string fullName = (subscriber?.FullName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(fullName))
            {
                fullName = string.Join(" ",
                    new[] { subscriber?.FirstName, subscriber?.LastName }
                        .Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            }

            UserName = !string.IsNullOrWhiteSpace(fullName)
                ? fullName
                : (Settings.Default.FullName ?? string.Empty).Trim();

            // Uses the session username only when it has non-blank text, otherwise the saved
            // username; both are trimmed.
            UserEmail = !string.IsNullOrWhiteSpace(subscriber?.Username)
                ? subscriber.Username.Trim()
                : (Settings.Default.Username ?? string.Empty).Trim();

            // A missing subscriber or subscription list counts as no subscriptions, which gives
            // the status Free.
            List<NewSubscription> subscriptions = subscriber?.Subscriptions ?? new List<NewSubscription>();
            bool hasPaidActiveSubscription = subscriptions.Any(subscription =>
                AuthSession.IsActiveSubscription(subscription) && !AuthSession.IsFreeSubscription(subscription));
            bool hasExpiredSubscription = subscriptions.Any(subscription => subscription?.IsExpired ?? false);

            // Premium outranks Expired, so a user with one paid active plan and one expired plan
            // shows Premium. Expired appears only when no paid plan is active and at least one
            // plan is flagged expired.
            UserStatus = hasPaidActiveSubscription
                ? "Premium"
                : hasExpiredSubscription ? "Expired" : "Free";
        }

        public void CallDeleteAccount()
        {
            OpenDeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        public void OpenSubscription()
        {
            OpenSubscriptionRequested?.Invoke(this, EventArgs.Empty);
        }
        public void OpenDevicePage()
        {
            OpenDeviceRequested?.Invoke(this, EventArgs.Empty);
        }
        public void OpenSupportPage()
        {
            OpenSupporteRequested?.Invoke(this, EventArgs.Empty);
        }
        public void OpenRateUs()
        {
            OpenRateUsRequested?.Invoke(this, EventArgs.Empty);
        }
        public void OpenShare()
        {
            OpenShareRequested?.Invoke(this, EventArgs.Empty);
        }

        public void CallLogout()
        {
            // The flag is saved before anything else, so the logged-out state persists whatever
            // the request below does.
            Settings.Default.isLoggedIn = false;
            Settings.Default.Save();
            _vaultVm?.NotifyLoggedOut();
            // The logout request reads the token before its first await, so it starts before Clear.
            var logoutTask = ApiCalls.LogoutAsync();
            // Lokal state + password vault session'ını hemen temizle ki kullanıcı
            // logout endpoint'i yanıt verirken tekrar tahmin/kaydet dialog'u görmesin.
            AuthSession.Clear();
            // The request is awaited on a pool thread only to observe its outcome. The response is
            // not used, and any exception is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    ApiResponse resp = await logoutTask;
                }
                catch (Exception) { /* sessiz yut: UI zaten sıfırlandı */ }
            });
        }
    }
}
