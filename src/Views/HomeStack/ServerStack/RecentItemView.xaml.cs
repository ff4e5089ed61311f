/*
 * Code-behind for a recent-server item that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ServerStack
{
    public partial class RecentItemView : UserControl
    {
        public RecentItemView()
        {
            InitializeComponent();
        }
    }
}
