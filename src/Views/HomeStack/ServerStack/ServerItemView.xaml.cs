/*
 * Code-behind for a server list item that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ServerStack
{
    public partial class ServerItemView : UserControl
    {
        public ServerItemView()
        {
            InitializeComponent();
        }
    }
}
