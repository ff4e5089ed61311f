using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.SettingsStack
{
    public partial class ChangeMasterPasswordView : UserControl
    {
        public ChangeMasterPasswordView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
