using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.Login
{
    /// <summary>
    /// LoginView.xaml: the form lives in XAML; this only initializes the component.
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
