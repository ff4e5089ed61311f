/*
 * Backs the subscription tab. Calling initialize reads the session's subscriptions, turns each
 * non-null one into a display row and decides whether to offer an upgrade. The rows and the flag
 * are replaced wholesale and then announced, so the view shows nothing until initialize runs.
 * Navigation is handed off through events.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class SubscriptionViewModel : Screen, IProfileTabItem
    {
        public string TabHeaderTitle { get => "Subscription"; }
        public ObservableCollection<SubscriptionItemViewModel> Subscriptions { get; set; }
        public bool ShowUpgrade { get; private set; }

        public event EventHandler OpenPaymentRequested;
        public event EventHandler backToAcc;

        /// <summary>
        /// Does nothing, so Subscriptions stays null until initialize is called.
        /// </summary>
        public SubscriptionViewModel() { }

        public void initialize()
        {
            callLoadSubscription();
        }

        private void callLoadSubscription()
        {
            // A null subscriber or list gives an empty list, and null entries are dropped, so the
            // resolvers below only see real items.
            List<NewSubscription> subscriptions = AuthSession.CurrentSubscriber?.Subscriptions?
                .Where(subscription => subscription != null)
                .ToList()
                ?? new List<NewSubscription>();

            Subscriptions = new ObservableCollection<SubscriptionItemViewModel>(
                subscriptions.Select(subscription => new SubscriptionItemViewModel
                {
                    PlanName = ResolvePlanName(subscription),
                    PlanStatus = ResolvePlanStatus(subscription),
                    PlanPrice = string.Empty,
                    ActiveStatus = AuthSession.IsActiveSubscription(subscription)
                }));

            // The upgrade is offered unless some plan is both active and not free, which is the
            // same test the account tab uses for Premium.
            ShowUpgrade = !subscriptions.Any(subscription =>
                AuthSession.IsActiveSubscription(subscription) && !AuthSession.IsFreeSubscription(subscription));

            // Both properties are assigned without raising a notification, so these explicit calls
            // are what refresh the bindings.
            NotifyOfPropertyChange(() => Subscriptions);
            NotifyOfPropertyChange(() => ShowUpgrade);
        }

        /// <summary>
        /// Takes the first non-null of the plan, model and domain names. A subscription with no
        /// plan but a model named "X" gives "X", and one with none of the three gives
        /// "Subscription".
        /// </summary>
        private static string ResolvePlanName(NewSubscription subscription)
        {
            return subscription?.SubscriptionPlan?.Name
                ?? subscription?.SubscriptionModel?.Name
                ?? subscription?.BusinessDomain?.Name
                ?? "Subscription";
        }

        /// <summary>
        /// Expired takes precedence over active. When ExpireAt parses in the current culture, the
        /// text adds the day, the short month name and the four-digit year. When neither flag is
        /// set, the result is the trimmed raw status, or "Inactive" if that is blank.
        /// </summary>
        private static string ResolvePlanStatus(NewSubscription subscription)
        {
            bool hasExpiry = DateTime.TryParse(subscription?.ExpireAt, out DateTime expiresAt);

            if (subscription?.IsExpired ?? false)
                return hasExpiry ? $"Expired on: {expiresAt:dd MMM yyyy}" : "Expired";

            if (subscription?.IsActive ?? false)
                return hasExpiry ? $"Expires on: {expiresAt:dd MMM yyyy}" : "Active";

            return string.IsNullOrWhiteSpace(subscription?.Status) ? "Inactive" : subscription.Status.Trim();
        }

        public void backToAccount()
        {
            backToAcc?.Invoke(this, EventArgs.Empty);
        }

        public void OpenPayment()
        {
            OpenPaymentRequested?.Invoke(this, EventArgs.Empty);
        }

    }
}
