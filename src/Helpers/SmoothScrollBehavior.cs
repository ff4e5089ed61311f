/*
 * Replaces the ScrollViewer's stepped mouse-wheel scrolling with a 220 ms cubic ease-out
 * animation. Wheel events reach HandleMouseWheel in one of two ways: per element through the
 * IsEnabled attached property, or for every ScrollViewer once RegisterGlobal installs class
 * handlers. The animation drives the private AnimatedVerticalOffset attached property, whose
 * change callback passes each value to ScrollToVerticalOffset. The static TargetOffsets dictionary
 * remembers where each viewer is heading, so quick successive notches add up from that target
 * instead of from the lagging current offset. Unloading or disabling stops the animation and drops
 * the viewer's entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obdavex.Helpers
{
    public static class SmoothScrollBehavior
    {
        /// <summary>
        /// Delta of one standard wheel notch. A notch scrolls one ScrollStep, and larger deltas
        /// scale in proportion.
        /// </summary>
        private const double DefaultWheelDelta = 120d;
        /// <summary>
        /// Also acts as the "not customised" marker: ResolveScrollStep treats any step within 0.01
        /// of 72 as unset and keeps looking further up.
        /// </summary>
        private const double DefaultScrollStep = 72d;

        /// <summary>
        /// Keyed by viewer instance and shared by all viewers. An entry is removed on Unloaded or
        /// when IsEnabled turns false, and until then the dictionary keeps that viewer referenced.
        /// </summary>
        private static readonly Dictionary<ScrollViewer, double> TargetOffsets = new Dictionary<ScrollViewer, double>();

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

        public static readonly DependencyProperty ScrollStepProperty = DependencyProperty.RegisterAttached(
            "ScrollStep",
            typeof(double),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(DefaultScrollStep));

        /// <summary>
        /// When this is true on a viewer or any of its ancestors, ShouldIgnore makes wheel events
        /// fall through to the default scrolling.
        /// </summary>
        public static readonly DependencyProperty DisableSmoothScrollProperty = DependencyProperty.RegisterAttached(
            "DisableSmoothScroll",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false));

        /// <summary>
        /// Exists only as an animation target; the change callback is what actually moves the
        /// viewer.
        /// </summary>
        private static readonly DependencyProperty AnimatedVerticalOffsetProperty = DependencyProperty.RegisterAttached(
            "AnimatedVerticalOffset",
            typeof(double),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(0d, OnAnimatedVerticalOffsetChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        public static double GetScrollStep(DependencyObject obj)
        {
            return (double)obj.GetValue(ScrollStepProperty);
        }

        public static void SetScrollStep(DependencyObject obj, double value)
        {
            obj.SetValue(ScrollStepProperty, value);
        }

        public static bool GetDisableSmoothScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(DisableSmoothScrollProperty);
        }

        public static void SetDisableSmoothScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(DisableSmoothScrollProperty, value);
        }

        private static double GetAnimatedVerticalOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(AnimatedVerticalOffsetProperty);
        }

        private static void SetAnimatedVerticalOffset(DependencyObject obj, double value)
        {
            obj.SetValue(AnimatedVerticalOffsetProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                // 初始化平滑滚动的目标偏移量与附加属性，确保首次动画有起点值
                SetAnimatedVerticalOffset(scrollViewer, scrollViewer.VerticalOffset);
                scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
                scrollViewer.Unloaded += ScrollViewer_Unloaded;
            }
            else
            {
                scrollViewer.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
                scrollViewer.Unloaded -= ScrollViewer_Unloaded;
                // Passing null removes any animation clock, so no later tick scrolls a viewer
                // whose behaviour was switched off.
                scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, null);
                TargetOffsets.Remove(scrollViewer);
            }
        }

        /// <summary>
        /// Repeat calls return early, so the three class handlers are added only once, and they
        /// then apply to every ScrollViewer, whether or not it set IsEnabled.
        /// </summary>
        public static void RegisterGlobal()
        {
            if (_globalRegistered)
            {
                return;
            }

            EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent, new RoutedEventHandler(GlobalScrollViewer_Loaded));
            EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.UnloadedEvent, new RoutedEventHandler(GlobalScrollViewer_Unloaded));
            EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(GlobalScrollViewer_PreviewMouseWheel));

            _globalRegistered = true;
        }

        private static void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, null);
            TargetOffsets.Remove(scrollViewer);
        }

        private static void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            HandleMouseWheel(sender as ScrollViewer, e);
        }

        private static bool _globalRegistered;

        /// <summary>
        /// Only seeds AnimatedVerticalOffset with the current offset; viewers that ShouldIgnore
        /// rejects are left untouched.
        /// </summary>
        private static void GlobalScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            if (ShouldIgnore(scrollViewer))
            {
                return;
            }

            // 全局注册后，不需要手动监听 PreviewMouseWheel
            SetAnimatedVerticalOffset(scrollViewer, scrollViewer.VerticalOffset);
        }

        private static void GlobalScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, null);
            TargetOffsets.Remove(scrollViewer);
        }

        private static void GlobalScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            HandleMouseWheel(sender as ScrollViewer, e);
        }

        private static void HandleMouseWheel(ScrollViewer scrollViewer, MouseWheelEventArgs e)
        {
            if (scrollViewer == null || e == null)
            {
                return;
            }

            if (ShouldIgnore(scrollViewer))
            {
                return;
            }

            // 只有离事件源最近的 ScrollViewer 是当前 ScrollViewer 时才处理
            var closestScrollViewer = FindClosestScrollViewer(e.OriginalSource);
            if (closestScrollViewer != null && !ReferenceEquals(closestScrollViewer, scrollViewer))
            {
                // 事件来自子级的 ScrollViewer（比如 DataGrid 内部）时忽略
                return;
            }

            // When the content fits and there is nothing to scroll, the event is left unhandled
            // for other handlers.
            if (scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            double currentOffset = scrollViewer.VerticalOffset;
            // The viewer counts as animating while the animated value is 0.5 or more away from the
            // stored target; the next step is then measured from that target. Example: three fast
            // notches of 72 from offset 0 aim at 72, 144 and then 216, instead of stacking on a
            // partly moved offset.
            bool animating = TargetOffsets.ContainsKey(scrollViewer) && Math.Abs(GetAnimatedVerticalOffset(scrollViewer) - TargetOffsets[scrollViewer]) >= 0.5;
            double currentTarget = animating ? TargetOffsets[scrollViewer] : currentOffset;
            bool scrollUp = e.Delta > 0;
            bool scrollDown = e.Delta < 0;

            double upperBound = 0d;
            double lowerBound = scrollViewer.ScrollableHeight;
            // An edge counts as reached only when both the real offset and the pending target are
            // within 0.5 of it.
            bool atTop = currentOffset <= upperBound + 0.5d && currentTarget <= upperBound + 0.5d;
            bool atBottom = currentOffset >= lowerBound - 0.5d && currentTarget >= lowerBound - 0.5d;

            // A wheel toward an edge that is already reached stops any animation, pins the
            // animated value to the edge and marks the event handled, so the default wheel
            // scrolling is not applied either.
            if ((scrollUp && atTop) || (scrollDown && atBottom))
            {
                double snapTarget = scrollUp ? upperBound : lowerBound;
                TargetOffsets[scrollViewer] = snapTarget;

                scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, null);
                SetAnimatedVerticalOffset(scrollViewer, snapTarget);

                e.Handled = true;
                return;
            }

            double scrollStep = ResolveScrollStep(scrollViewer);
            if (scrollStep <= 0)
            {
                scrollStep = DefaultScrollStep;
            }

            // Example: a step of 72 with Delta −120 gives 72 × 120/120 = 72, and Delta −240 gives
            // 144. A fine Delta of −10 gives 6, which is raised to the minimum of 16.
            double wheelMultiplier = Math.Max(16d, scrollStep * (Math.Abs(e.Delta) / DefaultWheelDelta));
            // A negative Delta (wheel toward the user) increases the offset, moving the content
            // down.
            double tentativeTarget = currentTarget - Math.Sign(e.Delta) * wheelMultiplier;
            // Clamped to the range 0 to ScrollableHeight.
            tentativeTarget = Math.Max(upperBound, Math.Min(lowerBound, tentativeTarget));

            double delta = tentativeTarget - currentTarget;

            // A move of less than 0.1 left after clamping is swallowed without starting an
            // animation.
            if (Math.Abs(delta) < 0.1)
            {
                e.Handled = true;
                return;
            }

            TargetOffsets[scrollViewer] = tentativeTarget;

            // Resyncs when the animated value has drifted more than 0.5 from the real offset, for
            // example after a scrollbar drag. When not animating, a finished animation may still
            // hold its end value, because HoldEnd is the default fill, so it is cleared first to
            // let the set value take effect. A running animation is left alone here and replaced
            // below.
            bool hasAttached = Math.Abs(GetAnimatedVerticalOffset(scrollViewer) - currentOffset) <= 0.5;
            if (!hasAttached)
            {
                if (!animating)
                {
                    scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, null);
                }
                SetAnimatedVerticalOffset(scrollViewer, currentOffset);
            }

            // From is the current animated value, so a notch given mid-animation continues from
            // where the scroll is now rather than jumping.
            DoubleAnimation animation = new DoubleAnimation
            {
                From = GetAnimatedVerticalOffset(scrollViewer),
                To = tentativeTarget,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // SnapshotAndReplace freezes the running value and starts the new animation from that
            // point.
            scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, animation, HandoffBehavior.SnapshotAndReplace);

            e.Handled = true;
        }

        /// <summary>
        /// Runs on every animation tick and on every direct set, and forwards each value to the
        /// viewer.
        /// </summary>
        private static void OnAnimatedVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer)
            {
                return;
            }

            double newOffset = (double)e.NewValue;
            scrollViewer.ScrollToVerticalOffset(newOffset);

            // Once within 0.5 of the target, the exact target is written as the local value, so
            // the base value matches the destination.
            if (TargetOffsets.ContainsKey(scrollViewer) && Math.Abs(TargetOffsets[scrollViewer] - newOffset) < 0.5)
            {
                SetAnimatedVerticalOffset(scrollViewer, TargetOffsets[scrollViewer]);
            }
        }
        /// <summary>
        /// Returns true for a null viewer, for viewers opted out by name, by templated parent or by
        /// DisableSmoothScroll on themselves or any ancestor. Ignored viewers keep their default
        /// wheel handling.
        /// </summary>
        private static bool ShouldIgnore(ScrollViewer scrollViewer)
        {
            if (scrollViewer == null)
            {
                return true;
            }

            // 显式带有 DisableSmoothScroll 属性的始终忽略
            if (GetDisableSmoothScroll(scrollViewer))
            {
                return true;
            }

            // 名为 PART_ContentHost 的滚动区域直接忽略
            if (string.Equals(scrollViewer.Name, "PART_ContentHost", StringComparison.Ordinal))
            {
                return true;
            }

            // 跳过 TextBox/RichTextBox/PasswordBox 的内部 ScrollViewer，因为我们想要原生光标随行为
            var parent = scrollViewer.TemplatedParent as DependencyObject;
            if (parent is TextBoxBase || parent is PasswordBox)
            {
                return true;
            }

            // 如果有任何祖先打开了 DisableSmoothScroll
            return FindAncestorWithDisabledSmoothScroll(scrollViewer) != null;
        }

        /// <summary>
        /// Picks the first ScrollStep that differs from the 72 default, in this order: the viewer's
        /// own, then its templated parent's, then that of the nearest visual or content ancestor.
        /// If all are default it returns 72. Because 72 counts as unset, setting exactly 72 on an
        /// inner element cannot override a custom value set further up.
        /// </summary>
        private static double ResolveScrollStep(ScrollViewer scrollViewer)
        {
            if (scrollViewer == null)
            {
                return DefaultScrollStep;
            }

            double direct = GetScrollStep(scrollViewer);
            if (Math.Abs(direct - DefaultScrollStep) > 0.01)
            {
                return direct;
            }

            var parent = scrollViewer.TemplatedParent as DependencyObject;
            if (parent != null)
            {
                double candidate = GetScrollStep(parent);
                if (Math.Abs(candidate - DefaultScrollStep) > 0.01)
                {
                    return candidate;
                }
            }

            var ancestor = FindAncestorWithCustomScrollStep(scrollViewer);
            if (ancestor != null)
            {
                return GetScrollStep(ancestor);
            }

            return direct;
        }

        /// <summary>
        /// Moves to the visual parent for Visual or Visual3D nodes and to Parent for
        /// FrameworkContentElement nodes. Any other DependencyObject ends the walk with null.
        /// </summary>
        private static DependencyObject FindAncestorWithCustomScrollStep(DependencyObject source)
        {
            var current = source;

            while (current != null)
            {
                double step = GetScrollStep(current);
                if (Math.Abs(step - DefaultScrollStep) > 0.01)
                {
                    return current;
                }

                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                {
                    current = VisualTreeHelper.GetParent(current);
                    continue;
                }

                if (current is FrameworkContentElement fce)
                {
                    current = fce.Parent;
                    continue;
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// Uses the same parent rules as FindAncestorWithCustomScrollStep, stopping at the first
        /// node whose DisableSmoothScroll is true.
        /// </summary>
        private static DependencyObject FindAncestorWithDisabledSmoothScroll(DependencyObject source)
        {
            var current = source;

            while (current != null)
            {
                if (GetDisableSmoothScroll(current))
                {
                    return current;
                }

                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                {
                    current = VisualTreeHelper.GetParent(current);
                    continue;
                }

                if (current is FrameworkContentElement fce)
                {
                    current = fce.Parent;
                    continue;
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// Starts from the wheel event's OriginalSource; the FrameworkContentElement step lets the
        /// walk continue up from a content element. Returns null when the source is not a
        /// DependencyObject or no ScrollViewer is found above it.
        /// </summary>
        private static ScrollViewer FindClosestScrollViewer(object source)
        {
            var current = source as DependencyObject;

            while (current != null)
            {
                if (current is ScrollViewer sv)
                {
                    return sv;
                }

                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                {
                    current = VisualTreeHelper.GetParent(current);
                    continue;
                }

                if (current is FrameworkContentElement fce)
                {
                    current = fce.Parent;
                    continue;
                }

                break;
            }

            return null;
        }
    }
}
