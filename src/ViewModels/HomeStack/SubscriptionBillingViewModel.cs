/*
 * Subscription and billing tab item whose actions each forward to the HomeViewModel given at
 * construction. It has no icon style, and both icon URIs point to the same image, so the selected
 * and unselected states look alike.
 */
using Caliburn.Micro;
using System;
using System.Windows;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    public class SubscriptionBillingViewModel : Screen, IMainScreenTabItem
    {
        private readonly HomeViewModel _homeViewModel;

        public Uri IconPath { get; } = new Uri("pack://application:,,,/Resources/Images/support.svg");

        public Uri IconPathSelected { get; } = new Uri("pack://application:,,,/Resources/Images/support.svg");

        /// <summary>
        /// homeViewModel is used without null checks in every action, so it must not be null.
        /// </summary>
        public SubscriptionBillingViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Subscription and Billing";
        }

        public Style Icon => null;

        public string Title => "Subscription and Billing";

        public void GoBack()
        {
            _homeViewModel.CloseSubscriptionBillingPage();
        }

        public void OpenPasswordVaultFamilySharePage()
        {
            _homeViewModel.OpenPasswordVaultFamilySharePage();
        }

        public void OpenVpnSubscriptionPage()
        {
            _homeViewModel.OpenVpnSubscriptionPage();
        }

        public void OpenBillingInvoicePage()
        {
            _homeViewModel.OpenBillingInvoicePage();
        }
    }
}
