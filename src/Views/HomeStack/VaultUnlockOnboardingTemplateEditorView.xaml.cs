/*
 * Finds a ScrollViewer named "AddDrawerScrollViewer" somewhere inside this control's visual tree,
 * switches off its own scrolling, lets its grid row size to its content, and passes mouse wheel
 * input to the nearest enclosing ScrollViewer instead. Loaded queues the setup at Loaded
 * dispatcher priority. Unloaded removes the wheel handler and clears the stored reference, so at
 * most one inner viewer is subscribed at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockOnboardingTemplateEditorView : UserControl
{
    /// <summary>
    /// Inner viewer whose PreviewMouseWheel is currently subscribed; null before setup, after
    /// unload, or when no viewer was found.
    /// </summary>
    private ScrollViewer? _embeddedEditorScrollViewer;

    public VaultUnlockOnboardingTemplateEditorView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Queued instead of run directly, so the search happens after pending layout work; if the
        // named viewer is still not in the tree, setup quietly does nothing.
        Dispatcher.BeginInvoke(ConfigureEmbeddedEditorScrolling, DispatcherPriority.Loaded);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_embeddedEditorScrollViewer != null)
        {
            _embeddedEditorScrollViewer.PreviewMouseWheel -= EmbeddedEditorScrollViewerOnPreviewMouseWheel;
            _embeddedEditorScrollViewer = null;
        }
    }

    private void ConfigureEmbeddedEditorScrolling()
    {
        var scrollViewer = FindDescendantByName<ScrollViewer>(this, "AddDrawerScrollViewer");
        if (scrollViewer == null)
        {
            return;
        }

        // A repeated Loaded that finds the same viewer skips this block, so the wheel handler is
        // never attached twice.
        if (!ReferenceEquals(_embeddedEditorScrollViewer, scrollViewer))
        {
            if (_embeddedEditorScrollViewer != null)
            {
                _embeddedEditorScrollViewer.PreviewMouseWheel -= EmbeddedEditorScrollViewerOnPreviewMouseWheel;
            }

            _embeddedEditorScrollViewer = scrollViewer;
            _embeddedEditorScrollViewer.PreviewMouseWheel += EmbeddedEditorScrollViewerOnPreviewMouseWheel;
        }

        // With scrolling disabled the viewer reports its full content height, so the outer page
        // does the scrolling.
        scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scrollViewer.PanningMode = PanningMode.None;
        scrollViewer.CanContentScroll = false;
        scrollViewer.VerticalAlignment = VerticalAlignment.Top;

        var parentGrid = scrollViewer.Parent as Grid;
        if (parentGrid != null)
        {
            var rowIndex = Grid.GetRow(scrollViewer);
            if (rowIndex >= 0 && rowIndex < parentGrid.RowDefinitions.Count)
            {
                // An Auto row grows with the content; a fixed or star row would clip it now that
                // the inner viewer cannot scroll.
                parentGrid.RowDefinitions[rowIndex].Height = GridLength.Auto;
            }
        }

        scrollViewer.InvalidateMeasure();
        parentGrid?.InvalidateMeasure();
        InvalidateMeasure();
    }

    private void EmbeddedEditorScrollViewerOnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The search begins at the inner viewer's parent, so a hit is always a different,
        // enclosing viewer.
        var outerScrollViewer = FindAncestor<ScrollViewer>(_embeddedEditorScrollViewer!);
        if (outerScrollViewer == null || ReferenceEquals(outerScrollViewer, _embeddedEditorScrollViewer))
        {
            return;
        }

        // Delta is positive when the wheel rolls up, so offset 300 with Delta 120 becomes 180;
        // marking it handled keeps the inner viewer from acting on it.
        outerScrollViewer.ScrollToVerticalOffset(outerScrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search in child order that returns the first match at any depth; the root itself
    /// is never tested.
    /// </summary>
    private static T? FindDescendantByName<T>(DependencyObject? root, string name) where T : FrameworkElement
    {
        if (root == null)
        {
            return null;
        }

        var childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed && typed.Name == name)
            {
                return typed;
            }

            var nested = FindDescendantByName<T>(child, name);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Starts from the parent, so the given element itself is never returned; null input gives
    /// null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
    {
        var parent = child == null ? null : VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T typed)
            {
                return typed;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }
}
