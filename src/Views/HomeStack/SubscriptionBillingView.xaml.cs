using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class SubscriptionBillingView : UserControl
    {
        public SubscriptionBillingView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
