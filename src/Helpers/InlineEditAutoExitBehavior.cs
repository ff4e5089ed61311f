/*
 * Once EndOnFocusLeftBorder is set true on an element, keyboard focus leaving that element and all
 * its descendants schedules a check 80 ms later. If focus has not come back by then, and the
 * DataContext is a PasswordVaultDynamicFieldRow whose generator is closed, the row's EndInlineEdit
 * is called. Each element keeps a CancellationTokenSource in a private attached property. Any
 * later focus-within change cancels it, which lets a quick refocus, such as opening a context menu
 * inside, keep the edit open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;

namespace Obdavex.Helpers
{
    public static class InlineEditAutoExitBehavior
    {
        public static readonly DependencyProperty EndOnFocusLeftBorderProperty =
            DependencyProperty.RegisterAttached(
                "EndOnFocusLeftBorder",
                typeof(bool),
                typeof(InlineEditAutoExitBehavior),
                new PropertyMetadata(false, OnEndOnFocusLeftBorderChanged));

        public static bool GetEndOnFocusLeftBorder(DependencyObject d)
        {
            return (bool)d.GetValue(EndOnFocusLeftBorderProperty);
        }

        public static void SetEndOnFocusLeftBorder(DependencyObject d, bool value)
        {
            d.SetValue(EndOnFocusLeftBorderProperty, value);
        }

        // Store pending exit token
        private static readonly DependencyProperty PendingExitCtsProperty =
            DependencyProperty.RegisterAttached(
                "PendingExitCts",
                typeof(CancellationTokenSource),
                typeof(InlineEditAutoExitBehavior),
                new PropertyMetadata(null));

        private static void OnEndOnFocusLeftBorderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                fe.IsKeyboardFocusWithinChanged += OnFocusWithinChanged;
            }
            else
            {
                fe.IsKeyboardFocusWithinChanged -= OnFocusWithinChanged;
            }
        }

        private static void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not FrameworkElement el)
            {
                return;
            }

            // Cancel any pending exit from a previous focus-lost event
            if (el.GetValue(PendingExitCtsProperty) is CancellationTokenSource oldCts)
            {
                oldCts.Cancel();
            }
            // Cleared before the gain/loss branch, so a focus gain leaves no pending exit behind.
            el.SetValue(PendingExitCtsProperty, null);

            if ((bool)e.NewValue)
            {
                // 获得焦点：保持编辑状态不动
                return;
            }

            // 失去焦点：延迟 80ms 检查，焦点回来时会取消本次退出。
            // 若 80ms 后焦点仍未回来，才退出编辑模式。
            var cts = new CancellationTokenSource();
            el.SetValue(PendingExitCtsProperty, cts);
            var token = cts.Token;

            // The async lambda is queued at Input priority and then waits. Task.Delay throws
            // TaskCanceledException if the token is cancelled during the wait, or before the
            // lambda starts.
            el.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await Task.Delay(80, token);
                }
                catch (TaskCanceledException)
                {
                    // If cancelled, it means focus returned (e.g. right-clicked to open context menu inside)
                    return;
                }

                // Covers a cancellation that arrives after the delay has finished but before this
                // continuation resumes.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // A DataContext of any other type ends no edit, so the timer runs out with no
                // effect.
                if (el.DataContext is Obdavex.ViewModels.HomeStack.PasswordVaultDynamicFieldRow row)
                {
                    // 密码生成器弹窗打开期间，窗口焦点可能暂时转移，
                    // 不应因此误触发退出编辑态。
                    if (row.IsGeneratorOpen)
                    {
                        return;
                    }

                    // Reached only when focus stayed outside for the whole 80 ms and no generator
                    // popup is open.
                    row.EndInlineEdit();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
