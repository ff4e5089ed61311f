/*
 * Code-behind for a master-password prompt that keeps a PasswordBox and a plain TextBox as twin
 * editors, with only one of them visible according to the view model's ShowPassword. Edits in the
 * PasswordBox are pushed to the view model's Password on every change, and the toggle copies the
 * value between the two editors before swapping which one is shown. Focus, mouse and text events
 * all go through UpdatePasswordFieldBorder, which works out the container's cursor, background and
 * border from focus and hover. Pressing Return in the field calls the view model's Continue.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class MasterPasswordPromptOverlayView : UserControl
    {
        public MasterPasswordPromptOverlayView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks up PasswordBox's non-public Select method by reflection and calls it with
        /// (password length, 0) to place the caret at the end with no selection; nothing happens if
        /// the lookup fails.
        /// </summary>
        private static void MovePasswordCaretToEnd(PasswordBox passwordBox)
        {
            var selectMethod = typeof(PasswordBox).GetMethod(
                "Select",
                BindingFlags.Instance | BindingFlags.NonPublic);
            selectMethod?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
        }

        private void FocusActivePasswordField()
        {
            if (DataContext is MasterPasswordPromptOverlayViewModel vm && vm.ShowPassword)
            {
                PwdReveal.Focus();
                PwdReveal.CaretIndex = PwdReveal.Text?.Length ?? 0;
            }
            else
            {
                PwdBox.Focus();
                MovePasswordCaretToEnd(PwdBox);
            }
        }

        private bool IsPasswordFieldFocused()
        {
            return PwdBox.IsKeyboardFocused || PwdReveal.IsKeyboardFocused;
        }

        /// <summary>
        /// Focused: I-beam cursor, Gray50 background and Gray700 border. Hovered and unfocused:
        /// hand cursor, Gray100 background and Gray300 border. Idle: hand cursor, Gray50 background
        /// and Gray300 border.
        /// </summary>
        private void UpdatePasswordFieldBorder()
        {
            var focused = IsPasswordFieldFocused();
            PasswordFieldContainer.Cursor = focused ? Cursors.IBeam : Cursors.Hand;
            PasswordFieldContainer.Background = PasswordFieldContainer.IsMouseOver && !focused
                ? (Brush)FindResource("Gray100Brush")
                : (Brush)FindResource("Gray50Brush");
            PasswordFieldContainer.BorderBrush = focused
                ? (Brush)FindResource("Gray700Brush")
                : (Brush)FindResource("Gray300Brush");
        }

        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MasterPasswordPromptOverlayViewModel vm) return;

            // The view model flips ShowPassword first, and the branch below follows its new value.
            vm.TogglePassword();
            if (vm.ShowPassword)
            {
                PwdReveal.Text = PwdBox.Password;
                PwdReveal.Visibility = Visibility.Visible;
                PwdBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Copying the revealed text back to both PwdBox and vm.Password keeps edits made
                // while the password was revealed.
                PwdBox.Password = PwdReveal.Text;
                vm.Password = PwdReveal.Text;
                PwdBox.Visibility = Visibility.Visible;
                PwdReveal.Visibility = Visibility.Collapsed;
            }

            // Focus moves to the editor that has just become visible, because the one that had
            // focus is now collapsed.
            FocusActivePasswordField();
            UpdatePasswordFieldBorder();
        }

        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MasterPasswordPromptOverlayViewModel vm) vm.Password = PwdBox.Password;
        }

        private void PasswordField_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return triggers Continue, and it is then marked handled; other keys are left
            // alone.
            if (e.Key != Key.Return) return;
            if (DataContext is not MasterPasswordPromptOverlayViewModel vm) return;
            vm.Continue();
            e.Handled = true;
        }

        private void PwdBox_GotFocus(object sender, RoutedEventArgs e) => UpdatePasswordFieldBorder();
        private void PwdBox_LostFocus(object sender, RoutedEventArgs e) => UpdatePasswordFieldBorder();
        private void PwdReveal_GotFocus(object sender, RoutedEventArgs e) => UpdatePasswordFieldBorder();
        private void PwdReveal_LostFocus(object sender, RoutedEventArgs e) => UpdatePasswordFieldBorder();
        private void PwdReveal_TextChanged(object sender, TextChangedEventArgs e) => UpdatePasswordFieldBorder();

        private void PasswordFieldContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            // While an editor has focus the hover styling is skipped, so the focused look stays in
            // place.
            if (IsPasswordFieldFocused())
            {
                return;
            }

            PasswordFieldContainer.Cursor = Cursors.Hand;
            PasswordFieldContainer.Background = (Brush)FindResource("Gray100Brush");
        }

        private void PasswordFieldContainer_MouseLeave(object sender, MouseEventArgs e) => UpdatePasswordFieldBorder();

        private void PasswordFieldContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FocusActivePasswordField();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Subscribed in code because PasswordBox.Password is not a dependency property and
            // cannot be data-bound.
            PwdBox.PasswordChanged += PwdBox_PasswordChanged;
        }
    }
}
