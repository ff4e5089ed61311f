using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.SignUp
{
    /// <summary>
    /// SignupView.xaml: the form lives in XAML; this only initializes the component.
    /// </summary>
    public partial class SignupView : UserControl
    {
        public SignupView()
        {
            InitializeComponent();
        }
    }
}
