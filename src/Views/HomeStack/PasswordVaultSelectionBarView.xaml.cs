/*
 * Code-behind for the selection bar view that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class PasswordVaultSelectionBarView : UserControl
    {
        public PasswordVaultSelectionBarView()
        {
            InitializeComponent();
        }
    }
}
