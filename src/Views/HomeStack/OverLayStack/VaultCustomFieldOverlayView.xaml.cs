/*
 * Handles two interactions on the custom-field overlay. Pressing anywhere on the field-name card
 * focuses the name box and selects all of its text. Presses that start inside the text box are
 * left alone, which is found by walking up from the clicked element. The field-type dropdown is a
 * popup toggled by clicking its border and closed by choosing an option or making a selection.
 * Opening and closing are deferred through the dispatcher at Input priority. The chevron icon is
 * recomputed from the popup's IsOpen after each change and when the popup closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class VaultCustomFieldOverlayView : UserControl
    {
        public VaultCustomFieldOverlayView()
        {
            InitializeComponent();
        }

        private void FieldNameInputCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (FieldNameTextBox == null)
            {
                return;
            }

            // OriginalSource is the innermost element that was hit. If it is not a
            // DependencyObject, the cast gives null and the press is treated as outside the text
            // box.
            var source = e.OriginalSource as DependencyObject;

            // Presses inside the text box keep their normal caret placement and drag selection.
            if (source != null && IsInsideTextBox(source))
            {
                return;
            }

            FieldNameTextBox.Focus();
            FieldNameTextBox.SelectAll();
            // Marking the tunnelling event handled stops this press from being processed further
            // down, so the SelectAll result is not disturbed.
            e.Handled = true;
        }

        private static bool IsInsideTextBox(DependencyObject source)
        {
            var current = source;

            while (current != null)
            {
                if (current is TextBox)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent throws for elements that are not visuals, such as
                // text content elements, so those are walked through the logical tree instead.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            // Reaching the root without meeting a TextBox means the press was outside any text
            // box.
            return false;
        }

        private void FieldTypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a real selection closes the popup. A change that clears the selection to null
            // leaves it open.
            if (FieldTypePopup != null && FieldTypeListBox != null && FieldTypeListBox.SelectedItem != null)
            {
                FieldTypePopup.IsOpen = false;
            }
        }

        private void FieldTypeBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (FieldTypePopup == null)
            {
                return;
            }

            // The toggle target is captured now, so the deferred action applies the state seen at
            // click time even if IsOpen changes before it runs.
            var shouldOpen = !FieldTypePopup.IsOpen;

            // Deferred to Input priority so it runs after the current mouse event has finished
            // being processed.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (FieldTypePopup == null)
                {
                    return;
                }

                FieldTypePopup.IsOpen = shouldOpen;
                UpdateFieldTypeChevron();
            }), System.Windows.Threading.DispatcherPriority.Input);

            // Marking the release handled stops it from bubbling to ancestor elements.
            e.Handled = true;
        }

        private void FieldTypePopup_Closed(object sender, EventArgs e)
        {
            // Closed fires however the popup shuts, including paths outside these handlers, so the
            // chevron stays in step.
            UpdateFieldTypeChevron();
        }

        private void FieldTypeOption_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Deferring the close lets the option's own click and the list selection finish first.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (FieldTypePopup == null)
                {
                    return;
                }

                FieldTypePopup.IsOpen = false;
                UpdateFieldTypeChevron();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void UpdateFieldTypeChevron()
        {
            if (FieldTypeChevron == null || FieldTypePopup == null)
            {
                return;
            }

            // The chevron points up when the popup is open and down when it is closed.
            FieldTypeChevron.Kind = FieldTypePopup.IsOpen
                ? PackIconLucideKind.ChevronUp
                : PackIconLucideKind.ChevronDown;
        }
    }
}
