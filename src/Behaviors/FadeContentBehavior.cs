/*
 * Replays a fade-in and a short upward slide each time a ContentControl's Content changes,
 * switched on through an attached Enabled property. The Content value-changed listener is attached
 * only while the control is loaded. OnEnabledChanged, OnLoaded and OnUnloaded each remove it
 * before any re-adding, so it is never registered twice.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Obdavex.Behaviors
{
    /// <summary>
    /// ContentControl uchun attached property: Content o‘zgarganda umumiy fade + yuqoriga siljish.
    /// </summary>
    public static class FadeContentBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(FadeContentBehavior),
            new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);
        public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ContentControl targets are handled, and only switching Enabled on subscribes;
            // setting it to false detaches the handler.
            if (!(d is ContentControl cc)) return;
            // Removing every handler first makes repeated sets of Enabled harmless and lets false
            // simply stop here.
            ContentDescriptor.RemoveValueChanged(cc, OnContentChanged);
            cc.Loaded -= OnLoaded;
            cc.Unloaded -= OnUnloaded;
            if (!(bool)e.NewValue) return;

            cc.Loaded += OnLoaded;
            cc.Unloaded += OnUnloaded;
            // A control that is not yet loaded gets its listener later from OnLoaded.
            if (cc.IsLoaded) ContentDescriptor.AddValueChanged(cc, OnContentChanged);
        }

        private static DependencyPropertyDescriptor ContentDescriptor =>
            DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

        private static void OnContentChanged(object sender, EventArgs e) => PlayFadeIn((ContentControl)sender);

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var cc = (ContentControl)sender;
            ContentDescriptor.RemoveValueChanged(cc, OnContentChanged);
            // Enabled is checked again because the Loaded handler can still fire after the setting
            // has changed.
            if (GetEnabled(cc)) ContentDescriptor.AddValueChanged(cc, OnContentChanged);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ContentDescriptor.RemoveValueChanged((ContentControl)sender, OnContentChanged);
        }

        private static void PlayFadeIn(ContentControl cc)
        {
            // Null content gets no animation and keeps its current opacity.
            if (cc.Content == null) return;
            // The local opacity of 0 sits under the animation; the animation holds its end value
            // of 1 once it finishes.
            cc.Opacity = 0;

            var opacityAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.18),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            var marginAnim = new ThicknessAnimation
            {
                From = new Thickness(0, 8, 0, 0),
                To = new Thickness(0),
                Duration = TimeSpan.FromSeconds(0.22),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            cc.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            cc.BeginAnimation(FrameworkElement.MarginProperty, marginAnim);
        }
    }
}
