/*
 * Animates a logo container's opacity and scale together, starting hidden at 0.94 scale. The
 * appear call brings it to full opacity and scale, and the disappear call returns it to 0 opacity
 * at 0.94, each over 500 ms. Both return a task that completes when the opacity animation
 * finishes. On Loaded the control plays its own appear animation unless a caller has already
 * started one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obdavex.Views;

/// <summary>
/// Interaction logic for SplashAnimation.xaml
/// </summary>
public partial class SplashAnimation : UserControl
{
    private const int LogoFadeDurationMs = 500;
    /// <summary>
    /// Set by PlayAppearAnimationAsync so the Loaded handler doesn't replay the appear after a
    /// caller has started it.
    /// </summary>
    private bool hasPlayedInitialAppear;

    public SplashAnimation()
    {
        InitializeComponent();
        ResetLogoState();
        Loaded += SplashAnimation_Loaded;
    }

    public Task PlayAppearAnimationAsync()
    {
        hasPlayedInitialAppear = true;
        return AnimateLogoAsync(1d, 1d);
    }

    public Task PlayDisappearAnimationAsync()
    {
        return AnimateLogoAsync(0d, 0.94d);
    }

    private Task AnimateLogoAsync(double targetOpacity, double targetScale)
    {
        var completionSource = new TaskCompletionSource<bool>();
        // From values are read from the current, possibly animated values, and SnapshotAndReplace
        // continues from that snapshot, so a call that interrupts a running animation carries on
        // from where the logo is instead of jumping.
        var opacityAnimation = new DoubleAnimation
        {
            From = LogoContainer.Opacity,
            To = targetOpacity,
            Duration = TimeSpan.FromMilliseconds(LogoFadeDurationMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleTransform = EnsureScaleTransform();
        var scaleXAnimation = new DoubleAnimation
        {
            From = scaleTransform.ScaleX,
            To = targetScale,
            Duration = TimeSpan.FromMilliseconds(LogoFadeDurationMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleYAnimation = new DoubleAnimation
        {
            From = scaleTransform.ScaleY,
            To = targetScale,
            Duration = TimeSpan.FromMilliseconds(LogoFadeDurationMs),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        // Only the opacity animation signals completion; all three share duration and easing, so
        // the scale finishes at the same moment. The end values are also written as base values
        // before the task completes.
        opacityAnimation.Completed += (_, _) =>
        {
            LogoContainer.Opacity = targetOpacity;
            scaleTransform.ScaleX = targetScale;
            scaleTransform.ScaleY = targetScale;
            completionSource.TrySetResult(true);
        };

        LogoContainer.BeginAnimation(OpacityProperty, opacityAnimation, HandoffBehavior.SnapshotAndReplace);
        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation, HandoffBehavior.SnapshotAndReplace);
        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation, HandoffBehavior.SnapshotAndReplace);

        return completionSource.Task;
    }

    private void ResetLogoState()
    {
        LogoContainer.Opacity = 0;
        var scaleTransform = EnsureScaleTransform();
        scaleTransform.ScaleX = 0.94d;
        scaleTransform.ScaleY = 0.94d;
    }

    private ScaleTransform EnsureScaleTransform()
    {
        // An existing ScaleTransform on LogoContainer is reused; any other render transform is
        // replaced by a new one at 0.94.
        if (LogoContainer.RenderTransform is ScaleTransform existingTransform)
            return existingTransform;

        var transform = new ScaleTransform(0.94d, 0.94d);
        LogoContainer.RenderTransform = transform;
        return transform;
    }

    private async void SplashAnimation_Loaded(object sender, RoutedEventArgs e)
    {
        if (hasPlayedInitialAppear)
            return;

        await PlayAppearAnimationAsync();
    }
}
