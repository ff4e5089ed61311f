/*
 * Mirrors a PasswordVaultViewModel's state onto this WPF list view and handles the mouse
 * interactions that need code rather than bindings. When the DataContext changes, the view moves
 * its PropertyChanged subscription to the new view model and replays its current menu and surface
 * state. Each change notification is then routed by property name, either to one of four menu
 * routines that fade a panel's opacity in or out over 380 ms, or to an instant switch between the
 * generator surface and the entries surface. The mouse handlers place the item and sort menus,
 * close the add menu on outside clicks, toggle row checkboxes by hand, scroll the quick-access
 * strip horizontally and scroll the entry list one line at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MahApps.Metro.IconPacks;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class PasswordVaultListView : UserControl
    {
        /// <summary>
        /// True only while the add menu is fading out. While it is set, further close requests are
        /// ignored so the fade is not restarted. An open request clears it.
        /// </summary>
        private bool _isAddMenuAnimating;
        // Separate flags so the item menu and sort menu can animate independently.
        private bool _isItemMenuAnimating;
        private bool _isFolderMenuAnimating;
        private bool _isSortMenuAnimating;
        /// <summary>
        /// Records the surface last chosen by SyncContentSurfaceVisualStateImmediate, and is reset
        /// to null when no view model is attached.
        /// </summary>
        private FrameworkElement _activeContentSurface;
        /// <summary>
        /// The view model this view is attached to. It is kept so the handler can be detached from
        /// exactly that instance on the next DataContext change, and the handlers read it instead
        /// of DataContext.
        /// </summary>
        private PasswordVaultViewModel _subscribedVm;

        public PasswordVaultListView()
        {
            InitializeComponent();
            // Surfaces are synced on Loaded as well as on DataContext changes, so a loaded view
            // with no view model still shows the entries surface, because GetActiveContentSurface
            // falls back to it.
            this.DataContextChanged += PasswordVaultListView_DataContextChanged;
            this.Loaded             += PasswordVaultListView_Loaded;
            // Keep the floating sort menu glued to the Sort/Filter header button as the view resizes.
            this.SizeChanged += (sender, args) => PositionSortMenu();
        }

        private void PasswordVaultListView_Loaded(object sender, RoutedEventArgs e)
        {
            SyncContentSurfaceVisualStateImmediate();
        }

        /// <summary>
        /// The old view model is detached before the new one is attached, so a view model replaced
        /// several times never receives duplicate handlers.
        /// </summary>
        private void PasswordVaultListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_subscribedVm != null)
                _subscribedVm.PropertyChanged -= PasswordVaultListView_PropertyChanged;

            // A DataContext of any other type is treated the same as null.
            _subscribedVm = e.NewValue as PasswordVaultViewModel;

            if (_subscribedVm != null)
            {
                _subscribedVm.PropertyChanged += PasswordVaultListView_PropertyChanged;
                // Replays the current state. Open menus fade in, and closed menus that are not
                // visible are collapsed at opacity 0 with no animation.
                UpdateAddMenuAnimation(_subscribedVm.IsAddMenuOpen);
                UpdateItemMenuAnimation(_subscribedVm.IsItemMenuOpen);
                UpdateFolderMenuAnimation(_subscribedVm.IsFolderMenuOpen);
                UpdateSortMenuAnimation(_subscribedVm.IsSortMenuOpen);
                SyncContentSurfaceVisualStateImmediate();
            }
            else
            {
                UpdateAddMenuAnimation(false);
                UpdateItemMenuAnimation(false);
                UpdateFolderMenuAnimation(false);
                UpdateSortMenuAnimation(false);
                // With no view model, both surfaces are hidden outright, unlike ShowOnly, which
                // would always leave one of them visible.
                _activeContentSurface = null;

                if (PasswordGeneratorSurface != null)
                {
                    PasswordGeneratorSurface.Visibility = Visibility.Collapsed;
                    PasswordGeneratorSurface.Opacity = 0d;
                }

                if (VaultEntriesSurface != null)
                {
                    VaultEntriesSurface.Visibility = Visibility.Collapsed;
                    VaultEntriesSurface.Opacity = 0d;
                }
            }
        }

        private void PasswordVaultListView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the listed properties are acted on. Changes to the trash, type, folder or
            // shared-view selection also resync the surfaces, which reapplies visibility even when
            // the chosen surface is unchanged.
            if (e.PropertyName == nameof(PasswordVaultViewModel.IsAddMenuOpen))
                UpdateAddMenuAnimation(_subscribedVm != null && _subscribedVm.IsAddMenuOpen);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsItemMenuOpen))
                UpdateItemMenuAnimation(_subscribedVm != null && _subscribedVm.IsItemMenuOpen);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsFolderMenuOpen))
                UpdateFolderMenuAnimation(_subscribedVm != null && _subscribedVm.IsFolderMenuOpen);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsSortMenuOpen))
                UpdateSortMenuAnimation(_subscribedVm != null && _subscribedVm.IsSortMenuOpen);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsPasswordGeneratorListOpen))
                SyncContentSurfaceVisualStateImmediate();
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsTrashSelected)
                     || e.PropertyName == nameof(PasswordVaultViewModel.SelectedType)
                     || e.PropertyName == nameof(PasswordVaultViewModel.SelectedFolder)
                     || e.PropertyName == nameof(PasswordVaultViewModel.SelectedSharedFolder)
                     || e.PropertyName == nameof(PasswordVaultViewModel.CurrentSharedView))
                SyncContentSurfaceVisualStateImmediate();
        }

        /// <summary>
        /// Switches surfaces with no animation: picks the target, stores it, then shows it and
        /// collapses the other.
        /// </summary>
        private void SyncContentSurfaceVisualStateImmediate()
        {
            var nextSurface = GetActiveContentSurface();
            _activeContentSurface = nextSurface;
            ShowOnly(new FrameworkElement[] { PasswordGeneratorSurface, VaultEntriesSurface }, nextSurface);
        }

        private FrameworkElement GetActiveContentSurface()
        {
            // The generator surface is chosen only when a view model exists and its
            // IsPasswordGeneratorListOpen is true. Every other case, including no view model,
            // selects the entries surface.
            if (_subscribedVm == null || !_subscribedVm.IsPasswordGeneratorListOpen)
                return VaultEntriesSurface;

            return PasswordGeneratorSurface;
        }

        /// <summary>
        /// Makes visibleSurface the only shown, opaque, clickable element among surfaces. Null
        /// elements are skipped, and if visibleSurface is in none of them, all are hidden.
        /// </summary>
        private static void ShowOnly(FrameworkElement[] surfaces, FrameworkElement visibleSurface)
        {
            foreach (var surface in surfaces)
            {
                if (surface == null)
                    continue;

                var isVisibleSurface = ReferenceEquals(surface, visibleSurface);
                // Removes any opacity animation first, because an active or held animation value
                // takes precedence over the local Opacity set below.
                surface.BeginAnimation(UIElement.OpacityProperty, null);
                surface.Visibility = isVisibleSurface ? Visibility.Visible : Visibility.Collapsed;
                surface.Opacity = isVisibleSurface ? 1d : 0d;
                // The hidden surface also stops taking hit tests, so it cannot intercept clicks
                // even while its visibility is changing.
                surface.IsHitTestVisible = isVisibleSurface;
            }
        }

        /// <summary>
        /// Opening clears the fade-out flag, shows the panel and fades it from 0 to 1. Closing a
        /// visible panel disables hit testing, fades it from 1 to 0 and collapses it when the fade
        /// completes. Closing a panel that is not visible just collapses it. The item, folder and
        /// sort menus repeat this pattern with their own flags.
        /// </summary>
        private void UpdateAddMenuAnimation(bool isOpen)
        {
            if (AddMenuPanel == null) return;
            // A close request that arrives during an ongoing fade-out is dropped, so the fade
            // neither restarts nor jumps back to opacity 1.
            if (_isAddMenuAnimating && !isOpen) return;

            // Cancel existing animations so opacity is released from any animation clock.
            AddMenuPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (isOpen)
            {
                _isAddMenuAnimating = false;
                AddMenuPanel.Visibility   = Visibility.Visible;
                AddMenuPanel.IsHitTestVisible = true;

                // From is 0, so an open that interrupts a fade-out restarts from fully transparent
                // rather than from the opacity reached so far.
                var anim = new DoubleAnimation
                {
                    From           = 0,
                    To             = 1,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                AddMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            else
            {
                // Already fully collapsed (e.g. normal initial load); no animation needed.
                if (AddMenuPanel.Visibility != Visibility.Visible)
                {
                    // Opacity is forced to 0 so the panel is in the same state a completed
                    // fade-out would leave it in.
                    AddMenuPanel.Visibility = Visibility.Collapsed;
                    AddMenuPanel.Opacity    = 0;
                    return;
                }

                _isAddMenuAnimating = true;
                // Hit testing is turned off at the start of the fade, so clicks during the 380 ms
                // pass through to whatever lies underneath.
                AddMenuPanel.IsHitTestVisible = false;

                var anim = new DoubleAnimation
                {
                    From           = 1,
                    To             = 0,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                // Collapse after animation completes
                anim.Completed += (s, e) =>
                {
                    // The flag is cleared only here, or by an open request, so closes stay blocked
                    // until the panel is collapsed.
                    _isAddMenuAnimating = false;
                    AddMenuPanel.Visibility = Visibility.Collapsed;
                };
                AddMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }

        // ── Per-item menu open/close animation ────────────────────
        private void UpdateItemMenuAnimation(bool isOpen)
        {
            // Uses the same open and close state machine as the add menu, with
            // _isItemMenuAnimating as its guard.
            if (ItemMenuPanel == null) return;
            if (_isItemMenuAnimating && !isOpen) return;

            ItemMenuPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (isOpen)
            {
                _isItemMenuAnimating = false;
                ItemMenuPanel.Visibility      = Visibility.Visible;
                ItemMenuPanel.IsHitTestVisible = true;

                var anim = new DoubleAnimation
                {
                    From           = 0,
                    To             = 1,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                ItemMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            else
            {
                if (ItemMenuPanel.Visibility != Visibility.Visible)
                {
                    ItemMenuPanel.Visibility = Visibility.Collapsed;
                    ItemMenuPanel.Opacity    = 0;
                    return;
                }

                _isItemMenuAnimating          = true;
                ItemMenuPanel.IsHitTestVisible = false;

                var anim = new DoubleAnimation
                {
                    From           = 1,
                    To             = 0,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                anim.Completed += (s, e) =>
                {
                    _isItemMenuAnimating     = false;
                    ItemMenuPanel.Visibility = Visibility.Collapsed;
                };
                ItemMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }

        // ── Targeted folder long-press menu open/close animation ─────────────────
        private void UpdateFolderMenuAnimation(bool isOpen)
        {
            // Uses the same open and close state machine as the add menu, with
            // _isFolderMenuAnimating as its guard.
            if (FolderMenuPanel == null) return;
            if (_isFolderMenuAnimating && !isOpen) return;

            FolderMenuPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (isOpen)
            {
                _isFolderMenuAnimating          = false;
                FolderMenuPanel.Visibility      = Visibility.Visible;
                FolderMenuPanel.IsHitTestVisible = true;

                var anim = new DoubleAnimation
                {
                    From           = 0,
                    To             = 1,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                FolderMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            else
            {
                if (FolderMenuPanel.Visibility != Visibility.Visible)
                {
                    FolderMenuPanel.Visibility = Visibility.Collapsed;
                    FolderMenuPanel.Opacity    = 0;
                    return;
                }

                _isFolderMenuAnimating           = true;
                FolderMenuPanel.IsHitTestVisible = false;

                var anim = new DoubleAnimation
                {
                    From           = 1,
                    To             = 0,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                anim.Completed += (s, e) =>
                {
                    _isFolderMenuAnimating         = false;
                    FolderMenuPanel.Visibility     = Visibility.Collapsed;
                };
                FolderMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }

        // ── Position the floating sort menu directly below its header button, clamped to the visible area ────
        private void PositionSortMenu()
        {
            // Does nothing while the menu is hidden or the control is not loaded, so SizeChanged
            // events fired in those states are ignored.
            if (SortMenuPanel == null || SortHeaderButton == null
                || SortMenuPanel.Visibility != Visibility.Visible
                || !IsLoaded) return;

            // The anchor is the button's left edge, 8 px below its bottom, expressed in
            // VaultEntriesSurface coordinates.
            Point anchor = SortHeaderButton.TranslatePoint(
                new Point(0.0, SortHeaderButton.ActualHeight + 8.0), VaultEntriesSurface);

            // Clamps the position so the menu's declared Width and Height fit inside the surface.
            // Example: surface width 500, menu width 220, anchor X 350 gives min(350, 280) = 280.
            // A menu wider than the surface is pinned at 0.
            double left = Math.Max(0.0, Math.Min(anchor.X, VaultEntriesSurface.ActualWidth - SortMenuPanel.Width));
            double top  = Math.Max(0.0, Math.Min(anchor.Y, VaultEntriesSurface.ActualHeight - SortMenuPanel.Height));

            SortMenuPanel.Margin = new Thickness(left, top, 0, 0);
        }

        // ── Sort/Filter menu open/close animation ──────────────────────────────
        private void UpdateSortMenuAnimation(bool isOpen)
        {
            // Uses the same state machine as the add menu, but also repositions the panel on open.
            if (SortMenuPanel == null) return;
            if (_isSortMenuAnimating && !isOpen) return;

            SortMenuPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (isOpen)
            {
                _isSortMenuAnimating          = false;
                SortMenuPanel.Visibility      = Visibility.Visible;
                // Positioning happens after the panel is made Visible, because PositionSortMenu
                // returns early for a hidden panel, and before the fade-in, so the menu appears in
                // place.
                PositionSortMenu();
                SortMenuPanel.IsHitTestVisible = true;

                var anim = new DoubleAnimation
                {
                    From           = 0,
                    To             = 1,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                SortMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            else
            {
                if (SortMenuPanel.Visibility != Visibility.Visible)
                {
                    SortMenuPanel.Visibility = Visibility.Collapsed;
                    SortMenuPanel.Opacity    = 0;
                    return;
                }

                _isSortMenuAnimating           = true;
                SortMenuPanel.IsHitTestVisible = false;

                var anim = new DoubleAnimation
                {
                    From           = 1,
                    To             = 0,
                    Duration       = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                anim.Completed += (s, e) =>
                {
                    _isSortMenuAnimating       = false;
                    SortMenuPanel.Visibility   = Visibility.Collapsed;
                };
                SortMenuPanel.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }

        // ── Dismiss the add menu when the user clicks anywhere outside it ─────────

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs in the tunnelling preview phase, before any child handles the press, and only
            // while the add menu is open.
            if (!(DataContext is PasswordVaultViewModel vm) || !vm.IsAddMenuOpen) return;

            // If the click originated from the Add button or the menu panel itself
            // (including the + button toggle), leave the state to normal event processing.
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;

            // Presses inside the add button or the menu are left alone, so the button's own toggle
            // does not see the menu closed and then reopen it.
            if (IsDescendantOf(src, AddMenuButton) || IsDescendantOf(src, AddMenuPanel))
                return;

            // Any other click dismisses the menu; the click is NOT suppressed.
            vm.CloseAddMenu();
        }

        /// <summary>
        /// Places the item menu beside the clicked "..." button, clears row and detail selection
        /// for that entry, then asks the view model to open the menu.
        /// </summary>
        private void ItemMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (!(DataContext is PasswordVaultViewModel vm)) return;
            // The entry may be null if the button's DataContext is not a PasswordEntry. It is
            // still passed to OpenItemMenu as it is.
            var entry = btn.DataContext as PasswordEntry;

            // Deselect the containing ListBoxItem before opening the menu.
            var ownerItem = FindAncestor<ListBoxItem>(btn);
            if (ownerItem != null)
                ownerItem.IsSelected = false;

            // If this entry is pinned to the detail pane, release the pin.
            if (ReferenceEquals(vm.SelectedEntry, entry))
                vm.SelectedEntry = null;

            // Anchor the menu above (or below) the clicked button
            var vmUC         = this;
            // btnPt is the button's top-left corner in this control's coordinates. It is used only
            // when the menu has to flip above the button.
            var btnPt        = btn.TransformToAncestor(vmUC).Transform(new Point(0, 0));
            // "..." button is at the far right — align menu right edge to button right edge
            var btnBottom    = btn.TransformToAncestor(vmUC).Transform(new Point(btn.ActualWidth, btn.ActualHeight + 2));
            // Example: the button's bottom-right corner at (900, 300) with menu width 220 gives
            // left 680 and top 300, so the menu sits right-aligned just below the button.
            double menuW     = ItemMenuPanel.Width;
            // This estimated height is used only for the bottom-overflow test. The menu's real
            // height does not take part.
            const double menuH = 240;                 // estimated menu height
            double left      = btnBottom.X - menuW;   // right-align under the button
            double top       = btnBottom.Y;

            // Clamp horizontally so the menu doesn't overflow the right window edge
            if (left < 4)              left = 4;
            // The right-edge clamp runs after the left one, so it wins when the control is
            // narrower than the menu plus 8 px.
            if (left + menuW > vmUC.ActualWidth - 4) left = vmUC.ActualWidth - menuW - 4;
            // Clamp vertically so the menu doesn't overflow the bottom window edge
            if (top + menuH > vmUC.ActualHeight - 4)
                top = Math.Max(4, btnPt.Y + btn.ActualHeight - menuH - 10);

            // Example of flipping: control height 500 and top 300 give 300 + 240 > 496, so with
            // button top 270 and height 28 the new top is max(4, 270 + 28 − 240 − 10) = 48.
            ItemMenuPanel.Margin = new Thickness(left, top, 0, 0);

            // The margin is set before the menu opens, so the fade-in starts at the new position.
            vm.OpenItemMenu(entry);
            // Marks the click handled so it does not bubble to ancestor Click handlers.
            e.Handled = true;
        }

        // ── Custom checkbox selection logic ──────────────────────────────────────
        //
        // We toggle IsChecked and mark the event as Handled.

        private void RowCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is CheckBox cb)) return;

            var entry  = cb.DataContext as PasswordEntry;
            var item   = FindAncestor<ListBoxItem>(cb);
            var vm     = DataContext as PasswordVaultViewModel;
            if (entry == null) return;

            // The model's flag is flipped directly. The CheckBox shows the new value only through
            // its binding.
            entry.IsChecked = !entry.IsChecked;

            // Suppress the click-selection visuals of the row as soon as the checkbox toggles.
            if (item != null)
                item.IsSelected = false;

            // The checked state is recorded before the select-all state is refreshed, so the
            // refresh sees the new value.
            if (vm != null)
                vm.RememberCheckedState(entry);
            if (vm != null && ReferenceEquals(vm.SelectedEntry, entry))
                vm.SelectedEntry = null;

            if (vm != null)
                vm.RefreshSelectAllState();

            e.Handled = true;
        }

        /// <summary>
        /// Every scroll change, including extent and viewport changes, re-evaluates the arrow
        /// buttons.
        /// </summary>
        private void QuickAccessScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateQuickAccessScrollButtons();
        }

        private void UpdateQuickAccessScrollButtons()
        {
            // Returns when the scroller or either arrow button is not available.
            if (QuickAccessScroller == null || QuickAccessScrollLeft == null || QuickAccessScrollRight == null)
                return;

            // An overflow of 24 px or less hides both arrows, treating a strip that barely
            // overflows as not scrollable.
            if (QuickAccessScroller.ScrollableWidth <= 24)
            {
                QuickAccessScrollLeft.Visibility = Visibility.Collapsed;
                QuickAccessScrollRight.Visibility = Visibility.Collapsed;
                return;
            }

            // A 1 px tolerance on each end. Example: ScrollableWidth 300 at offset 0 shows only
            // the right arrow, and at offset 299.5 only the left, since 299.5 < 299 is false.
            QuickAccessScrollLeft.Visibility = QuickAccessScroller.HorizontalOffset > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            QuickAccessScrollRight.Visibility = QuickAccessScroller.HorizontalOffset < QuickAccessScroller.ScrollableWidth - 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void QuickAccessScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // When nothing is scrollable, the wheel event is not handled and continues to other
            // handlers.
            if (QuickAccessScroller.ScrollableWidth <= 0) return;

            // Each 120-unit wheel notch moves the strip 80 px. A delta of +120 scrolls left by 80,
            // and −120 scrolls right by 80.
            QuickAccessScroller.ScrollToHorizontalOffset(QuickAccessScroller.HorizontalOffset - (e.Delta / 120d) * 80);
            e.Handled = true;
        }

        private void QuickAccessScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            // Pages by 70 % of the viewport, with a minimum of 140 px. A viewport of 300 pages 210
            // px, and one of 100 pages 140 px.
            QuickAccessScroller.ScrollToHorizontalOffset(
                QuickAccessScroller.HorizontalOffset - Math.Max(140, QuickAccessScroller.ViewportWidth * 0.7));
        }

        private void QuickAccessScrollRight_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the left button, moving by the same amount in the other direction.
            QuickAccessScroller.ScrollToHorizontalOffset(
                QuickAccessScroller.HorizontalOffset + Math.Max(140, QuickAccessScroller.ViewportWidth * 0.7));
        }

        /// <summary>
        /// Replaces the default wheel scrolling with exactly one LineUp or LineDown per wheel
        /// event, whatever the size of the delta.
        /// </summary>
        private void VaultEntriesListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The inner ScrollViewer is looked up on every wheel event, taking the first one found
            // depth-first inside the ListBox.
            var scrollViewer = FindDescendant<ScrollViewer>(VaultEntriesListBox);
            if (scrollViewer == null) return;

            if (e.Delta > 0)
                scrollViewer.LineUp();
            else if (e.Delta < 0)
                scrollViewer.LineDown();

            // Marked handled so the ListBox's own wheel scrolling does not also run. A zero delta
            // is also consumed without scrolling.
            e.Handled = true;
        }

        /// <summary>
        /// When an entry's icon fails to load, only the entry's HasPrimaryIconLoadFailed flag is
        /// set. Senders that are not an Image with a PasswordEntry DataContext are ignored.
        /// </summary>
        private void VaultItemIcon_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            var image = sender as System.Windows.Controls.Image;
            var entry = image?.DataContext as PasswordEntry;
            if (entry == null) return;

            entry.HasPrimaryIconLoadFailed = true;
        }

        // ── Helpers ─────────────────────────────────────────────────────────────

        /// <summary>Returns true if <paramref name="child"/> is inside <paramref name="parent"/>.</summary>
        private static bool IsDescendantOf(DependencyObject child, DependencyObject parent)
        {
            // Walks up the visual tree. The node counts as its own descendant, so a press directly
            // on the parent returns true.
            while (child != null)
            {
                if (ReferenceEquals(child, parent)) return true;
                child = VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, counting current itself, or null once the
        /// root is passed.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// A depth-first search that checks each child before descending into it. current itself is
        /// never tested, and the first match in child order is returned.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is T match) return match;

                var nested = FindDescendant<T>(child);
                if (nested != null) return nested;
            }

            return null;
        }
    }
}
