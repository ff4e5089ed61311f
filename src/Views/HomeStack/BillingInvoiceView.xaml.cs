/*
 * Code-behind for a WPF user control whose constructor builds the element tree declared in its
 * markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class BillingInvoiceView : UserControl
    {
        public BillingInvoiceView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
