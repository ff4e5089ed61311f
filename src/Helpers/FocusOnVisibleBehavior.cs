/*
 * Once FocusAndSelect is set to true on a FrameworkElement, this behaviour gives that element
 * keyboard focus each time it changes from hidden to visible, with the caret placed at the end of
 * any text. The focus work is queued on the dispatcher instead of running inside the visibility
 * event. Before queueing, it walks up the tree looking for a DataContext whose bool IsAddMode is
 * true. In that case it skips focusing unless the element's own DataContext has
 * ShouldReceiveVisibleFocus set to true. After the queued work runs, that flag is written back to
 * false, so each request is used up by one showing.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Obdavex.Helpers
{
    public static class FocusOnVisibleBehavior
    {
        /// <summary>
        /// Defaults to false. The change callback runs only on a real change of value, attaching
        /// the visibility handler on true and removing it on false.
        /// </summary>
        public static readonly DependencyProperty FocusAndSelectProperty =
            DependencyProperty.RegisterAttached("FocusAndSelect", typeof(bool), typeof(FocusOnVisibleBehavior),
                new PropertyMetadata(false, OnFocusAndSelectChanged));

        public static bool GetFocusAndSelect(DependencyObject obj)
        {
            return (bool)obj.GetValue(FocusAndSelectProperty);
        }

        public static void SetFocusAndSelect(DependencyObject obj, bool value)
        {
            obj.SetValue(FocusAndSelectProperty, value);
        }

        private static void OnFocusAndSelectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only FrameworkElement targets are handled, because the later steps read their
            // DataContext.
            if (d is not FrameworkElement element)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                element.IsVisibleChanged += OnIsVisibleChanged;
            }
            else
            {
                element.IsVisibleChanged -= OnIsVisibleChanged;
            }
        }

        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible matters; becoming hidden returns at once.
            if (sender is not FrameworkElement el || !(bool)e.NewValue)
            {
                return;
            }

            // 如果控件在添加模式中且未请求可见焦点，暂时跳过焦点，避免打断编辑
            if (IsInsideAddMode(el) && !ShouldBypassAddModeFocusGuard(el))
            {
                return;
            }

            // Queued at Input priority, so focusing happens after the visibility change has
            // finished being processed rather than inside the event handler.
            el.Dispatcher.BeginInvoke(() =>
            {
                el.Focus();
                if (el is TextBox tb)
                {
                    // Example: Text "abc" puts the caret at 3, after the last character; a null
                    // Text gives 0.
                    tb.CaretIndex = tb.Text?.Length ?? 0;
                }
                else if (el is PasswordBox pb)
                {
                    // PasswordBox exposes no CaretIndex, so the box is focused and then sent a
                    // synthetic End key-down to move its caret to the end.
                    pb.Focus();
                    var source = PresentationSource.FromVisual(pb);
                    // Building a KeyEventArgs needs a PresentationSource. When the box is not
                    // connected to one, the End key is skipped, but the focus request is still
                    // cleared before returning.
                    if (source == null)
                    {
                        ResetVisibleFocusRequest(el);
                        return;
                    }

                    var endKeyArgs = new KeyEventArgs(
                        Keyboard.PrimaryDevice,
                        source,
                        0,
                        Key.End)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };

                    pb.RaiseEvent(endKeyArgs);
                }
                else if (el is DatePicker datePicker && datePicker.IsEnabled)
                {
                    // Other element types rely only on the Focus call at the top of this lambda.
                    datePicker.Focus();
                }

                // Runs for every element type, including those that were not given a caret move.
                ResetVisibleFocusRequest(el);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The walk starts at the element itself. At each level it moves to the visual parent for
        /// Visual or Visual3D nodes and to the logical parent otherwise. An IsAddMode that is false
        /// does not stop the walk; the method returns true at the first true value found and false
        /// only at the root.
        /// </summary>
        private static bool IsInsideAddMode(FrameworkElement element)
        {
            DependencyObject? current = element;
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext != null)
                {
                    var prop = fe.DataContext.GetType().GetProperty("IsAddMode");
                    if (prop != null && prop.PropertyType == typeof(bool))
                    {
                        var val = prop.GetValue(fe.DataContext, null);
                        if (val is bool b && b)
                        {
                            return true;
                        }
                    }
                }

                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Only the element's own DataContext is checked here, not those of its ancestors.
        /// </summary>
        private static bool ShouldBypassAddModeFocusGuard(FrameworkElement element)
        {
            return TryGetBooleanDataContextProperty(element, "ShouldReceiveVisibleFocus");
        }

        /// <summary>
        /// Writes false only to a public, writable bool ShouldReceiveVisibleFocus. A null
        /// DataContext, or a property that is missing, read-only or of another type, is left as it
        /// is.
        /// </summary>
        private static void ResetVisibleFocusRequest(FrameworkElement element)
        {
            if (element?.DataContext == null)
            {
                return;
            }

            var prop = element.DataContext.GetType().GetProperty(
                "ShouldReceiveVisibleFocus",
                BindingFlags.Instance | BindingFlags.Public);

            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(bool))
            {
                return;
            }

            prop.SetValue(element.DataContext, false, null);
        }

        /// <summary>
        /// Returns true only when the DataContext has a public instance bool property with this
        /// name whose current value is true. A null DataContext, a blank name, a missing property
        /// or one of another type all give false.
        /// </summary>
        private static bool TryGetBooleanDataContextProperty(FrameworkElement element, string propertyName)
        {
            if (element?.DataContext == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            var prop = element.DataContext.GetType().GetProperty(
                propertyName,
                BindingFlags.Instance | BindingFlags.Public);

            if (prop == null || prop.PropertyType != typeof(bool))
            {
                return false;
            }

            var val = prop.GetValue(element.DataContext, null);
            return val is bool b && b;
        }
    }
}
