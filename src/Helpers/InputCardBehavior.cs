/*
 * Makes a Border behave like one clickable input card once the attached IsEnabled flag is set on
 * it. A left press anywhere on the card, except on a button or an editable text input, moves focus
 * to the first visible, enabled TextBox or PasswordBox inside it. The cursor shows a hand until
 * keyboard focus is inside the card, and an I-beam after that. The focus-change handler keeps that
 * cursor current while the pointer stays still. FindParent and FindFocusableInput do the tree
 * walks that both the cursor and the click handlers rely on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Obdavex.Helpers
{
    public static class InputCardBehavior
    {
        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(InputCardBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Detaches all three handlers before reattaching, so setting true twice never
        /// double-subscribes and setting false leaves nothing attached; elements that are not a
        /// Border are ignored.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border)
                return;

            border.PreviewMouseLeftButtonDown -= Border_PreviewMouseLeftButtonDown;
            border.RemoveHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(Border_QueryCursor));
            border.IsKeyboardFocusWithinChanged -= Border_IsKeyboardFocusWithinChanged;

            if (e.NewValue is true)
            {
                border.PreviewMouseLeftButtonDown += Border_PreviewMouseLeftButtonDown;
                // handledEventsToo lets this handler run even after an inner TextBox or
                // PasswordBox has already handled QueryCursor, so the card's choice of cursor
                // replaces theirs.
                border.AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(Border_QueryCursor), handledEventsToo: true);
                border.IsKeyboardFocusWithinChanged += Border_IsKeyboardFocusWithinChanged;
            }
        }

        private static void Border_QueryCursor(object sender, QueryCursorEventArgs e)
        {
            if (sender is not Border border)
                return;

            // Buttons inside the card keep their normal hand cursor; everything else
            // (the card and its TextBox / PasswordBox) shows the hand until focused.
            if (e.OriginalSource is DependencyObject source &&
                FindParent<ButtonBase>(source) is not null)
            {
                e.Cursor = Cursors.Hand;
                e.Handled = true;
                return;
            }

            // For example, hovering an unfocused TextBox in the card shows Hand; once a click has
            // focused it, the same spot shows IBeam.
            e.Cursor = border.IsKeyboardFocusWithin ? Cursors.IBeam : Cursors.Hand;
            e.Handled = true;
        }

        private static void Border_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // QueryCursor is normally raised only when the mouse moves, so this re-queries the
            // cursor as soon as focus enters or leaves while the pointer is over the card.
            if (sender is Border { IsMouseOver: true })
                Mouse.Synchronize();
        }

        private static void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border || e.OriginalSource is not DependencyObject source)
                return;

            // Let buttons handle their own click
            if (FindParent<ButtonBase>(source) is not null)
                return;

            // Normal editable TextBox / PasswordBox handles its own click
            if (FindParent<TextBoxBase>(source) is not null ||
                FindParent<PasswordBox>(source) is not null)
            {
                return;
            }

            Control? input = FindFocusableInput(border);
            if (input is null)
                return;

            input.Focus();

            // Puts the caret after the existing text, e.g. "abc" gives CaretIndex 3, and null text
            // gives 0; a PasswordBox gets focus only.
            if (input is System.Windows.Controls.TextBox textBox)
                textBox.CaretIndex = textBox.Text?.Length ?? 0;

            // Marks the press handled so it goes no further once focus has been moved.
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree. A TextBox or PasswordBox that fails
        /// IsUsable is skipped, but its own children are still searched. Returns null when no
        /// usable input exists.
        /// </summary>
        private static Control? FindFocusableInput(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is System.Windows.Controls.TextBox or PasswordBox &&
                    child is Control control &&
                    IsUsable(control))
                {
                    return control;
                }

                Control? nested = FindFocusableInput(child);
                if (nested is not null)
                    return nested;
            }

            return null;
        }

        private static bool IsUsable(UIElement element)
        {
            return element is not null &&
                   element.IsVisible &&
                   element.IsEnabled;
        }

        /// <summary>
        /// Walks up through visual parents for Visual nodes and logical parents otherwise, so a
        /// click on a non-visual content element still reaches its enclosing control.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? current = child;

            while (current is not null)
            {
                if (current is T typed)
                    return typed;

                current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
