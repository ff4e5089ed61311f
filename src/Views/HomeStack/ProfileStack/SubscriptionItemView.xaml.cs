/*
 * Code-behind for a subscription list item that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class SubscriptionItemView : UserControl
    {
        public SubscriptionItemView()
        {
            InitializeComponent();
        }
    }
}
