/*
 * Runs a standalone splash window from its Loaded handler: it fades the window in, plays the
 * logo's appear animation, holds, plays the disappear animation, fades the window out over 350 ms
 * and closes itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Obdavex.Views
{
    /// <summary>
    /// Interaction logic for SplashView.xaml
    /// </summary>
    public partial class SplashView : Window
    {
        private const int FadeDurationMs = 350;
        private const int SplashHoldDurationMs = 10000;

        public SplashView()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await FadeWindowAsync(1);

            if (SplashAnimationControl is not null)
                await SplashAnimationControl.PlayAppearAnimationAsync();

            // Example: 10000 − 1000 leaves a 9000 ms hold after the appear animation finishes;
            // Math.Max keeps the delay from going negative if the hold constant drops below 1000.
            var remainingVisibleDuration = Math.Max(0, SplashHoldDurationMs - 1000);
            await Task.Delay(remainingVisibleDuration);

            if (SplashAnimationControl is not null)
                await SplashAnimationControl.PlayDisappearAnimationAsync();

            await FadeWindowAsync(0);
            Close();
        }

        private void SplashAnimation_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private Task FadeWindowAsync(double targetOpacity)
        {
            var completionSource = new TaskCompletionSource<bool>();
            // With no From value, the fade starts from the window's current opacity.
            var animation = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = TimeSpan.FromMilliseconds(FadeDurationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Writes the end opacity as the base value and completes the awaited task.
            animation.Completed += (_, _) =>
            {
                Opacity = targetOpacity;
                completionSource.TrySetResult(true);
            };

            BeginAnimation(OpacityProperty, animation);
            return completionSource.Task;
        }
    }
}
