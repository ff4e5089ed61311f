/*
 * Scrolls a ScrollViewer back to the top each time it changes from hidden to visible, once
 * ResetOnShow is set true on it. Setting the property back to false removes the handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Helpers
{
    public static class ScrollResetBehavior
    {
        public static readonly DependencyProperty ResetOnShowProperty =
            DependencyProperty.RegisterAttached(
                "ResetOnShow",
                typeof(bool),
                typeof(ScrollResetBehavior),
                new PropertyMetadata(false, OnResetOnShowChanged));

        public static bool GetResetOnShow(DependencyObject obj)
        {
            return (bool)obj.GetValue(ResetOnShowProperty);
        }

        public static void SetResetOnShow(DependencyObject obj, bool value)
        {
            obj.SetValue(ResetOnShowProperty, value);
        }

        private static void OnResetOnShowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ScrollViewer targets are wired up; on other elements the property has no
            // effect.
            if (d is not ScrollViewer scrollViewer)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                scrollViewer.IsVisibleChanged += OnScrollViewerIsVisibleChanged;
            }
            else
            {
                scrollViewer.IsVisibleChanged -= OnScrollViewerIsVisibleChanged;
            }
        }

        private static void OnScrollViewerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becoming hidden does nothing. The earlier offset stays in place until the next
            // showing resets it.
            if (sender is ScrollViewer scrollViewer && (bool)e.NewValue)
            {
                scrollViewer.ScrollToTop();
            }
        }
    }
}
