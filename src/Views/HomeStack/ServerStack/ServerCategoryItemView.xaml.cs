/*
 * Code-behind for a server category item that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ServerStack
{
    public partial class ServerCategoryItemView : UserControl
    {
        public ServerCategoryItemView()
        {
            InitializeComponent();
        }
    }
}
