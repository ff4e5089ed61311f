/*
 * Code-behind for a feedback control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class FeedbackVIew : UserControl
    {
        public FeedbackVIew()
        {
            InitializeComponent();
        }
    }
}
