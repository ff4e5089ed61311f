/*
 * Code-behind for an export overlay whose password can be shown either masked in PwdBox or as
 * plain text in PwdReveal. Masked edits are copied into the view model's Password, and Enter in
 * the field calls Continue on the view model. The _isPasswordVisible flag decides which of the two
 * controls is shown and which one receives focus. Focus changes, mouse movement and clicks on
 * PasswordFieldContainer all recompute its cursor, background and border through
 * UpdatePasswordFieldBorder. As a result, the container looks focused whenever either field holds
 * keyboard focus.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class ExportItemsOverlayView : UserControl
    {
        /// <summary>
        /// False while the masked PwdBox is the active field; only TogglePasswordVisibility_Click
        /// flips it, and FocusPasswordField reads it to choose which control to focus.
        /// </summary>
        private bool _isPasswordVisible;

        public ExportItemsOverlayView()
        {
            InitializeComponent();
        }

        private static void MovePasswordCaretToEnd(PasswordBox passwordBox)
        {
            // PasswordBox has no public caret property, so its non-public Select(start, length) is
            // found by reflection. It is called with start equal to the password length and length
            // 0, which puts the caret after the last character; for "secret", that is Select(6,
            // 0). If the method is not found, the ?. skips the call and the caret stays where
            // focus left it.
            MethodInfo selectMethod = typeof(PasswordBox).GetMethod(
                "Select",
                BindingFlags.Instance | BindingFlags.NonPublic);

            selectMethod?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
        }

        private void FocusPasswordField()
        {
            if (_isPasswordVisible)
            {
                PwdReveal.Focus();
                PwdReveal.CaretIndex = PwdReveal.Text.Length;
                return;
            }

            PwdBox.Focus();
            MovePasswordCaretToEnd(PwdBox);
        }

        private bool IsPasswordFieldFocused()
        {
            // Either control counts, because only one of the two is visible at a time.
            return PwdBox.IsKeyboardFocused || PwdReveal.IsKeyboardFocused;
        }

        private void UpdatePasswordFieldBorder()
        {
            bool isFocused = IsPasswordFieldFocused();

            PasswordFieldContainer.Cursor = isFocused
                ? Cursors.IBeam
                : Cursors.Hand;

            // The grey hover tint applies only while the field is unfocused; a focused field stays
            // white and gets the Primary500Brush border instead.
            PasswordFieldContainer.Background = PasswordFieldContainer.IsMouseOver && !isFocused
                ? new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F7F7F9"))
                : System.Windows.Media.Brushes.White;

            PasswordFieldContainer.BorderBrush = isFocused
                ? (System.Windows.Media.Brush)FindResource("Primary500Brush")
                : System.Windows.Media.Brushes.Transparent;
        }

        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is a plain CLR property and cannot be data-bound, so each
            // change is pushed to the view model by hand.
            if (DataContext is ExportItemsOverlayViewModel vm)
            {
                vm.Password = PwdBox.Password;
            }
        }

        /// <summary>
        /// Copies the text into the field that becomes visible before swapping, so the value
        /// survives each toggle. Edits typed in PwdReveal reach the view model through its
        /// binding to Password.
        /// </summary>
        private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordVisible = !_isPasswordVisible;

            if (_isPasswordVisible)
            {
                PwdReveal.Text = PwdBox.Password;
                PwdReveal.Visibility = Visibility.Visible;
                PwdBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Assigning Password raises PasswordChanged, so text edited in the revealed field
                // also reaches the view model through PwdBox_PasswordChanged.
                PwdBox.Password = PwdReveal.Text;
                PwdBox.Visibility = Visibility.Visible;
                PwdReveal.Visibility = Visibility.Collapsed;
            }

            ShowPasswordIcon.Visibility = _isPasswordVisible
                ? Visibility.Collapsed
                : Visibility.Visible;
            HidePasswordIcon.Visibility = _isPasswordVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
            PasswordVisibilityButton.ToolTip = _isPasswordVisible
                ? "Hide password"
                : "Show password";

            // Focus is moved before the border update so that IsKeyboardFocused already reflects
            // the newly visible control.
            FocusPasswordField();
            UpdatePasswordFieldBorder();
        }

        private void PasswordField_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is acted on; every other key passes through to the field unchanged.
            if (e.Key != Key.Return)
                return;

            if (DataContext is ExportItemsOverlayViewModel vm)
            {
                vm.Continue();
            }

            // Enter is marked handled even when there is no view model, so it does not bubble
            // further.
            e.Handled = true;
        }

        private void PwdBox_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdatePasswordFieldBorder();
        }

        private void PwdBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdatePasswordFieldBorder();
        }

        private void PwdReveal_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdatePasswordFieldBorder();
        }

        private void PwdReveal_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdatePasswordFieldBorder();
        }

        private void PasswordFieldContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            // While either field is focused, hovering leaves the focused look untouched; otherwise
            // it applies the same hand cursor and tint as UpdatePasswordFieldBorder's unfocused
            // hover case.
            if (IsPasswordFieldFocused())
                return;

            PasswordFieldContainer.Cursor = Cursors.Hand;
            PasswordFieldContainer.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F7F7F9"));
        }

        private void PasswordFieldContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdatePasswordFieldBorder();
        }

        private void PasswordFieldContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the visibility button are left to its own handler, which toggles the field
            // and focuses it itself.
            if (PasswordVisibilityButton.IsMouseOver)
                return;

            FocusPasswordField();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            PwdBox.PasswordChanged += PwdBox_PasswordChanged;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
