using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.SignUp
{
    public partial class SignupView : UserControl
    {
        public SignupView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
