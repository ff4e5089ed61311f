using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class SupportCenterView : UserControl
    {
        public SupportCenterView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
