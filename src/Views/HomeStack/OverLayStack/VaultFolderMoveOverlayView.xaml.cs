/*
 * Clicking anywhere on the search border focuses the search box and places the caret after any
 * existing text.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class VaultFolderMoveOverlayView : UserControl
    {
        public VaultFolderMoveOverlayView()
        {
            InitializeComponent();
        }

        private void SearchBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SearchTextBox.Focus();
            Keyboard.Focus(SearchTextBox);
            // Null text gives caret index 0.
            SearchTextBox.CaretIndex = SearchTextBox.Text?.Length ?? 0;
            e.Handled = true;
        }
    }
}
