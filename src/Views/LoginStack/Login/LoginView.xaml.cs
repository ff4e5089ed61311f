using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.Login
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
