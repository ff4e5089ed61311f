/*
 * Hosts the profile area as a Caliburn.Micro conductor that keeps one tab active at a time and
 * routes navigation between its child view models. The constructor picks each known tab type out
 * of the injected tabs, subscribes to their request events, adds all tabs to Items and activates
 * the first. Open requests from the account tab either switch to another tab or show the share,
 * feedback or delete-account overlay through HomeViewModel. Back events from the device, payment,
 * subscription and support tabs return to the account tab.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using System.Windows;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.ViewModels.HomeStack.ProfileStack;
using Application = System.Windows.Application;


namespace Obdavex.ViewModels.HomeStack
{
    public class ProfileViewModel : Conductor<IProfileTabItem>.Collection.OneActive, IMainScreenTabItem
    {
        private readonly HomeViewModel _homeViewModel;
        private SharePageViewModel _sharePageViewModel;
        private FeedbackVIewModel _feedbackViewModel;
        private DeleteAccountPopUpViewModel _deleteAccountPopUpViewModel;

        public Style Icon => null;
        public string Title => "Profile";
        public System.Uri IconPath { get; } = new System.Uri("pack://application:,,,/Resources/Icons/home.svg");
        public System.Uri IconPathSelected { get; } = new System.Uri("pack://application:,,,/Resources/Icons/home.svg");

        public AccountViewModel AccountVM { get; private set; }
        public DeviceViewModel DeviceVM { get; private set; }
        public SupportViewModel SupportVM { get; private set; }
        public PaymentViewModel PaymentVM { get; private set; }
        public SubscriptionViewModel SubscriptionVM { get; private set; }

        public ProfileViewModel(IEnumerable<IProfileTabItem> tabs, HomeViewModel homeViewModel)
        {
            // Each typed property takes the first supplied tab of that type, or null when there is
            // none. Events are subscribed only for the non-null ones.
            AccountVM = tabs.OfType<AccountViewModel>().FirstOrDefault();
            DeviceVM = tabs.OfType<DeviceViewModel>().FirstOrDefault();
            SupportVM = tabs.OfType<SupportViewModel>().FirstOrDefault();
            PaymentVM = tabs.OfType<PaymentViewModel>().FirstOrDefault();
            SubscriptionVM = tabs.OfType<SubscriptionViewModel>().FirstOrDefault();

            _homeViewModel = homeViewModel;

            if (AccountVM != null)
            {
                AccountVM.OpenDeviceRequested += OnOpenDeviceRequested;
                AccountVM.OpenSubscriptionRequested += OnOpenSubscriptionRequested;
                AccountVM.OpenSupporteRequested += OnOpenSupportRequested;
                AccountVM.OpenShareRequested += OnOpenShareRequested;
                AccountVM.OpenRateUsRequested += OnOpenRateUsRequested;
                AccountVM.OpenDeleteRequested += OnOpenDeletePopup;
            }
            if (DeviceVM != null)
            {
                DeviceVM.backToAcc += onOpenBacktoAccount;
            }
            if (PaymentVM != null)
            {
                PaymentVM.backToAcc += onOpenBacktoAccount;
            }
            if(SubscriptionVM != null)
            {
                SubscriptionVM.OpenPaymentRequested += OnOpenPaymentRequested;
                SubscriptionVM.backToAcc += onOpenBacktoAccount;
            }
           
            if(SupportVM!=null)
            {
                SupportVM.backToAcc+= onOpenBacktoAccount ;
            }

            // Every supplied tab is added, including any whose type is not captured in the
            // properties above. Activation of the first tab is started without being awaited.
            Items.AddRange(tabs);
            ActivateItemAsync(Items.FirstOrDefault());

            // The three overlay view models are built once here. The same instances are passed to
            // ShowOverlay on every request rather than being created again.
            _sharePageViewModel = new SharePageViewModel(_homeViewModel);
            _feedbackViewModel = new FeedbackVIewModel(_homeViewModel);
            _deleteAccountPopUpViewModel = new DeleteAccountPopUpViewModel(_homeViewModel);
        }


        private void OnOpenShareRequested(object sender, System.EventArgs e)
        {
            _homeViewModel.ShowOverlay(_sharePageViewModel);
        }
        private void OnOpenDeletePopup(object sender, System.EventArgs e)
        {
            _homeViewModel.ShowOverlay(_deleteAccountPopUpViewModel);
        }

        private void OnOpenRateUsRequested(object sender, System.EventArgs e)
        {
            _homeViewModel.ShowOverlay(_feedbackViewModel);
        }

        /// <summary>
        /// Public entry that activates the payment tab directly, the same effect as the
        /// subscription tab's payment request.
        /// </summary>
        public void OpenPaymentPage()
        {
            ActivateItemAsync(PaymentVM);
        }

        /// <summary>
        /// Shared back handler for the device, payment, subscription and support tabs; it always
        /// returns to the account tab.
        /// </summary>
        private void onOpenBacktoAccount(object sender, System.EventArgs e) => ActivateItemAsync(AccountVM);

        private void OnOpenDeviceRequested(object sender, System.EventArgs e) => ActivateItemAsync(DeviceVM);

        private void OnOpenPaymentRequested(object sender, System.EventArgs e) => ActivateItemAsync(PaymentVM);

        private void OnOpenSupportRequested(object sender, System.EventArgs e) => ActivateItemAsync(SupportVM);

        private void OnOpenSubscriptionRequested(object sender, System.EventArgs e) => ActivateItemAsync(SubscriptionVM);

        /// <summary>
        /// Leaves the profile area by asking HomeViewModel to close it; the active tab is not
        /// changed here.
        /// </summary>
        public void GoBack()
        {
            _homeViewModel.CloseProfile();
        }
    }
}
