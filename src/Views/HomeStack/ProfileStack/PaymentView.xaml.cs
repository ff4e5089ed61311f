/*
 * Code-behind for a payment control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class PaymentView : UserControl
    {
        public PaymentView()
        {
            InitializeComponent();
        }
    }
}
