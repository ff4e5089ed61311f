using System;
using System.Windows;
using System.Windows.Media;

namespace Obdavex.Helpers;

public static class UiDispatcher
{
    /// <summary>
    /// Called off the UI thread, posts the action to the UI dispatcher and returns true, so the
    /// caller returns and runs again there. On the UI thread (or with no application) it returns
    /// false and the caller goes on.
    /// </summary>
    public static bool DeferIfRequired(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            return false;
        dispatcher.BeginInvoke(action);
        return true;
    }
}

public static class UIHelpers
{
    /// <summary>
    /// Depth-first search of the visual tree below parent for the first T, or the first T with
    /// that Name when a name is given.
    /// </summary>
    public static T FindVisualChild<T>(DependencyObject parent, string name = null) where T : DependencyObject
    {
        if (parent == null) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match && (name == null || (child as FrameworkElement)?.Name == name))
                return match;
            var found = FindVisualChild<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Walks up from child (itself included) to the first T. Content elements such as a Run are
    /// not in the visual tree, so their logical parent is taken.
    /// </summary>
    public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child != null && child is not T)
            child = child is Visual || child is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        return child as T;
    }
}
