/*
 * Code-behind that only loads this overlay's XAML-defined layout, with no extra logic.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class FileAttachmentOverlayView : UserControl
    {
        public FileAttachmentOverlayView()
        {
            InitializeComponent();
        }
    }
}
