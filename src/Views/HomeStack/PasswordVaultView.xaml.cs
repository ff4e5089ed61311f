/*
 * Switches a user control between two stacked surfaces, an unlock screen and the main vault, and
 * cross-fades them when the view model's unlock state changes. Load, unload and data-context
 * changes keep at most one view-model PropertyChanged subscription. Loaded and DataContextChanged
 * snap to the right surface without animation. Relevant property changes are deferred through the
 * dispatcher into an animated transition. A version counter, bumped on every transition and on
 * unload, lets a stale fade-out callback see that it has been superseded. The main vault's child
 * views are created lazily, the first time that surface is targeted.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class PasswordVaultView : UserControl
    {
        /// <summary>
        /// Length in milliseconds of each fade. The fade-in and fade-out run at the same time, so a
        /// cross-fade also lasts 90 ms.
        /// </summary>
        private const int TransitionDurationMs = 90;

        /// <summary>
        /// The one view model whose PropertyChanged is currently hooked, kept so it can be unhooked
        /// on unload or on a context change.
        /// </summary>
        private PasswordVaultViewModel? _subscribedVm;
        private bool _isViewLoaded;
        /// <summary>
        /// Surface that the last transition or ShowOnly made current, compared with the target to
        /// skip redundant fades.
        /// </summary>
        private FrameworkElement? _activeSurface;
        /// <summary>
        /// Set once the sidebar and list views exist, so they are built at most once.
        /// </summary>
        private bool _isMainVaultSurfaceInitialized;
        /// <summary>
        /// Incremented on each transition and on unload. A fade-out completion that reads a
        /// different value knows a newer transition or an unload happened, and leaves visibility
        /// alone.
        /// </summary>
        private int _transitionVersion;

        public PasswordVaultView()
        {
            InitializeComponent();
            Loaded += PasswordVaultView_Loaded;
            Unloaded += PasswordVaultView_Unloaded;
            DataContextChanged += PasswordVaultView_DataContextChanged;
        }

        private void PasswordVaultView_Loaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = true;

            SubscribeVm(DataContext as PasswordVaultViewModel);
            TransitionToCurrentSurface(animate: false);
        }

        private void PasswordVaultView_Unloaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = false;
            // Invalidates any pending fade-out completion so it can't collapse a surface after the
            // view is gone.
            _transitionVersion++;
            UnsubscribeVm(_subscribedVm);
        }

        private void PasswordVaultView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old model is unhooked first so that events from the replaced context can't start
            // transitions.
            UnsubscribeVm(e.OldValue as PasswordVaultViewModel);
            SubscribeVm(e.NewValue as PasswordVaultViewModel);
            TransitionToCurrentSurface(animate: false);
        }

        private void SubscribeVm(PasswordVaultViewModel? vm)
        {
            // Ignoring the model that is already subscribed stops the handler being added twice,
            // for example when Loaded follows a DataContextChanged for the same model.
            if (vm == null || ReferenceEquals(_subscribedVm, vm)) return;
            UnsubscribeVm(_subscribedVm);
            _subscribedVm = vm;
            vm.PropertyChanged += Vm_PropertyChanged;
        }

        private void UnsubscribeVm(PasswordVaultViewModel? vm)
        {
            if (vm == null) return;
            vm.PropertyChanged -= Vm_PropertyChanged;
            if (ReferenceEquals(_subscribedVm, vm)) _subscribedVm = null;
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the three state properties that decide which surface to show start a
            // transition. Every other property change is ignored.
            if (!string.Equals(e.PropertyName, nameof(PasswordVaultViewModel.IsVaultUnlocked), StringComparison.Ordinal)
                && !string.Equals(e.PropertyName, nameof(PasswordVaultViewModel.ShowUnlockScreen), StringComparison.Ordinal)
                && !string.Equals(e.PropertyName, nameof(PasswordVaultViewModel.ShowMainVault), StringComparison.Ordinal))
            {
                return;
            }

            // Queued on the control's dispatcher at Loaded priority, so the surface is chosen on
            // the UI thread after the change has been raised.
            Dispatcher.BeginInvoke(new Action(() => TransitionToCurrentSurface(animate: true)), DispatcherPriority.Loaded);
        }

        private void TransitionToCurrentSurface(bool animate)
        {
            int transitionVersion = ++_transitionVersion;
            // Any DataContext that is not a vault view model, or ShowMainVault being false,
            // selects the unlock surface.
            bool showMain = DataContext is PasswordVaultViewModel { ShowMainVault: true };
            FrameworkElement targetSurface = showMain ? VaultMainSurfaceHost : VaultUnlockSurface;
            if (ReferenceEquals(targetSurface, VaultMainSurfaceHost))
                EnsureMainVaultSurfaceInitialized();

            // Without animation, or before Loaded, the target is shown at full opacity at once and
            // the other surface is collapsed.
            if (!_isViewLoaded || !animate)
            {
                ShowOnly(targetSurface);
                return;
            }

            // If the target is already active, snapping to its final state also cancels any fade
            // still running.
            if (ReferenceEquals(_activeSurface, targetSurface))
            {
                ShowOnly(targetSurface);
                return;
            }

            FrameworkElement? previousSurface = _activeSurface;
            _activeSurface = targetSurface;
            EnsureVisible(targetSurface);
            // The target starts transparent and above the previous surface, so it fades in on top.
            targetSurface.Opacity = 0;
            Panel.SetZIndex(targetSurface, 1);

            BeginOpacityAnimation(targetSurface, 1, null);
            if (previousSurface is null) return;
            // Removes any animation still running on the outgoing surface before its fade-out
            // starts.
            previousSurface.BeginAnimation(OpacityProperty, null);
            Panel.SetZIndex(previousSurface, 0);
            BeginOpacityAnimation(previousSurface, 0, () =>
            {
                // Skipped if a newer transition or an unload changed the version, or if this
                // surface became active again, so the current surface is never collapsed.
                if (transitionVersion != _transitionVersion || ReferenceEquals(_activeSurface, previousSurface)) return;
                previousSurface.Visibility = Visibility.Collapsed;
                previousSurface.IsHitTestVisible = false;
            });
        }

        private void ShowOnly(FrameworkElement target)
        {
            // Only these two surfaces are managed. The target becomes visible, hit-testable,
            // opaque and on top; the other becomes collapsed, transparent and below.
            FrameworkElement[] surfaces = { VaultUnlockSurface, VaultMainSurfaceHost };
            foreach (FrameworkElement surface in surfaces)
            {
                if (ReferenceEquals(surface, target))
                {
                    // Clearing the animation first lets the local Opacity set below take effect,
                    // because an active animation would override it.
                    surface.BeginAnimation(OpacityProperty, null);
                    surface.Visibility = Visibility.Visible;
                    surface.IsHitTestVisible = true;
                    surface.Opacity = 1;
                    Panel.SetZIndex(surface, 1);
                    _activeSurface = surface;
                }
                else
                {
                    surface.BeginAnimation(OpacityProperty, null);
                    surface.Visibility = Visibility.Collapsed;
                    surface.IsHitTestVisible = false;
                    surface.Opacity = 0;
                    Panel.SetZIndex(surface, 0);
                }
            }
        }

        private static void EnsureVisible(FrameworkElement element)
        {
            element.Visibility = Visibility.Visible;
            element.IsHitTestVisible = true;
        }

        private void EnsureMainVaultSurfaceInitialized()
        {
            if (_isMainVaultSurfaceInitialized)
                return;

            // The child views are constructed only the first time the main surface is targeted,
            // never while only the unlock screen has been shown.
            VaultSidebarHost.Content = new PasswordVaultSidebarView();
            VaultListHost.Content = new PasswordVaultListView();
            _isMainVaultSurfaceInitialized = true;
        }

        private static void BeginOpacityAnimation(UIElement target, double to, Action? completed)
        {
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(TransitionDurationMs),
                EasingFunction = new QuadraticEase()
            };

            if (completed != null)
                animation.Completed += (_, _) => completed();

            // SnapshotAndReplace starts from the current animated value, so an interrupted fade
            // continues without a jump.
            target.BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        private void VaultUnlockView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void VaultRoot_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter pressed while the delete confirmation is open cancels the deletion instead of
            // confirming it. Marking the key handled keeps this preview event from reaching child
            // controls.
            if (e.Key != Key.Return) return;
            if (DataContext is not PasswordVaultViewModel vm) return;
            if (!vm.IsDeleteConfirmOpen) return;
            vm.CancelDelete();
            e.Handled = true;
        }
    }
}
