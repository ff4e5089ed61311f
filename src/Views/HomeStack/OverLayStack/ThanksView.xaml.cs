/*
 * Loads the XAML-defined layout of the thanks view; no further logic.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class ThanksView : UserControl
    {
        public ThanksView()
        {
            InitializeComponent();
        }
    }
}
