/*
 * Loads the XAML-defined layout of the user-limit view; no further logic.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class UserLimitView : UserControl
    {
        public UserLimitView()
        {
            InitializeComponent();
        }
    }
}
