using System.Windows.Controls;

namespace Obdavex.Views.LoginStack.TwoFa
{
    /// <summary>
    /// TwoFaLoginView.xaml: the form lives in XAML; this only initializes the component.
    /// </summary>
    public partial class TwoFaLoginView : UserControl
    {
        public TwoFaLoginView()
        {
            InitializeComponent();
        }
    }
}
