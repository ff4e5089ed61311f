/*
 * Gives keyboard focus to whichever of two folder-name boxes becomes visible, with the caret after
 * its text. On Return, the name is committed in the view model first. In rename mode an enabled
 * Save button triggers an immediate save. Otherwise focus moves to Save once name editing has
 * ended.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class VaultFolderCreateOverlayView : UserControl
    {
        public VaultFolderCreateOverlayView()
        {
            InitializeComponent();
            // Both boxes share one handler, and the sender identifies which one appeared.
            FolderNameTextBox.IsVisibleChanged += OnFolderNameTextBoxIsVisibleChanged;
            RenameFolderNameTextBox.IsVisibleChanged += OnFolderNameTextBoxIsVisibleChanged;
        }

        private void OnFolderNameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool isVisible && isVisible)
            {
                // Focus is deferred to Input priority so it runs after the visibility change has
                // been processed.
                Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    if (sender is not TextBox textBox)
                    {
                        return;
                    }

                    Keyboard.Focus(textBox);
                    textBox.Focus();
                    textBox.CaretIndex = textBox.Text?.Length ?? 0;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void FolderNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            if (DataContext is not ViewModels.HomeStack.OverLayStack.VaultFolderCreateOverlayViewModel viewModel)
            {
                return;
            }

            // The commit comes first so the view-model flags checked below reflect the committed
            // name.
            viewModel.CommitFolderName();

            if (viewModel.IsRenameMode && SaveFolderButton != null && SaveFolderButton.IsEnabled)
            {
                viewModel.SaveFolders();
                e.Handled = true;
                return;
            }

            // Focus moves to Save only when editing has ended and the button is enabled.
            if (!viewModel.IsEditingFolderName && SaveFolderButton != null && SaveFolderButton.IsEnabled)
            {
                Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    Keyboard.Focus(SaveFolderButton);
                    SaveFolderButton.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }

            // Return is marked handled even when neither branch acts.
            e.Handled = true;
        }
    }
}
