/*
 * Code-behind that calls its bound view model's initialize method whenever the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using Obdavex.ViewModels.HomeStack.ProfileStack;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class SubscriptionView : UserControl
    {
        public SubscriptionView()
        {
            InitializeComponent();
            this.Loaded += SubscriptionView_Loaded;
        }

        /// <summary>
        /// Initialization runs only if the DataContext is already a SubscriptionViewModel when
        /// Loaded fires, and it repeats on each reload.
        /// </summary>
        private void SubscriptionView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SubscriptionViewModel vm)
            {
                vm.initialize();
            }
        }
    }
}
