/*
 * Code-behind that asks its bound view model to load the device list once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Obdavex.ViewModels.HomeStack.ProfileStack;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();
            this.Loaded += DeviceView_Loaded;
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so loading is
        /// requested each time, and the returned task is not awaited here.
        /// </summary>
        private void DeviceView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DeviceViewModel vm)
            {
                vm.LoadDevicesAsync();
            }
        }
    }
}
