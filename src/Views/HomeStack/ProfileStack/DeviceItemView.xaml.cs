/*
 * Code-behind for a list item control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class DeviceItemView : UserControl
    {
        public DeviceItemView()
        {
            InitializeComponent();
        }
    }
}
