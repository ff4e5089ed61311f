/*
 * Root view model. It builds the home screen's tabs and pages and the authentication stack once,
 * then switches SelectedViewModel between the splash, auth and home views. The splash comes first,
 * and NavigateAfterSplash picks auth or home from the restored session and the stored settings.
 * After that, changes to the isLoggedIn or isStartedApp settings move the window between home and
 * the login page. Controller configuration changes refresh a cached copy of the configuration.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Obdavex.Model;
using Obdavex.Controller;
using Obdavex.Helpers;
using Obdavex.Properties;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Obdavex.ViewModels.HomeStack;
using Obdavex.ViewModels.HomeStack.ProfileStack;
using Obdavex.Views;
using Obdavex.Interfaces;
using Obdavex.ViewModels.LoginStack;
using Obdavex.ViewModels.LoginStack.Login;
using Obdavex.ViewModels.LoginStack.ForgetPass;
using Obdavex.ViewModels.LoginStack.SignUp;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels
{
    public class ShellViewModel : INotifyPropertyChanged
    {
        private Obdavex.Controller.ShadowsocksController controller;
        private DashboardViewModel dashboardTab;
        private PasswordVaultViewModel passwordVaultTab;
        private ServerViewModel serverTab;
        private SettingsViewModel settingsTab;
        private SubscriptionBillingViewModel subscriptionBillingPageTab;
        private ProfileViewModel profileTab;
        private Obdavex.ViewModels.HomeStack.ProfileStack.AccountViewModel accountVM;
        private DeviceViewModel deviceVM;
        private Obdavex.ViewModels.HomeStack.ProfileStack.SupportViewModel shareVM;
        private Obdavex.ViewModels.HomeStack.ProfileStack.PaymentViewModel paymentVM;
        private Obdavex.ViewModels.HomeStack.ProfileStack.SubscriptionViewModel subscriptionVM;
        private SupportCenterViewModel supportPageTab;
        private readonly Obdavex.Controller.VPNManager vpnManager;
        private PasswordGeneratorViewModel passwordGeneratorPageTab;
        private PasswordVaultFamilyShareViewModel passwordVaultFamilySharePageTab;
        private VpnSubscriptionDetailViewModel vpnSubscriptionPageTab;
        private BillingInvoiceViewModel billingInvoicePageTab;
        /// <summary>
        /// Refetched from the controller on every ConfigChanged.
        /// </summary>
        private Configuration _modifiedConfiguration;
        private object _selectedViewModel;

        public object SelectedViewModel
        {
            get => _selectedViewModel;
            set
            {
                // Reference equality; reselecting the same view model raises nothing.
                if (_selectedViewModel == value)
                    return;

                _selectedViewModel = value;
                OnPropertyChanged(nameof(SelectedViewModel));
            }
        }

        public AuthenicationViewModel authenicationViewModel { get; set; }
        public HomeViewModel homeViewModel { get; set; }


        public ShellViewModel(ShadowsocksController controller, VPNManager vPNManager)
        {
            vpnManager = vPNManager;
            this.controller = controller;

            controller.ConfigChanged += Controller_ConfigChanged;

            // Home starts with no tabs; its main tabs are added later, once they are built and
            // wired.
            homeViewModel = new HomeViewModel(new IMainScreenTabItem[0]);

            // The tabs get homeViewModel so they can navigate. The server tab is initiated before
            // the dashboard receives it, and the dashboard gets the server and vault tabs only
            // after both exist.
            dashboardTab = new DashboardViewModel(homeViewModel, vpnManager);
            passwordVaultTab = new PasswordVaultViewModel(homeViewModel);
            passwordGeneratorPageTab = new PasswordGeneratorViewModel(homeViewModel);
            passwordVaultFamilySharePageTab = new PasswordVaultFamilyShareViewModel(homeViewModel);
            vpnSubscriptionPageTab = new VpnSubscriptionDetailViewModel(homeViewModel);
            billingInvoicePageTab = new BillingInvoiceViewModel(homeViewModel);
            serverTab = new ServerViewModel(vpnManager, homeViewModel);
            serverTab.initiate();
            dashboardTab.SetServerTab(serverTab);
            dashboardTab.SetPasswordVaultTab(passwordVaultTab);
            settingsTab = new SettingsViewModel(vpnManager);
            supportPageTab = new SupportCenterViewModel(homeViewModel);
            subscriptionBillingPageTab = new SubscriptionBillingViewModel(homeViewModel);

            // The account page is given the password vault tab.
            accountVM = new AccountViewModel(passwordVaultTab);
            deviceVM = new DeviceViewModel();
            shareVM = new SupportViewModel(homeViewModel);
            paymentVM = new PaymentViewModel();
            subscriptionVM = new SubscriptionViewModel();

            var profileItems = new IProfileTabItem[]
            {
                this.accountVM, this.deviceVM, this.shareVM, this.paymentVM, this.subscriptionVM
            };

            profileTab = new ProfileViewModel(profileItems, homeViewModel);

            // Building the auth stack here also moves any plaintext settings password into
            // AuthSession.
            authenicationViewModel = new AuthenicationViewModel();
            // These startup values are written and saved before the settings handler is attached,
            // so they cannot trigger navigation.
            Settings.Default.SelectedCategory = "all";
            Properties.Settings.Default.isStartedApp = false;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.PropertyChanged += Settings_PropertyChanged;

            // The main tabs are added before initiate, so initiate sees them.
            homeViewModel.Items.AddRange(new IMainScreenTabItem[]
            {
                dashboardTab,
                serverTab,
                passwordVaultTab
            });
            homeViewModel.initiate();

            homeViewModel.SetSettingsTab(settingsTab);
            settingsTab.SetHomeViewModel(homeViewModel);

            homeViewModel.SetSupportPage(supportPageTab);
            homeViewModel.SetSubscriptionBillingPage(subscriptionBillingPageTab);
            homeViewModel.SetPasswordVaultFamilySharePage(passwordVaultFamilySharePageTab);
            homeViewModel.SetVpnSubscriptionPage(vpnSubscriptionPageTab);
            homeViewModel.SetBillingInvoicePage(billingInvoicePageTab);
            homeViewModel.SetPasswordGeneratorPage(passwordGeneratorPageTab);
            homeViewModel.SetProfile(profileTab);
            // The splash is shown first; NavigateAfterSplash or ShowAuthView replaces it.
            SelectedViewModel = new SplashAnimationViewModel();
        }

        public void ShowAuthView()
        {
            SelectedViewModel = authenicationViewModel;
        }



        /// <summary>
        /// Checks run in order: restored session, then the isLoggedIn flag, then stored
        /// credentials; the first match decides which view is shown.
        /// </summary>
        public async void NavigateAfterSplash()
        {
            // A restored session wins. Setting isLoggedIn also fires Settings_PropertyChanged,
            // which selects home again; the equality check makes that a no-op.
            if (await AuthSession.RestoreAsync())
            {
                Settings.Default.isLoggedIn = true;
                Settings.Default.Save();
                SelectedViewModel = homeViewModel;
                return;
            }

            // Never logged in: the auth stack is shown on whichever page it is currently on.
            if (!Settings.Default.isLoggedIn)
            {
                SelectedViewModel = authenicationViewModel;
                return;
            }

            // With both username and password still stored, home is shown at once and the login
            // call is started from the login page.
            if (!string.IsNullOrWhiteSpace(Settings.Default.Username) &&
                !string.IsNullOrWhiteSpace(Settings.Default.Password))
            {
                SelectedViewModel = homeViewModel;
                authenicationViewModel.LoginVM.login();
                return;
            }

            // No usable credentials: the flag is cleared, which also fires
            // Settings_PropertyChanged, resetting the auth stack to login.
            Settings.Default.isLoggedIn = false;
            Settings.Default.Save();
            SelectedViewModel = authenicationViewModel;
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When DeferIfRequired returns true, this same call has been handed off to run again
            // with the same arguments, so the current run stops.
            if (UiDispatcher.DeferIfRequired(() => Settings_PropertyChanged(sender, e)))
                return;

            // Other settings are ignored; a change to isStartedApp re-applies the current
            // isLoggedIn state.
            if (e.PropertyName != "isLoggedIn" && e.PropertyName != "isStartedApp")
                return;

            if (Settings.Default.isLoggedIn)
            {
                SelectedViewModel = homeViewModel;
            }
            else
            {
                // The auth stack goes back to login before it is shown, so logging out never lands
                // on a leftover code or reset page.
                authenicationViewModel.NavigateToLogin();
                SelectedViewModel = authenicationViewModel;
            }
        }
        /// <summary>
        /// Builds nothing and subscribes to nothing; SelectedViewModel stays null.
        /// </summary>
        public ShellViewModel() { }



        private void Controller_ConfigChanged(object sender, EventArgs e)
        {
            LoadCurrentConfiguration();
        }

        private void LoadCurrentConfiguration()
        {
            this._modifiedConfiguration = controller.GetCurrentConfiguration();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
