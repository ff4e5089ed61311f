/*
 * Keeps RightContent in step with the view model's SelectedAuthenicationModel, cross-fading
 * between old and new content. It listens to PropertyChanged on whichever AuthenicationViewModel
 * is the DataContext, and swaps that subscription on context change, load and unload. Each change
 * is queued on the dispatcher and passed to TransitionToContent. When the view is unloaded, the
 * content is unchanged, or nothing was shown yet, the content is set at once without a fade.
 * _isAnimating and _pendingContent merge rapid changes, so only the last target asked for during a
 * fade is applied once the fade-in finishes.
 */
using Caliburn.Micro;
using Obdavex.ViewModels.LoginStack;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Obdavex.Views.LoginStack
{
    /// <summary>
    /// AuthenicationView.xaml 的交互逻辑
    /// </summary>
    public partial class AuthenicationView : UserControl
    {
        /// <summary>
        /// Length of each half of a swap, so a full fade-out plus fade-in takes 360 ms.
        /// </summary>
        private const int TransitionDurationMs = 180;

        private AuthenicationViewModel _subscribedVm;
        private bool _isLoaded;
        private bool _isAnimating;
        /// <summary>
        /// Latest target requested while a fade is running; null means nothing is queued.
        /// </summary>
        private object _pendingContent;

        public AuthenicationView()
        {
            InitializeComponent();

            Loaded += AuthenicationView_Loaded;
            Unloaded += AuthenicationView_Unloaded;
            DataContextChanged += AuthenicationView_DataContextChanged;
        }

        private void AuthenicationView_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            // After an unload cleared the subscription, this reattaches to the current
            // DataContext; the null check avoids adding a second handler when DataContextChanged
            // already subscribed.
            if (_subscribedVm == null) SubscribeVm(DataContext as AuthenicationViewModel);
            SetContentImmediate(_subscribedVm?.SelectedAuthenicationModel);
        }

        private void AuthenicationView_Unloaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = false;
            UnsubscribeVm(_subscribedVm);
        }

        private void AuthenicationView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnsubscribeVm(e.OldValue as AuthenicationViewModel);
            SubscribeVm(e.NewValue as AuthenicationViewModel);
            SetContentImmediate(_subscribedVm?.SelectedAuthenicationModel);
        }

        private void SubscribeVm(AuthenicationViewModel vm)
        {
            if (vm == null) return;
            _subscribedVm = vm;
            _subscribedVm.PropertyChanged += Vm_PropertyChanged;
        }

        private void UnsubscribeVm(AuthenicationViewModel vm)
        {
            if (vm == null) return;
            vm.PropertyChanged -= Vm_PropertyChanged;
            // The field is cleared only when it holds this same instance, so removing an old
            // context never drops a different current subscription.
            if (ReferenceEquals(_subscribedVm, vm)) _subscribedVm = null;
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(AuthenicationViewModel.SelectedAuthenicationModel), StringComparison.Ordinal))
                return;

            // PropertyChanged 可能在 UI 线程之外触发,统一派发到 Loaded 优先级，
            // 让高优先级的属性绑定(例如 Email/Password 的 TwoWay 写回)先落地。
            Dispatcher.BeginInvoke(new Action(() =>
                TransitionToContent(_subscribedVm?.SelectedAuthenicationModel)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ================= 核心渐变切换 =================

        private void TransitionToContent(object nextContent)
        {
            if (!_isLoaded)
            {
                SetContentImmediate(nextContent);
                return;
            }

            if (_isAnimating)
            {
                // 动画期间记录最后一次目标内容，动画完成后若仍需切换则再切一次
                _pendingContent = nextContent;
                return;
            }

            // The same instance is already shown, so no fade is needed.
            if (ReferenceEquals(RightContent.Content, nextContent))
            {
                // 内容没实际变化但可能意外变透明了，确保为 1
                RightContent.Opacity = 1;
                return;
            }

            // 首次渲染/未选中时直接同步设置，不播放动画
            if (RightContent.Content == null)
            {
                SetContentImmediate(nextContent);
                return;
            }

            // Set before starting so that any change during either fade goes to _pendingContent
            // instead of starting an overlapping animation.
            _isAnimating = true;

            var fadeOut = CreateOpacityAnimation(0);
            fadeOut.Completed += (s, e) =>
            {
                // 先在透明态替换内容（视觉隐藏类型切换），再淡入
                RightContent.Content = nextContent;

                var fadeIn = CreateOpacityAnimation(1);
                fadeIn.Completed += (s2, e2) =>
                {
                    _isAnimating = false;
                    // 如果动画期间又来了新目标（快速切换），继续处理
                    if (_pendingContent != null && !ReferenceEquals(_pendingContent, RightContent.Content))
                    {
                        var pending = _pendingContent;
                        _pendingContent = null;
                        TransitionToContent(pending);
                    }
                    else
                    {
                        _pendingContent = null;
                    }
                };
                RightContent.BeginAnimation(OpacityProperty, fadeIn, HandoffBehavior.SnapshotAndReplace);
            };

            RightContent.BeginAnimation(OpacityProperty, fadeOut, HandoffBehavior.SnapshotAndReplace);
        }

        private void SetContentImmediate(object content)
        {
            // 清掉正在进行的动画，避免卡在中间态
            RightContent.BeginAnimation(OpacityProperty, null);
            RightContent.Content = content;
            // Null content leaves the presenter fully transparent; non-null content is shown at
            // full opacity with no fade.
            RightContent.Opacity = content == null ? 0 : 1;
            // Clearing both flags cancels any queued swap, so the next TransitionToContent starts
            // fresh instead of queueing.
            _pendingContent = null;
            _isAnimating = false;
        }

        private static DoubleAnimation CreateOpacityAnimation(double to)
        {
            // From is left unset, so each fade starts at the current opacity; QuadraticEase uses
            // its default EaseOut mode.
            return new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(TransitionDurationMs),
                EasingFunction = new QuadraticEase()
            };
        }
    }
}
