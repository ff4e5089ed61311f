/*
 * Code-behind that only loads this settings panel's layout from XAML.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.SettingsStack
{
    public partial class ImportItemsPanelView : UserControl
    {
        public ImportItemsPanelView()
        {
            InitializeComponent();
        }
    }
}
