/*
 * Code-behind for a user control that only loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class VaultUnlockForgotPasswordCardView : UserControl
    {
        public VaultUnlockForgotPasswordCardView()
        {
            InitializeComponent();
        }
    }
}
