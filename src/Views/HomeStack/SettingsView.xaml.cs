using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
