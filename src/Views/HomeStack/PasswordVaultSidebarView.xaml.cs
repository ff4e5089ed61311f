/*
 * Sidebar code-behind for the password vault: it rounds the clip of the sidebar surface, places
 * and opens a folder menu next to the clicked folder button, re-applies a click on the already
 * selected category, and blocks wheel scrolling while the folder menu is open. The view-model
 * handlers read PasswordVaultViewModel from DataContext and do nothing when another type is there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack;

public partial class PasswordVaultSidebarView : UserControl
{
    public PasswordVaultSidebarView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The clip is rebuilt on every resize so content stays inside the rounded corners; the
    /// top-left radius is used as both radii for all corners, so a CornerRadius of 12 gives a 12 by
    /// 12 rounding everywhere.
    /// </summary>
    private void VaultSidebarSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var border = (Border)sender;
        border.Clip = new RectangleGeometry(
            new Rect(e.NewSize),
            border.CornerRadius.TopLeft,
            border.CornerRadius.TopLeft);
    }

    private void FolderMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        if (DataContext is not PasswordVaultViewModel viewModel)
            return;

        var folder = button.DataContext as FolderDisplay;
        var buttonOriginInSidebar = button.TransformToAncestor(this).Transform(new Point(0, 0));

        // The menu top sits 6 units above the button but never closer than 4 to the sidebar top.
        var panelTopAt = Math.Max(4, buttonOriginInSidebar.Y - 6);
        var panelMarginTop = panelTopAt;

        const double menuHeight = 132;
        // Example: a button at Y 300 in a 400-high sidebar gives 294; 294 + 132 exceeds 396, so
        // the margin becomes 400 - 132 - 4 = 264 and the whole menu ends 4 units above the bottom.
        if (panelTopAt + menuHeight > ActualHeight - 4)
            panelMarginTop = Math.Max(4, ActualHeight - menuHeight - 4);

        // The margin is set before OpenFolderMenu so the panel opens at its new place; Handled
        // stops the click from bubbling further up.
        viewModel.FolderMenuPanelMargin = new Thickness(4, panelMarginTop, 0, 0);
        viewModel.OpenFolderMenu(folder);
        e.Handled = true;
    }

    private void CategoryListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
            return;

        var clickedItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        var viewModel = DataContext as PasswordVaultViewModel;
        var clickedCategory = clickedItem?.DataContext as VaultItemTypeDisplay;

        if (listBox == null || viewModel == null || clickedCategory == null)
            return;

        // A ListBox raises no selection change when its selected item is clicked again, so only in
        // that case does this handler write the same category back to SelectedType.
        if (viewModel.SelectedType == clickedCategory)
        {
            viewModel.SelectedType = clickedCategory;
        }
    }

    private void SidebarScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // While the folder menu is open, the wheel event is marked handled so the sidebar does not
        // scroll away from the menu placed by button position.
        if (DataContext is PasswordVaultViewModel viewModel &&
            viewModel.IsFolderMenuOpen)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up the visual tree from the start element to the first element of type T, returning
    /// null when the start is null or no match exists.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
                return match;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
