/*
 * Code-behind for a WPF drawer view that decides which of three primary surfaces (entry drawer,
 * template picker, add drawer) is shown, slides a stacked add drawer in and out over the template
 * picker, and keeps event hooks on controls generated inside whichever add-drawer host is visible.
 * Changes flow from the bound view model's PropertyChanged into three sync steps: content
 * assignment for the two add-drawer hosts, a cross-fade between primary surfaces, and the stacked
 * drawer slide. Template lookups and scroll resets are queued on the Dispatcher, because the
 * templated visuals they search for may not exist yet when a property changes. The view model
 * reference, the active surface and the stacked-drawer flags are shared by all these steps.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Obdavex.Helpers;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class PasswordVaultDrawerView
    {
        /// <summary>
        /// Cross-fade length for the primary surfaces; the stacked drawer and its overlay use their
        /// own 400 ms.
        /// </summary>
        private const int InnerSurfaceFadeDurationMs = 180;

        /// <summary>
        /// Border that currently holds the click subscription, kept so the handler can be moved
        /// when the template produces a new border instead of being added twice.
        /// </summary>
        private Border _attachmentCardBorder;
        /// <summary>
        /// Last scroll viewer found; it is replaced only by a non-null lookup result, so a failed
        /// search keeps the previous one.
        /// </summary>
        private ScrollViewer _addDrawerScrollViewer;
        /// <summary>
        /// True while a deferred attach is queued, so repeated calls queue it at most once.
        /// </summary>
        private bool _deferredAttachScheduled;
        private bool _pendingViewportReset;
        /// <summary>
        /// View model whose PropertyChanged this view is subscribed to.
        /// </summary>
        private PasswordVaultViewModel _boundViewModel;
        /// <summary>
        /// True for the length of a slide in either direction; with the visibility flag below it
        /// blocks a second slide from starting mid-animation.
        /// </summary>
        private bool _isStackedAddDrawerAnimating;
        /// <summary>
        /// Set to true at the start of a slide-in and to false only when a slide-out completes.
        /// </summary>
        private bool _isStackedAddDrawerVisible;
        /// <summary>
        /// Surface treated as shown, compared by reference to skip a redundant cross-fade and
        /// checked again when a fade-out finishes.
        /// </summary>
        private FrameworkElement _activePrimarySurface;

        public PasswordVaultDrawerView()
        {
            InitializeComponent();
            // Both events call AttachViewModel, which returns early on the same reference, so the
            // view model is not subscribed twice.
            Loaded += PasswordVaultDrawerView_Loaded;
            DataContextChanged += PasswordVaultDrawerView_DataContextChanged;
        }

        private void PasswordVaultDrawerView_Loaded(object sender, RoutedEventArgs e)
        {
            AttachViewModel(DataContext as PasswordVaultViewModel);
            SyncAddDrawerContentHosts();
            // Each handler is removed before it is added, so a repeated Loaded event does not
            // stack handlers; both hosts share the same two handlers.
            AddDrawerContentControl.Loaded -= AddDrawerContentControl_Loaded;
            AddDrawerContentControl.Loaded += AddDrawerContentControl_Loaded;
            AddDrawerContentControl.IsVisibleChanged -= AddDrawerContentControl_IsVisibleChanged;
            AddDrawerContentControl.IsVisibleChanged += AddDrawerContentControl_IsVisibleChanged;
            StackedAddDrawerContentControl.Loaded -= AddDrawerContentControl_Loaded;
            StackedAddDrawerContentControl.Loaded += AddDrawerContentControl_Loaded;
            StackedAddDrawerContentControl.IsVisibleChanged -= AddDrawerContentControl_IsVisibleChanged;
            StackedAddDrawerContentControl.IsVisibleChanged += AddDrawerContentControl_IsVisibleChanged;
            AttachAttachmentCardHandler();
            ScheduleDeferredAttach();
            // On load, states snap into place without animation.
            SyncPrimarySurfaceVisualState(immediate: true);
            SyncStackedDrawerVisualState(immediate: true);
        }

        private void AddDrawerContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachAttachmentCardHandler();
            AttachAddDrawerScrollViewer();
            ScheduleDeferredAttach();
            ScheduleResetEditDrawerViewport();
        }

        private void AddDrawerContentControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This checks the base host's visibility whatever the sender is.
            if (AddDrawerContentControl.IsVisible)
            {
                AttachAttachmentCardHandler();
                AttachAddDrawerScrollViewer();
                ScheduleDeferredAttach();
            }
        }

        private void PasswordVaultDrawerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old model is detached before the new one is attached. Only the primary surface
            // is resynced here; the stacked drawer state is left as it is.
            DetachViewModel(e.OldValue as PasswordVaultViewModel);
            AttachViewModel(e.NewValue as PasswordVaultViewModel);
            SyncAddDrawerContentHosts();
            SyncPrimarySurfaceVisualState(immediate: true);
        }

        private void AttachViewModel(PasswordVaultViewModel viewModel)
        {
            if (ReferenceEquals(_boundViewModel, viewModel))
                return;

            if (_boundViewModel != null)
            {
                _boundViewModel.PropertyChanged -= BoundViewModel_PropertyChanged;
            }

            _boundViewModel = viewModel;

            if (_boundViewModel != null)
            {
                _boundViewModel.PropertyChanged += BoundViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Unsubscribes the given model even when it is not the bound one, but clears the field
        /// only when it matches.
        /// </summary>
        private void DetachViewModel(PasswordVaultViewModel viewModel)
        {
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= BoundViewModel_PropertyChanged;
            }

            if (ReferenceEquals(_boundViewModel, viewModel))
            {
                _boundViewModel = null;
            }
        }

        private void BoundViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_boundViewModel == null)
                return;

            // An edit overlay opening schedules a reset and stops, so no sync below runs for that
            // change.
            if (e.PropertyName == nameof(PasswordVaultViewModel.IsEditOverlayOpen) && _boundViewModel.IsEditOverlayOpen)
            {
                ScheduleResetEditDrawerViewport();
                return;
            }

            if (e.PropertyName == nameof(PasswordVaultViewModel.IsAddMode) && _boundViewModel.IsAddMode)
            {
                ScheduleResetEditDrawerViewport();
            }

            if (e.PropertyName == nameof(PasswordVaultViewModel.ActiveAddTypeCode) && _boundViewModel.ShowAddDrawer)
            {
                ScheduleResetEditDrawerViewport();
            }

            // An IsAddMode change in either direction resyncs the hosts, the surface and the
            // stacked drawer.
            if (e.PropertyName == nameof(PasswordVaultViewModel.IsAddMode) ||
                e.PropertyName == nameof(PasswordVaultViewModel.IsTemplatePickerOpen) ||
                e.PropertyName == nameof(PasswordVaultViewModel.ShowStackedAddDrawer))
            {
                SyncAddDrawerContentHosts();
                SyncPrimarySurfaceVisualState();
                SyncStackedDrawerVisualState();
            }

            if (e.PropertyName == nameof(PasswordVaultViewModel.ShowEntryDrawer) ||
                e.PropertyName == nameof(PasswordVaultViewModel.ShowTemplatePickerDrawer) ||
                e.PropertyName == nameof(PasswordVaultViewModel.ShowAddDrawer))
            {
                SyncPrimarySurfaceVisualState();
            }
        }

        /// <summary>
        /// The base host gets the view model only while ShowAddDrawer is true. When
        /// ShowStackedAddDrawer turns false while the drawer is still visible or sliding out, the
        /// stacked host keeps its current content, so the template stays on screen during the
        /// slide. The slide-out completion clears it.
        /// </summary>
        private void SyncAddDrawerContentHosts()
        {
            object baseContent = _boundViewModel != null && _boundViewModel.ShowAddDrawer
                ? _boundViewModel
                : null;
            object stackedContent = null;
            if (_boundViewModel != null)
            {
                if (_boundViewModel.ShowStackedAddDrawer)
                {
                    stackedContent = _boundViewModel;
                }
                else if (_isStackedAddDrawerVisible || _isStackedAddDrawerAnimating)
                {
                    stackedContent = StackedAddDrawerContentControl?.Content;
                }
            }

            // Content is assigned only when the reference differs from what the host already
            // holds.
            if (AddDrawerContentControl != null && !ReferenceEquals(AddDrawerContentControl.Content, baseContent))
            {
                AddDrawerContentControl.Content = baseContent;
            }

            if (StackedAddDrawerContentControl != null && !ReferenceEquals(StackedAddDrawerContentControl.Content, stackedContent))
            {
                StackedAddDrawerContentControl.Content = stackedContent;
            }
        }

        /// <summary>
        /// Queued at Loaded priority so the lookups run after the templates have been generated.
        /// The flag is cleared before the work runs, so a call made during that work can queue
        /// again.
        /// </summary>
        private void ScheduleDeferredAttach()
        {
            if (_deferredAttachScheduled)
                return;

            _deferredAttachScheduled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _deferredAttachScheduled = false;
                AttachAttachmentCardHandler();
                AttachAddDrawerScrollViewer();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When immediate, every surface snaps to its final state. Otherwise the new surface fades
        /// in above the old one while the old one fades out.
        /// </summary>
        private void SyncPrimarySurfaceVisualState(bool immediate = false)
        {
            if (_boundViewModel == null)
                return;

            var targetSurface = GetPrimarySurfaceToShow();
            if (immediate)
            {
                ShowPrimarySurfaceImmediately(targetSurface);
                return;
            }

            // When the target has not changed, it is only made visible and hit-testable again at
            // z-index 0; its opacity is left as it is.
            if (ReferenceEquals(_activePrimarySurface, targetSurface))
            {
                if (targetSurface != null)
                {
                    targetSurface.Visibility = Visibility.Visible;
                    targetSurface.IsHitTestVisible = true;
                    Panel.SetZIndex(targetSurface, 0);
                }
                return;
            }

            var previousSurface = _activePrimarySurface;
            _activePrimarySurface = targetSurface;

            if (targetSurface != null)
            {
                // Removing the running animation first lets the local Opacity of 0 take effect,
                // because a held animated value would otherwise override it.
                targetSurface.BeginAnimation(UIElement.OpacityProperty, null);
                targetSurface.Visibility = Visibility.Visible;
                targetSurface.IsHitTestVisible = true;
                targetSurface.Opacity = 0;
                // The incoming surface is put at z-index 1 so it fades in on top of the outgoing
                // one at z-index 0.
                Panel.SetZIndex(targetSurface, 1);
                AnimateOpacity(targetSurface, 1, InnerSurfaceFadeDurationMs);
            }

            if (previousSurface == null)
                return;

            previousSurface.BeginAnimation(UIElement.OpacityProperty, null);
            Panel.SetZIndex(previousSurface, 0);
            // The old surface is collapsed only if it has not become active again during the fade,
            // for example when a toggle is reversed within 180 ms.
            AnimateOpacity(previousSurface, 0, InnerSurfaceFadeDurationMs, () =>
            {
                if (!ReferenceEquals(_activePrimarySurface, previousSurface))
                {
                    previousSurface.Visibility = Visibility.Collapsed;
                    previousSurface.IsHitTestVisible = false;
                }
            });
        }

        /// <summary>
        /// Priority order: template picker first, then add drawer, then entry drawer; null when no
        /// drawer flag is set.
        /// </summary>
        private FrameworkElement GetPrimarySurfaceToShow()
        {
            if (_boundViewModel == null)
                return null;
            if (_boundViewModel.ShowStackedAddDrawer && _boundViewModel.ShowTemplatePickerDrawer)
                return TemplatePickerLayerBorder;
            if (_boundViewModel.ShowTemplatePickerDrawer)
                return TemplatePickerLayerBorder;
            if (_boundViewModel.ShowAddDrawer)
                return AddDrawerContentControl;
            if (_boundViewModel.ShowEntryDrawer)
                return EntryDrawerContentControl;
            return null;
        }

        /// <summary>
        /// Clears opacity animations on all three surfaces, then shows the target at full opacity
        /// on top and collapses the rest. When the target is null, all of them are collapsed and
        /// the active-surface field is left unchanged.
        /// </summary>
        private void ShowPrimarySurfaceImmediately(FrameworkElement target)
        {
            foreach (var element in GetPrimarySurfaces())
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                if (ReferenceEquals(element, target))
                {
                    element.Visibility = Visibility.Visible;
                    element.IsHitTestVisible = true;
                    element.Opacity = 1;
                    Panel.SetZIndex(element, 1);
                    _activePrimarySurface = element;
                }
                else
                {
                    element.Visibility = Visibility.Collapsed;
                    element.IsHitTestVisible = false;
                    element.Opacity = 0;
                    Panel.SetZIndex(element, 0);
                }
            }
        }

        private FrameworkElement[] GetPrimarySurfaces()
        {
            return new FrameworkElement[]
            {
                EntryDrawerContentControl,
                TemplatePickerLayerBorder,
                AddDrawerContentControl
            };
        }

        /// <summary>
        /// Finds the named attachment border in the active host's template and moves the click
        /// subscription to it. It returns early while the host is hidden, has no template, or has
        /// no presenter yet.
        /// </summary>
        private void AttachAttachmentCardHandler()
        {
            var contentControl = GetActiveAddDrawerContentControl();

            if (contentControl == null || !contentControl.IsVisible || contentControl.ContentTemplate == null)
                return;

            var presenter = UIHelpers.FindVisualChild<ContentPresenter>(contentControl);
            if (presenter == null)
            {
                return;
            }

            // The presenter's template is applied before FindName so the named parts exist.
            presenter.ApplyTemplate();

            Border foundBorder = null;
            try
            {
                // FrameworkTemplate.FindName throws InvalidOperationException when this template
                // is not applied to that presenter; the fallback then searches the visual tree by
                // name.
                foundBorder = contentControl.ContentTemplate.FindName("AttachmentCardBorder", presenter) as Border;
            }
            catch (InvalidOperationException)
            {
                foundBorder = UIHelpers.FindVisualChild<Border>(presenter, "AttachmentCardBorder");
            }

            // Nothing changes when no border is found or the same border is already hooked.
            if (foundBorder == null || ReferenceEquals(foundBorder, _attachmentCardBorder))
            {
                return;
            }

            if (_attachmentCardBorder != null)
            {
                _attachmentCardBorder.PreviewMouseLeftButtonDown -= AttachmentCardBorder_PreviewMouseLeftButtonDown;
            }

            _attachmentCardBorder = foundBorder;
            _attachmentCardBorder.PreviewMouseLeftButtonDown += AttachmentCardBorder_PreviewMouseLeftButtonDown;
        }

        private void AttachAddDrawerScrollViewer()
        {
            var contentControl = GetActiveAddDrawerContentControl();
            if (contentControl == null || contentControl.ContentTemplate == null)
                return;

            // Applying the template and running a synchronous layout pass makes the ScrollViewer
            // exist in the visual tree before the search.
            contentControl.ApplyTemplate();
            contentControl.UpdateLayout();

            var scrollViewer = UIHelpers.FindVisualChild<ScrollViewer>(contentControl);
            if (scrollViewer != null)
            {
                _addDrawerScrollViewer = scrollViewer;
            }
        }

        private void ScrollEditDrawerToTop()
        {
            AttachAddDrawerScrollViewer();
            _addDrawerScrollViewer?.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Runs the lookup and scroll twice in a row; each pass repeats the forced layout pass in
        /// AttachAddDrawerScrollViewer before setting the offset to 0.
        /// </summary>
        private void ResetEditDrawerViewport()
        {
            ScrollEditDrawerToTop();
            ScrollEditDrawerToTop();
        }

        /// <summary>
        /// Queues two resets, one at Loaded priority and one at the lower ContextIdle priority. The
        /// flag blocks new scheduling only until the first reset clears it, so a call made between
        /// the two resets can queue another pair.
        /// </summary>
        private void ScheduleResetEditDrawerViewport()
        {
            if (_pendingViewportReset)
                return;

            _pendingViewportReset = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ResetEditDrawerViewport();
                _pendingViewportReset = false;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ResetEditDrawerViewport();
                _pendingViewportReset = false;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// A click on the card opens the image chooser only when no image is selected and the click
        /// did not start inside a button, so buttons on the card keep their own behavior. Setting
        /// Handled stops the following mouse-down events from reaching ordinary handlers.
        /// </summary>
        private void AttachmentCardBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reads DataContext directly rather than the bound view model field.
            var viewModel = DataContext as PasswordVaultViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (viewModel.HasSelectedAttachmentImage)
            {
                return;
            }

            var source = e.OriginalSource as DependencyObject;
            if (source == null || UIHelpers.FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(source) != null)
            {
                return;
            }

            viewModel.ChooseAttachmentImage();
            e.Handled = true;
        }

        /// <summary>
        /// The stacked host wins when both are visible, because it is the one on top.
        /// </summary>
        private ContentControl GetActiveAddDrawerContentControl()
        {
            if (StackedAddDrawerContentControl != null && StackedAddDrawerContentControl.IsVisible)
                return StackedAddDrawerContentControl;
            if (AddDrawerContentControl != null && AddDrawerContentControl.IsVisible)
                return AddDrawerContentControl;
            return null;
        }

        /// <summary>
        /// Immediate mode sets the visibility, overlay opacity and offset directly. Otherwise
        /// slide-in starts at the closed offset and eases out to 0 over 400 ms while the overlay
        /// fades in; slide-out eases in to the closed offset and then collapses the drawer and
        /// clears its content. A request that arrives while either slide is running is ignored.
        /// </summary>
        private void SyncStackedDrawerVisualState(bool immediate = false)
        {
            if (_boundViewModel == null || StackedAddDrawerBorder == null || TemplatePickerOverlayBorder == null)
                return;

            var shouldShow = _boundViewModel.ShowStackedAddDrawer;
            // Reuses an existing TranslateTransform or installs one, so the X animation always has
            // a target.
            var transform = StackedAddDrawerBorder.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                StackedAddDrawerBorder.RenderTransform = transform;
            }

            var closedOffset = GetStackedDrawerClosedOffset();
            if (immediate)
            {
                _isStackedAddDrawerVisible = shouldShow;
                StackedAddDrawerBorder.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                TemplatePickerOverlayBorder.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                TemplatePickerOverlayBorder.Opacity = shouldShow ? 1 : 0;
                // The held X animation is cleared so the local X value applies.
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = shouldShow ? 0 : closedOffset;
                return;
            }

            if (shouldShow)
            {
                if (_isStackedAddDrawerVisible || _isStackedAddDrawerAnimating)
                    return;

                _isStackedAddDrawerAnimating = true;
                _isStackedAddDrawerVisible = true;
                StackedAddDrawerBorder.Visibility = Visibility.Visible;
                TemplatePickerOverlayBorder.Visibility = Visibility.Visible;
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = closedOffset;

                AnimateOpacity(TemplatePickerOverlayBorder, 1, 400);
                // Once the drawer rests at 0, its host is visible, so the attachment hook, the
                // scroll viewer lookup and the scroll reset can run.
                AnimateTranslateX(transform, 0, 400, easeOut: true, completed: () =>
                {
                    _isStackedAddDrawerAnimating = false;
                    AttachAttachmentCardHandler();
                    AttachAddDrawerScrollViewer();
                    ScheduleResetEditDrawerViewport();
                });
            }
            else
            {
                if (!_isStackedAddDrawerVisible || _isStackedAddDrawerAnimating)
                    return;

                _isStackedAddDrawerAnimating = true;
                AnimateOpacity(TemplatePickerOverlayBorder, 0, 400);
                AnimateTranslateX(transform, closedOffset, 400, easeOut: false, completed: () =>
                {
                    StackedAddDrawerBorder.Visibility = Visibility.Collapsed;
                    TemplatePickerOverlayBorder.Visibility = Visibility.Collapsed;
                    _isStackedAddDrawerAnimating = false;
                    _isStackedAddDrawerVisible = false;
                    // This clears the content that SyncAddDrawerContentHosts kept in place during
                    // the slide.
                    if (StackedAddDrawerContentControl != null)
                        StackedAddDrawerContentControl.Content = null;
                });
            }
        }

        /// <summary>
        /// Closed offset is a positive X, which moves the drawer right by its own width. The
        /// fallbacks are the drawer's width, then the view's width, then 420; for example, a border
        /// with ActualWidth 0 inside an 800-wide view gives 800.
        /// </summary>
        private double GetStackedDrawerClosedOffset()
        {
            if (StackedAddDrawerBorder == null)
                return 420;
            if (StackedAddDrawerBorder.ActualWidth > 0)
                return StackedAddDrawerBorder.ActualWidth;
            if (ActualWidth > 0)
                return ActualWidth;
            return 420;
        }

        /// <summary>
        /// With a null element, completed still runs so callers' cleanup happens. BeginAnimation
        /// replaces any animation already running on Opacity.
        /// </summary>
        private static void AnimateOpacity(UIElement element, double to, int durationMs, Action completed = null)
        {
            if (element == null)
            {
                completed?.Invoke();
                return;
            }

            var animation = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            if (completed != null)
                animation.Completed += (sender, args) => completed();

            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// Same pattern for the X offset: easeOut picks CubicEase EaseOut for slide-in and EaseIn
        /// for slide-out.
        /// </summary>
        private static void AnimateTranslateX(TranslateTransform transform, double to, int durationMs, bool easeOut, Action completed)
        {
            if (transform == null)
            {
                completed?.Invoke();
                return;
            }

            var animation = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = easeOut ? EasingMode.EaseOut : EasingMode.EaseIn }
            };

            if (completed != null)
                animation.Completed += (sender, args) => completed();

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }
}
