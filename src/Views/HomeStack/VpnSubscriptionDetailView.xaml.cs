/*
 * Code-behind for a WPF user control whose constructor only loads its markup-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class VpnSubscriptionDetailView : UserControl
    {
        public VpnSubscriptionDetailView()
        {
            InitializeComponent();
        }
    }
}
