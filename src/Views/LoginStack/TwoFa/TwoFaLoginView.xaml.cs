using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.TwoFa
{
    public partial class TwoFaLoginView : UserControl
    {
        public TwoFaLoginView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
