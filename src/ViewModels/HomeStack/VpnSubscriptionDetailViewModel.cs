/*
 * Shows the signed-in user's VPN subscription details, reading everything on demand from the
 * static AuthSession and the saved application settings rather than from fields. Each display
 * property works out its text again on every read, so the view updates only when Refresh raises
 * change notices for all of them. GoBack hands control back to HomeViewModel to close the page.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    public class VpnSubscriptionDetailViewModel : Screen, IMainScreenTabItem
    {
        private readonly HomeViewModel _homeViewModel;

        public VpnSubscriptionDetailViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "VPN Subscriptions";
        }

        public Style Icon => null;
        public string Title => "VPN Subscriptions";
        public Uri IconPath => null;
        public Uri IconPathSelected => null;

        /// <summary>
        /// Falls back in this order: session full name, session username, saved full name, saved
        /// username, then a fixed placeholder. Whitespace-only values are skipped, and the chosen
        /// value is trimmed.
        /// </summary>
        public string OwnerName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AuthSession.CurrentSubscriber?.FullName))
                {
                    return AuthSession.CurrentSubscriber.FullName.Trim();
                }

                if (!string.IsNullOrWhiteSpace(AuthSession.CurrentSubscriber?.Username))
                {
                    return AuthSession.CurrentSubscriber.Username.Trim();
                }

                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.FullName))
                {
                    return Properties.Settings.Default.FullName.Trim();
                }

                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.Username))
                {
                    return Properties.Settings.Default.Username.Trim();
                }

                return "Secure VPN User";
            }
        }

        /// <summary>
        /// Uses the username as the email, taken from the session first and from the saved settings
        /// second.
        /// </summary>
        public string OwnerEmail
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AuthSession.CurrentSubscriber?.Username))
                {
                    return AuthSession.CurrentSubscriber.Username.Trim();
                }

                return string.IsNullOrWhiteSpace(Properties.Settings.Default.Username)
                    ? "No email available"
                    : Properties.Settings.Default.Username.Trim();
            }
        }

        /// <summary>
        /// Prefers the plan name, then the model name, then a generic label; a missing subscription
        /// also gives the generic label.
        /// </summary>
        public string PlanName
        {
            get
            {
                var subscription = GetVpnSubscription();
                if (!string.IsNullOrWhiteSpace(subscription?.SubscriptionPlan?.Name))
                {
                    return subscription.SubscriptionPlan.Name.Trim();
                }

                if (!string.IsNullOrWhiteSpace(subscription?.SubscriptionModel?.Name))
                {
                    return subscription.SubscriptionModel.Name.Trim();
                }

                return "VPN Subscription";
            }
        }

        public string ExpiryLabel
        {
            get
            {
                var rawExpiry = (GetVpnSubscription()?.ExpireAt ?? string.Empty).Trim();
                // Parses with the invariant culture and assumes local time. On success it writes
                // the prefix, then a two-digit day, the full month name and a four-digit year. An
                // empty or unparsable value falls back to a label with no date.
                if (DateTime.TryParse(rawExpiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var expiryDate))
                {
                    var prefix = IsExpired ? "Expired on" : "Expires on";
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1:dd MMMM yyyy}", prefix, expiryDate);
                }

                return IsExpired ? "Expired plan" : "Active plan";
            }
        }

        /// <summary>
        /// Returned as a hex color string: red when expired and light grey otherwise.
        /// </summary>
        public string ExpiryForeground => IsExpired ? "#F04438" : "#E8E8E8";

        public bool IsExpired
        {
            get
            {
                var subscription = GetVpnSubscription();
                // Having no subscription counts as not expired. An existing subscription is
                // expired when it is flagged expired or is not active.
                return subscription != null && (subscription.IsExpired || !subscription.IsActive);
            }
        }

        public void GoBack()
        {
            _homeViewModel.CloseVpnSubscriptionPage();
        }

        /// <summary>
        /// Call this after session or subscription data changes, because none of these properties
        /// raise change notices on their own.
        /// </summary>
        public void Refresh()
        {
            NotifyOfPropertyChange(() => OwnerName);
            NotifyOfPropertyChange(() => OwnerEmail);
            NotifyOfPropertyChange(() => PlanName);
            NotifyOfPropertyChange(() => ExpiryLabel);
            NotifyOfPropertyChange(() => IsExpired);
            NotifyOfPropertyChange(() => ExpiryForeground);
        }

        private static NewSubscription GetVpnSubscription()
        {
            // Every property calls this again, so one render may look the subscription up several
            // times; ExpiryLabel calls it directly and again through IsExpired.
            return AuthSession.FindSubscription("vpn", false);
        }
    }
}
