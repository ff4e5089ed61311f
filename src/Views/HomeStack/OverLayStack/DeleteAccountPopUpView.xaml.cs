/*
 * Code-behind that only loads the overlay's layout defined in XAML.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class DeleteAccountPopUpView : UserControl
    {
        public DeleteAccountPopUpView()
        {
            InitializeComponent();
        }
    }
}
