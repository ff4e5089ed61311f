/*
 * Lets a ScrollViewer ask its DataContext for more items as the user scrolls down near the end.
 * Setting Enable subscribes to ScrollChanged. On each downward change that brings the bottom of
 * the viewport within Threshold of the content's end, the parameterless method named by MethodName
 * is found by reflection on the DataContext and invoked. No state is kept between events, so the
 * method is called on every qualifying scroll event, not once per approach to the end.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Helpers
{
    public static class LoadMoreOnScrollBehavior
    {
        /// <summary>
        /// Only a ScrollViewer target subscribes; on other elements the property is stored but does
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached(
                "Enable",
                typeof(bool),
                typeof(LoadMoreOnScrollBehavior),
                new PropertyMetadata(false, OnEnableChanged));

        /// <summary>
        /// Distance from the end of the content, in the same units as VerticalOffset, within which
        /// a load fires. The default is 240.
        /// </summary>
        public static readonly DependencyProperty ThresholdProperty =
            DependencyProperty.RegisterAttached(
                "Threshold",
                typeof(double),
                typeof(LoadMoreOnScrollBehavior),
                new PropertyMetadata(240.0));

        /// <summary>
        /// Name of an instance method, public or non-public, that takes no parameters; an empty or
        /// blank name means nothing is called.
        /// </summary>
        public static readonly DependencyProperty MethodNameProperty =
            DependencyProperty.RegisterAttached(
                "MethodName",
                typeof(string),
                typeof(LoadMoreOnScrollBehavior),
                new PropertyMetadata(string.Empty));

        public static bool GetEnable(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableProperty);
        }

        public static void SetEnable(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableProperty, value);
        }

        public static double GetThreshold(DependencyObject obj)
        {
            return (double)obj.GetValue(ThresholdProperty);
        }

        public static void SetThreshold(DependencyObject obj, double value)
        {
            obj.SetValue(ThresholdProperty, value);
        }

        public static string GetMethodName(DependencyObject obj)
        {
            return (string)obj.GetValue(MethodNameProperty);
        }

        public static void SetMethodName(DependencyObject obj, string value)
        {
            obj.SetValue(MethodNameProperty, value);
        }

        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                scrollViewer.ScrollChanged += OnScrollChanged;
            }
            else
            {
                scrollViewer.ScrollChanged -= OnScrollChanged;
            }
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // 只在真的向下滚动时触发（防止初始渲染或向上滚动时预加载）
            if (e == null || e.VerticalChange <= 0)
            {
                return;
            }

            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            var threshold = GetThreshold(scrollViewer);
            // Example with the default 240: with ExtentHeight 2000 and ViewportHeight 600, the
            // call fires once VerticalOffset reaches 1160, because 1160 + 600 = 1760, which equals
            // 2000 − 240.
            if (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight < scrollViewer.ExtentHeight - threshold)
            {
                return;
            }

            var methodName = GetMethodName(scrollViewer);
            if (string.IsNullOrWhiteSpace(methodName))
            {
                return;
            }

            var dataContext = scrollViewer.DataContext;
            if (dataContext == null)
            {
                return;
            }

            // The try covers both the lookup and the call. An exception thrown inside the invoked
            // method reaches the catch wrapped in a TargetInvocationException and is dropped
            // there.
            try
            {
                // Only an overload with exactly zero parameters matches. Static methods are not
                // searched, because Static is not in the flags.
                var method = dataContext.GetType().GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method != null)
                {
                    method.Invoke(dataContext, null);
                }
            }
            catch
            {
                // 忽略调用异常，避免中断滚动
            }
        }
    }
}
