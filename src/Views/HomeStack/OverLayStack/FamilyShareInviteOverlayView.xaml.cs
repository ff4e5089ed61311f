/*
 * Keeps an invite field's placeholder, cursors and border colours matched to two facts: whether
 * the text box holds non-blank text and whether it has keyboard focus. Load, focus and text events
 * all call the same two update methods, which recompute the visuals from the current state rather
 * than toggling them. The placeholder update runs first and copies the border's cursor as it is at
 * that moment, before the border update replaces it. Hovering the border shows a hover style only
 * while the box is unfocused. Clicking the border moves focus into the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class FamilyShareInviteOverlayView : UserControl
    {
        public FamilyShareInviteOverlayView()
        {
            InitializeComponent();
            // Styling is applied on Loaded rather than in the constructor, so the first pass sees
            // the control's real text and focus state once it is in the tree.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateInviteEmailPlaceholder();
            UpdateInviteEmailBorder();
        }

        private void InviteUsernameOrEmailTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateInviteEmailPlaceholder();
            UpdateInviteEmailBorder();
        }

        private void InviteUsernameOrEmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateInviteEmailPlaceholder();
            UpdateInviteEmailBorder();
        }

        private void InviteUsernameOrEmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateInviteEmailPlaceholder();
            UpdateInviteEmailBorder();
        }

        private void UpdateInviteEmailPlaceholder()
        {
            // Handlers can fire during InitializeComponent, for example TextChanged from text set
            // in XAML, before every named element is assigned, so missing elements end the update
            // quietly.
            if (InviteUsernameOrEmailTextBox == null ||
                InviteEmailFieldBorder == null ||
                InvitePlaceholderText == null)
            {
                return;
            }

            // Whitespace-only text counts as empty, so "   " in an unfocused box still shows the
            // placeholder.
            var hasText = !string.IsNullOrWhiteSpace(InviteUsernameOrEmailTextBox.Text);
            var isFocused = InviteUsernameOrEmailTextBox.IsKeyboardFocused;

            // The placeholder is visible only when the box is both empty and unfocused; either
            // condition alone hides it.
            InvitePlaceholderText.Visibility =
                hasText || isFocused
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            // When unfocused, the text box takes whatever cursor the border currently has rather
            // than a fixed cursor.
            InviteUsernameOrEmailTextBox.Cursor =
                isFocused
                    ? Cursors.IBeam
                    : InviteEmailFieldBorder.Cursor;
        }

        private void UpdateInviteEmailBorder()
        {
            if (InviteUsernameOrEmailTextBox == null || InviteEmailFieldBorder == null)
            {
                return;
            }

            var isFocused = InviteUsernameOrEmailTextBox.IsKeyboardFocused;
            InviteEmailFieldBorder.Cursor = isFocused ? Cursors.IBeam : Cursors.Hand;
            // Each call builds new brushes from one of two fixed colour pairs, chosen only by
            // focus, so this method also resets any hover colours.
            InviteEmailFieldBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isFocused ? "#565656" : "#4D4D4D"));
            InviteEmailFieldBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isFocused ? "#C9C9C9" : "#727272"));
        }

        private void InviteEmailFieldBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the box is focused the hover style is skipped, so the focused colours stay in
            // place.
            if (InviteUsernameOrEmailTextBox == null || InviteUsernameOrEmailTextBox.IsKeyboardFocused)
            {
                return;
            }

            InviteEmailFieldBorder.Cursor = Cursors.Hand;
            InviteEmailFieldBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#565656"));
            InviteEmailFieldBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E8E8E"));
        }

        private void InviteEmailFieldBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the border recomputes the style from focus alone, which undoes the hover
            // colours.
            UpdateInviteEmailBorder();
        }

        private void InviteEmailFieldBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (InviteUsernameOrEmailTextBox == null)
            {
                return;
            }

            InviteUsernameOrEmailTextBox.Focus();
            // The caret goes after the existing text. Null text gives index 0.
            InviteUsernameOrEmailTextBox.CaretIndex = InviteUsernameOrEmailTextBox.Text?.Length ?? 0;
        }
    }
}
