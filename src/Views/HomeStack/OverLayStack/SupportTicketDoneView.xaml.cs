/*
 * Loads the XAML-defined layout of the support-ticket confirmation view; no further logic.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class SupportTicketDoneView : UserControl
    {
        public SupportTicketDoneView()
        {
            InitializeComponent();
        }
    }
}
