using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
