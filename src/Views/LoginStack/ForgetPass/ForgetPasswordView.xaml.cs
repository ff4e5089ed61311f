using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.ForgetPass
{
    public partial class ForgetPasswordView : UserControl
    {
        public ForgetPasswordView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
