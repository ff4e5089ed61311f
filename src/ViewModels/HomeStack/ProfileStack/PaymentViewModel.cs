/*
 * Backs the payment tab by tracking which of three options is selected, as a string key, and by
 * raising an event to go back to the account tab.
 */
using System;
using Caliburn.Micro;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.Properties;
using Obdavex.Views.HomeStack.ProfileStack;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class PaymentViewModel : Screen, IProfileTabItem
    {
        public string TabHeaderTitle { get; } = "PaymentPage";

        /// <summary>
        /// Starts at "0", but the constructor sets "1", so the first option is selected once the
        /// tab is built; the methods below set "1" to "3".
        /// </summary>
        private string _isSelectedItem = "0";
        public string IsSelectedItem
        {
            get => _isSelectedItem;
            set { _isSelectedItem = value; NotifyOfPropertyChange(() => IsSelectedItem); }
        }

        /// <summary>
        /// Raised by backToAccount; the subscriber carries out the navigation.
        /// </summary>
        public event EventHandler backToAcc;

        public PaymentViewModel()
        {
            DisplayName = "Payment";
            IsSelectedItem = "1";
        }

        public void selectedItem3()
        {
            IsSelectedItem = "3";
        }
        public void selectedItem2()
        {
            IsSelectedItem = "2";
        }
        public void selectedItem1()
        {
            IsSelectedItem = "1";
        }

        public void backToAccount()
        {
            backToAcc?.Invoke(this, EventArgs.Empty);
        }

    }
}
