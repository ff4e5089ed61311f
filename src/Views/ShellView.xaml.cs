/*
 * Hosts the custom window chrome and the main content area inside a WPF window. Title bar drag,
 * double-click and the caption buttons change the window state, and the attached window's
 * StateChanged keeps the maximize glyph, tooltip, margin and corner radii in step. The view
 * listens to its DataContext for SelectedViewModel changes and fades ShellContentHost in after
 * each switch. The first content, authentication content, and content shown right after a splash
 * fade-out skip that fade. PlaySplashFadeOutAsync and PlaySplashFadeInAsync find a SplashAnimation
 * anywhere under the content host and await its animations, and the fade-out also sets the flag
 * that suppresses the next content fade.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Obdavex.ViewModels.LoginStack;
namespace Obdavex.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : UserControl
    {
        /// <summary>
        /// Window whose StateChanged is currently subscribed, kept so the handler is removed from
        /// that same instance on detach or when the view moves to another window.
        /// </summary>
        private Window? attachedWindow;
        /// <summary>
        /// View model whose PropertyChanged is subscribed, held so the handler is removed from the
        /// old DataContext rather than the new one.
        /// </summary>
        private System.ComponentModel.INotifyPropertyChanged? subscribedVm;
        /// <summary>
        /// False until the first FadeShellContent call, so the first content appears at full
        /// opacity without animating.
        /// </summary>
        private bool hasInitializedShellContent;
        /// <summary>
        /// Set by PlaySplashFadeOutAsync and cleared by the next FadeShellContent, so content
        /// replacing a splash that has already faded out shows at once instead of fading from zero.
        /// </summary>
        private bool skipNextContentFade;
        /// <summary>
        /// WindowSurface margin captured on attach and restored whenever the window is not
        /// maximized.
        /// </summary>
        private Thickness normalWindowMargin;

        public ShellView()
        {
            InitializeComponent();
            Loaded += ShellView_Loaded;
            Unloaded += ShellView_Unloaded;
            DataContextChanged += ShellView_DataContextChanged;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses with any other button are
            // ignored.
            if (e.ChangedButton != MouseButton.Left)
                return;

            var window = Window.GetWindow(this);

            if (window is null)
                return;

            // A double click toggles the window state, and the return keeps the second press from
            // also starting a drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore(window);
                return;
            }

            // A press on a maximized title bar first restores the window, so the drag moves a
            // normal-size window.
            if (window.WindowState == WindowState.Maximized)
                ToggleMaximizeRestore(window);

            window.DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window is not null)
                window.WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window is null)
                return;

            ToggleMaximizeRestore(window);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void ShellView_Loaded(object sender, RoutedEventArgs e)
        {
            AttachToWindow();
            UpdateMaximizeRestoreButton();
            FadeShellContent();
        }

        private void ShellView_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachFromWindow();
            UnsubscribeVm();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old DataContext to the new one; a
        /// DataContext that doesn't implement INotifyPropertyChanged leaves the view unsubscribed.
        /// </summary>
        private void ShellView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnsubscribeVm();
            SubscribeVm(e.NewValue as System.ComponentModel.INotifyPropertyChanged);
        }

        private void SubscribeVm(System.ComponentModel.INotifyPropertyChanged? vm)
        {
            if (vm is null) return;
            subscribedVm = vm;
            subscribedVm.PropertyChanged += Vm_PropertyChanged;
        }

        private void UnsubscribeVm()
        {
            if (subscribedVm is null) return;
            subscribedVm.PropertyChanged -= Vm_PropertyChanged;
            subscribedVm = null;
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of SelectedViewModel, matched by exact ordinal name, triggers a fade.
            if (!string.Equals(e.PropertyName, nameof(Obdavex.ViewModels.ShellViewModel.SelectedViewModel), StringComparison.Ordinal))
                return;

            // Deferred at Loaded priority, which the dispatcher runs after queued binding and
            // layout work, so FadeShellContent inspects the host after it has taken the new
            // content.
            Dispatcher.BeginInvoke(new Action(FadeShellContent), DispatcherPriority.Loaded);
        }

        private void FadeShellContent()
        {
            if (ShellContentHost is null)
                return;

            // Removing any running opacity animation lets the direct Opacity assignments below
            // take effect instead of being overridden by an animated value.
            ShellContentHost.BeginAnimation(OpacityProperty, null);

            if (skipNextContentFade)
            {
                skipNextContentFade = false;
                hasInitializedShellContent = true;
                ShellContentHost.Opacity = 1;
                return;
            }

            // Authentication content is shown at full opacity with no fade, and it also counts as
            // the first content.
            if (ShellContentHost.Content is AuthenicationViewModel)
            {
                hasInitializedShellContent = true;
                ShellContentHost.Opacity = 1;
                return;
            }

            if (!hasInitializedShellContent)
            {
                hasInitializedShellContent = true;
                ShellContentHost.Opacity = 1;
                return;
            }

            // Example: switching pages after the first load drops opacity to 0, then ramps it back
            // to 1 over 90 ms.
            ShellContentHost.Opacity = 0;
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(90),
                EasingFunction = new QuadraticEase()
            };

            ShellContentHost.BeginAnimation(OpacityProperty, animation);
        }

        public async Task PlaySplashFadeOutAsync()
        {
            // The flag is set before awaiting, so the content that replaces the splash appears
            // immediately; with no splash in the tree nothing changes.
            var splash = FindDescendant<SplashAnimation>(ShellContentHost);
            if (splash is not null)
            {
                skipNextContentFade = true;
                await splash.PlayDisappearAnimationAsync();
            }
        }

        public async Task PlaySplashFadeInAsync()
        {
            var splash = FindDescendant<SplashAnimation>(ShellContentHost);
            if (splash is not null)
            {
                await splash.PlayAppearAnimationAsync();
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that tests each child before its own subtree and
        /// returns the first match in child order; a null root or no match yields null.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null)
                return default;

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                    return match;

                var nested = FindDescendant<T>(child);
                if (nested is not null)
                    return nested;
            }

            return default;
        }

        private void AttachToWindow()
        {
            var window = Window.GetWindow(this);

            // Attaching again to the same window does nothing, so repeated Loaded events don't add
            // duplicate StateChanged handlers.
            if (window is null || ReferenceEquals(window, attachedWindow))
                return;

            // Releases any previous window before subscribing to the new one.
            DetachFromWindow();
            attachedWindow = window;
            attachedWindow.StateChanged += AttachedWindow_StateChanged;
            // The margin is read before UpdateWindowChromeLayout can change it, so the saved value
            // is the margin in place at attach time.
            normalWindowMargin = WindowSurface?.Margin ?? new Thickness();
            UpdateWindowChromeLayout();
        }

        private void DetachFromWindow()
        {
            if (attachedWindow is null)
                return;

            attachedWindow.StateChanged -= AttachedWindow_StateChanged;
            attachedWindow = null;
        }

        private void AttachedWindow_StateChanged(object? sender, EventArgs e)
        {
            UpdateMaximizeRestoreButton();
            UpdateWindowChromeLayout();
        }

        private void ToggleMaximizeRestore(Window window)
        {
            var isMaximized = window.WindowState == WindowState.Maximized;
            window.WindowState = isMaximized ? WindowState.Normal : WindowState.Maximized;
            UpdateMaximizeRestoreButton();
        }

        private void UpdateMaximizeRestoreButton()
        {
            // When no window is found, isMaximized is false and the maximize state is shown.
            var window = attachedWindow ?? Window.GetWindow(this);
            var isMaximized = window?.WindowState == WindowState.Maximized;

            // One of two glyph strings is chosen by window state, and the tooltip text switches
            // with it.
            MaximizeRestoreButton.Content = isMaximized ? "\uE923" : "\uE922";

            if (MaximizeRestoreButton.ToolTip is ToolTip tooltip)
                tooltip.Content = isMaximized ? "Restore Down" : "Maximize";
        }

        private void UpdateWindowChromeLayout()
        {
            var window = attachedWindow ?? Window.GetWindow(this);
            if (window is null || WindowSurface is null || TitleBarBorder is null || ContentBorder is null)
                return;

            var isMaximized = window.WindowState == WindowState.Maximized;
            var targetMargin = isMaximized ? GetMaximizedInsets() : normalWindowMargin;

            WindowSurface.Margin = targetMargin;
            // In the normal state the title bar's top corners and the content's bottom corners are
            // rounded by 22, so the two borders together form one rounded rectangle; when
            // maximized, all corners are square and the inset is zero on every side.
            TitleBarBorder.CornerRadius = isMaximized ? new CornerRadius(0) : new CornerRadius(22, 22, 0, 0);
            ContentBorder.CornerRadius = isMaximized ? new CornerRadius(0) : new CornerRadius(0, 0, 22, 22);
        }

        private static Thickness GetMaximizedInsets()
        {
            return new Thickness(0);
        }
    }
}
