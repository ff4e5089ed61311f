/*
 * Loads the XAML-defined layout of the import-success overlay and holds no logic of its own.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class ImportItemsSuccessOverlayView : UserControl
    {
        public ImportItemsSuccessOverlayView()
        {
            InitializeComponent();
        }
    }
}
