using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.ForgetPass
{
    /// <summary>
    /// ForgetPasswordView.xaml: the form lives in XAML; this only initializes the component.
    /// </summary>
    public partial class ForgetPasswordView : UserControl
    {
        public ForgetPasswordView()
        {
            InitializeComponent();
        }
    }
}
