using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Helpers
{
    /// <summary>
    /// Makes a DatePicker's drop-down toggle open and closed on a single left-click,
    /// and lets a re-click on the already selected day clear the selection.
    /// </summary>
    public static class DatePickerToggleBehavior
    {
        /// <summary>
        /// Set on the DatePicker itself. A left-click anywhere on its field, outside the arrow
        /// button and the calendar, opens or closes the drop-down.
        /// </summary>
        public static readonly DependencyProperty OpenOnFieldClickProperty =
            DependencyProperty.RegisterAttached(
                "OpenOnFieldClick",
                typeof(bool),
                typeof(DatePickerToggleBehavior),
                new PropertyMetadata(false, OnOpenOnFieldClickChanged));

        public static bool GetOpenOnFieldClick(DependencyObject obj) => (bool)obj.GetValue(OpenOnFieldClickProperty);
        public static void SetOpenOnFieldClick(DependencyObject obj, bool value) => obj.SetValue(OpenOnFieldClickProperty, value);

        // Tunnelling on the DatePicker itself: toggles the popup in one left-click
        // on the field area.
        private static void OnOpenOnFieldClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DatePicker dp) return;
            if ((bool)e.NewValue) dp.PreviewMouseLeftButtonUp += OnDatePickerPreviewMouseUp;
            else                  dp.PreviewMouseLeftButtonUp -= OnDatePickerPreviewMouseUp;
        }

        private static void OnDatePickerPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DatePicker dp) return;

            // Click on the calendar panel itself (header arrows / day buttons) - leave it alone.
            if (IsCalendarClick(dp, e.OriginalSource as DependencyObject)) return;

            // Click on the arrow Button area already toggles on its own; no need to add ours.
            if (dp.Template?.FindName("PART_Button", dp) is UIElement arrowButton &&
                e.OriginalSource is DependencyObject src && IsDescendantOf(src, arrowButton))
                return;

            // The flip is queued at Input priority, so it runs after the current mouse-up has
            // finished routing and the picker's own handling of the press is done.
            dp.Dispatcher.BeginInvoke(
                new Action(() => { dp.IsDropDownOpen = !dp.IsDropDownOpen; }),
                System.Windows.Threading.DispatcherPriority.Input);
            // Handled keeps the bubbling MouseLeftButtonUp from reaching the picker's parts once
            // the toggle is queued.
            e.Handled = true;
        }

        /// <summary>
        /// Set on a card host that contains a DatePicker, so that the whole card acts as the toggle
        /// area.
        /// </summary>
        public static readonly DependencyProperty OpenOnClickProperty =
            DependencyProperty.RegisterAttached(
                "OpenOnClick",
                typeof(bool),
                typeof(DatePickerToggleBehavior),
                new PropertyMetadata(false, OnOpenOnClickChanged));

        public static bool GetOpenOnClick(DependencyObject obj) => (bool)obj.GetValue(OpenOnClickProperty);
        public static void SetOpenOnClick(DependencyObject obj, bool value) => obj.SetValue(OpenOnClickProperty, value);

        // Tunnelling on the card host: toggles the popup of the first DatePicker inside it
        // from any area of the card in one left-click.
        private static void OnOpenOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            if ((bool)e.NewValue) element.PreviewMouseLeftButtonUp += OnBorderPreviewMouseUp;
            else                  element.PreviewMouseLeftButtonUp -= OnBorderPreviewMouseUp;
        }

        private static void OnBorderPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DependencyObject root) return;
            // Finds the first DatePicker depth-first in the host's visual tree. A host with none,
            // or whose template is not yet applied, ignores the click.
            DatePicker? dp = FindDescendant<DatePicker>(root);
            if (dp is null) return;

            // Click landed on the calendar panel itself (header arrows / day buttons), not on
            // the card chrome - let those behave normally instead of toggling the popup shut.
            if (IsCalendarClick(dp, e.OriginalSource as DependencyObject)) return;

            // The arrow button toggles itself natively on the same MouseUp; touching it here
            // too would just open-then-shut it back down.
            if (dp.Template?.FindName("PART_Button", dp) is UIElement arrowButton &&
                e.OriginalSource is DependencyObject src && IsDescendantOf(src, arrowButton))
                return;

            dp.Dispatcher.BeginInvoke(
                new Action(() => { dp.IsDropDownOpen = !dp.IsDropDownOpen; }),
                System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true;
        }

        /// <summary>
        /// Set on a host containing a ToggleButton; the click flips that button's IsChecked instead
        /// of a drop-down.
        /// </summary>
        public static readonly DependencyProperty OpenPopupOnClickProperty =
            DependencyProperty.RegisterAttached(
                "OpenPopupOnClick",
                typeof(bool),
                typeof(DatePickerToggleBehavior),
                new PropertyMetadata(false, OnOpenPopupOnClickChanged));

        public static bool GetOpenPopupOnClick(DependencyObject obj) => (bool)obj.GetValue(OpenPopupOnClickProperty);
        public static void SetOpenPopupOnClick(DependencyObject obj, bool value) => obj.SetValue(OpenPopupOnClickProperty, value);

        // Same single-click toggle, but for the first ToggleButton inside the host
        // instead of a DatePicker.
        private static void OnOpenPopupOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            if ((bool)e.NewValue) element.PreviewMouseLeftButtonUp += OnPopupHostPreviewMouseUp;
            else                  element.PreviewMouseLeftButtonUp -= OnPopupHostPreviewMouseUp;
        }

        private static void OnPopupHostPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DependencyObject root) return;
            ToggleButton? toggle = FindDescendant<ToggleButton>(root);
            if (toggle is null) return;

            // Click landed on the toggle itself, which toggles on its own.
            if (e.OriginalSource is DependencyObject src && IsDescendantOf(src, toggle)) return;

            // A null IsChecked counts as unchecked, so the click sets it to true.
            toggle.Dispatcher.BeginInvoke(
                new Action(() => { toggle.IsChecked = !(toggle.IsChecked ?? false); }),
                System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true;
        }

        /// <summary>
        /// Set on a DatePicker. Inline editing is ended only when its DataContext is a
        /// PasswordVaultDynamicFieldRow that is currently editing.
        /// </summary>
        public static readonly DependencyProperty EnableToggleProperty =
            DependencyProperty.RegisterAttached(
                "EnableToggle",
                typeof(bool),
                typeof(DatePickerToggleBehavior),
                new PropertyMetadata(false, OnEnableToggleChanged));

        public static bool GetEnableToggle(DependencyObject obj) => (bool)obj.GetValue(EnableToggleProperty);
        public static void SetEnableToggle(DependencyObject obj, bool value) => obj.SetValue(EnableToggleProperty, value);

        // Click again on the day already selected to clear it; inline editing ends once
        // the calendar is closed or focus leaves the picker.
        private static void OnEnableToggleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DatePicker dp) return;
            if ((bool)e.NewValue)
            {
                dp.CalendarOpened += OnCalendarOpened;
                dp.CalendarClosed += OnCalendarClosed;
                dp.LostFocus      += OnDatePickerLostFocus;
            }
            else
            {
                dp.CalendarOpened -= OnCalendarOpened;
                dp.CalendarClosed -= OnCalendarClosed;
                dp.LostFocus      -= OnDatePickerLostFocus;
            }
        }

        private static bool IsCalendarClick(DatePicker dp, DependencyObject? source)
        {
            Popup? popup = dp.Template?.FindName("PART_Popup", dp) as Popup;
            // The popup's content lives in its own visual tree, so walking visual parents up from
            // the source reaches popup.Child only for clicks inside the calendar.
            return source is not null && popup?.Child is not null && IsDescendantOf(source, popup.Child);
        }

        private static void OnDatePickerLostFocus(object sender, RoutedEventArgs e)
        {
            DatePicker dp = (DatePicker)sender;
            // Deferred so focus has settled first. If focus only moved into the picker's own parts
            // or the calendar, IsKeyboardFocusWithin or IsDropDownOpen is still true and editing
            // continues.
            dp.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!dp.IsDropDownOpen && !dp.IsKeyboardFocusWithin)
                    EndInlineEdit(dp);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private static void OnCalendarClosed(object sender, RoutedEventArgs e)
        {
            DatePicker dp = (DatePicker)sender;
            // Re-checked after the close has settled, because a toggle queued in the same input
            // pass can reopen the drop-down. Only a close that sticks ends editing.
            dp.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!dp.IsDropDownOpen)
                    EndInlineEdit(dp);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private static void EndInlineEdit(DatePicker dp)
        {
            if (dp.DataContext is PasswordVaultDynamicFieldRow row && row.IsInlineEditing)
                row.EndInlineEdit();
        }

        private static void OnCalendarOpened(object sender, RoutedEventArgs e)
        {
            DatePicker dp = (DatePicker)sender;
            Popup? popup = dp.Template?.FindName("PART_Popup", dp) as Popup;
            Calendar? calendar = popup?.Child as Calendar;
            if (calendar is null) return;

            // PreviewMouseDown tunnels to the clicked day button before the calendar's
            // own handlers change the selection.
            calendar.PreviewMouseDown -= OnCalendarPreviewMouseDown;
            // Removing first keeps one handler per calendar, however often the drop-down opens.
            calendar.PreviewMouseDown += OnCalendarPreviewMouseDown;
            // Tag carries the owning DatePicker into the shared static handler; anything else
            // stored in the calendar's Tag is overwritten.
            calendar.Tag = dp;
        }

        private static void OnCalendarPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Calendar calendar = (Calendar)sender;
            // With no date selected there is nothing to clear, so every click follows the normal
            // path.
            if (calendar.Tag is not DatePicker dp || dp.SelectedDate is null) return;

            var button = FindAncestor<CalendarDayButton>(e.OriginalSource as DependencyObject);

            // Not a day button (e.g. the month/year header): normal WPF behaviour.
            if (button?.DataContext is not DateTime clickedDate) return;

            // Clicking a DIFFERENT date: ordinary auto-select path, untouched - no suppression.
            if (clickedDate.Date != dp.SelectedDate.Value.Date) return;

            // Same day already selected: clear it and close the drop-down without letting
            // the press through.
            e.Handled = true;
            // The date is cleared before closing, so anything reacting to the close already sees
            // an empty picker.
            dp.SelectedDate = null;
            dp.IsDropDownOpen = false;
        }

        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T typed) return typed;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private static T? FindDescendant<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent is null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;
                var found = FindDescendant<T>(child);
                if (found is not null) return found;
            }
            return null;
        }

        private static bool IsDescendantOf(DependencyObject obj, DependencyObject ancestor)
        {
            // Walks visual parents only and counts obj itself, so a click directly on the ancestor
            // also matches.
            for (DependencyObject? d = obj; d is not null; d = VisualTreeHelper.GetParent(d))
                if (ReferenceEquals(d, ancestor)) return true;
            return false;
        }
    }
}
