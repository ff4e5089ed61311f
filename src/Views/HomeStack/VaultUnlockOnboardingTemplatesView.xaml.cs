/*
 * Drives the onboarding templates page: a row of category selector buttons with a sliding
 * highlight pill, and page-level wheel scrolling. The selector view model comes from the
 * DataContext, either directly or through VaultUnlockViewModel.OnboardingTemplatesVm. Load,
 * resize, data context changes, button clicks and relevant property changes all request one
 * dispatcher pass. That pass measures labels to decide how many categories fit beside the template
 * button and a More button, reports the count to the view model, then moves the pill onto the
 * selected button. Two flags merge bursts of requests into a single pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Linq;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockOnboardingTemplatesView : UserControl
{
    /// <summary>
    /// Selector view model with a subscribed PropertyChanged handler; it is replaced on every
    /// attach.
    /// </summary>
    private VaultUnlockOnboardingTemplatesViewModel? _selectorVm;
    /// <summary>
    /// True while a pass is queued; further requests can only raise the animation flag.
    /// </summary>
    private bool _selectorPillUpdateScheduled;
    /// <summary>
    /// Accumulates across merged requests: if any request in a batch asked for animation, the pass
    /// animates.
    /// </summary>
    private bool _animateScheduledSelectorPillUpdate;

    public VaultUnlockOnboardingTemplatesView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnSizeChanged;
        // handledEventsToo is true, so the page still scrolls when a descendant has already marked
        // the wheel event handled.
        AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel), true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachSelectorViewModel();
        ScheduleSelectorPillUpdate(animated: false);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachSelectorViewModel();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachSelectorViewModel();
        ScheduleSelectorPillUpdate(animated: false);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleSelectorPillUpdate(animated: false);
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With nothing to scroll, the event is left unhandled for other elements.
        if (OnboardingPageScrollViewer is not { ScrollableHeight: > 0 })
        {
            return;
        }

        // Delta -120 at offset 0 gives 120, which scrolls down.
        OnboardingPageScrollViewer.ScrollToVerticalOffset(OnboardingPageScrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void AttachSelectorViewModel()
    {
        // Detaching first means repeated Loaded or DataContextChanged events never leave a double
        // subscription.
        DetachSelectorViewModel();
        // Falls back to the DataContext itself; if neither cast works, nothing is subscribed and
        // later passes treat the selection as index 0.
        _selectorVm = (DataContext as VaultUnlockViewModel)?.OnboardingTemplatesVm ??
                      DataContext as VaultUnlockOnboardingTemplatesViewModel;
        if (_selectorVm != null)
        {
            _selectorVm.PropertyChanged += OnSelectorVmPropertyChanged;
        }
    }

    private void DetachSelectorViewModel()
    {
        if (_selectorVm != null)
        {
            _selectorVm.PropertyChanged -= OnSelectorVmPropertyChanged;
        }
        _selectorVm = null;
    }

    private void OnSelectorVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change which buttons exist or which one is selected; other
        // notifications do not move the pill.
        if (string.Equals(e.PropertyName, nameof(VaultUnlockOnboardingTemplatesViewModel.SelectedSelectorIndex), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(VaultUnlockOnboardingTemplatesViewModel.IsTemplateSelectionActive), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(VaultUnlockOnboardingTemplatesViewModel.PrimaryCategories), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(VaultUnlockOnboardingTemplatesViewModel.HasOverflowCategories), StringComparison.Ordinal))
        {
            ScheduleSelectorPillUpdate(animated: true);
        }
    }

    private void SelectorPillButton_Click(object sender, RoutedEventArgs e)
    {
        ScheduleSelectorPillUpdate(animated: true);
    }

    private void MoreSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OverflowTypePopup.IsOpen = !OverflowTypePopup.IsOpen;
    }

    private void OverflowTypeButton_Click(object sender, RoutedEventArgs e)
    {
        OverflowTypePopup.IsOpen = false;
        // Popup buttons carry their category as DataContext; the popup closes even when no
        // category matches.
        if (sender is Button { DataContext: VaultUnlockOnboardingTypeTabViewModel category } &&
            _selectorVm != null)
        {
            _selectorVm.SelectCategory(category);
        }

        ScheduleSelectorPillUpdate(animated: true);
    }

    private void ScheduleSelectorPillUpdate(bool animated)
    {
        _animateScheduledSelectorPillUpdate |= animated;

        if (_selectorPillUpdateScheduled)
        {
            return;
        }

        _selectorPillUpdateScheduled = true;
        // Loaded priority runs after pending layout, so widths and button positions already
        // reflect the new state.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                UpdateVisibleCategoryCount();
                UpdateSelectorPill(_animateScheduledSelectorPillUpdate);
            }
            finally
            {
                // Resetting in finally means an exception cannot leave the scheduled flag stuck
                // true, which would drop every later request.
                _animateScheduledSelectorPillUpdate = false;
                _selectorPillUpdateScheduled = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateVisibleCategoryCount()
    {
        // Before the first layout pass the width is 0, and the previous count is kept.
        if (_selectorVm == null || SelectorPillHost == null || SelectorPillHost.ActualWidth <= 0)
        {
            return;
        }

        var categories = _selectorVm.Categories.Where(category => category != null).ToList();
        if (categories.Count == 0)
        {
            _selectorVm.SetPrimaryCategoryCount(0);
            return;
        }

        var available = SelectorPillHost.ActualWidth;
        var templateWidth = MeasureSelectorLabel(_selectorVm.AddFromTemplateText);
        var widths = categories
            .Select(category => MeasureSelectorLabel(category.DisplayName))
            .ToList();

        // With available 400, template 120 and category widths 100 and 110, the total is 330, so
        // all categories stay visible and no More button space is reserved.
        if (templateWidth + widths.Sum() <= available)
        {
            _selectorVm.SetPrimaryCategoryCount(categories.Count);
            return;
        }

        // Space for the More button: its label width plus a fixed extra allowance.
        var moreWidth = MeasureSelectorLabel("More") + (14d + 2d) + 6d + 4d;
        // Clamped to 0 so a very narrow host yields zero visible categories instead of a negative
        // limit.
        var limit = Math.Max(0, available - templateWidth - moreWidth);
        var used = 0d;
        var visibleCount = 0;
        // Categories are taken greedily in order until one does not fit. With limit 200 and widths
        // 90, 120, 50, only the first fits because 210 exceeds 200; the narrower third one is not
        // tried.
        foreach (var width in widths)
        {
            if (used + width > limit)
            {
                break;
            }

            used += width;
            visibleCount++;
        }

        _selectorVm.SetPrimaryCategoryCount(visibleCount);
    }

    private double MeasureSelectorLabel(string label)
    {
        // An off-screen TextBlock is measured with the FontSemi resource at size 13; the result is
        // the ceiling of the text width plus 28.
        var textBlock = new TextBlock
        {
            Text = label ?? string.Empty,
            FontFamily = (FontFamily)FindResource("FontSemi"),
            FontSize = 13
        };
        textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(textBlock.DesiredSize.Width) + 14d + 14d;
    }

    private void UpdateSelectorPill(bool animated)
    {
        // Positions are only valid once the control is in a laid-out tree.
        if (!IsLoaded || SelectorPillHost == null || SelectorPillSlider == null || SelectorPillSliderTransform == null)
        {
            return;
        }

        // Without a view model, the template button at index 0 is targeted.
        var selectorButton = FindSelectorButton(_selectorVm?.SelectedSelectorIndex ?? 0);
        if (selectorButton == null || selectorButton.ActualWidth <= 0)
        {
            return;
        }

        // The button's left edge in SelectorPillHost coordinates becomes the pill's X offset.
        var targetLocation = selectorButton.TransformToAncestor(SelectorPillHost)
            .Transform(new System.Windows.Point(0, 0));
        var targetX = targetLocation.X;
        var targetWidth = selectorButton.ActualWidth;

        // Without animation, any held animation is cleared first so the local values set
        // directly here take effect.
        if (!animated)
        {
            SelectorPillSlider.BeginAnimation(FrameworkElement.WidthProperty, null);
            SelectorPillSliderTransform.BeginAnimation(TranslateTransform.XProperty, null);
            SelectorPillSlider.Width = targetWidth;
            SelectorPillSliderTransform.X = targetX;
            return;
        }

        // Each animation sets only To, so it starts from the current animated value and a retarget
        // during a slide continues smoothly. The final value is held, which is why the
        // non-animated path clears the animations first.
        var duration = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var widthAnimation = new DoubleAnimation
        {
            To = targetWidth,
            Duration = duration,
            EasingFunction = ease
        };
        var xAnimation = new DoubleAnimation
        {
            To = targetX,
            Duration = duration,
            EasingFunction = ease
        };

        SelectorPillSlider.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
        SelectorPillSliderTransform.BeginAnimation(TranslateTransform.XProperty, xAnimation);
    }

    private Button? FindSelectorButton(int selectorIndex)
    {
        // Index 0 always means the template button.
        if (selectorIndex == 0)
        {
            return TemplateSelectorButton;
        }

        // Whenever an overflow category is selected, the pill sits on More, whatever the index.
        if (_selectorVm?.IsOverflowCategorySelected == true)
        {
            return MoreSelectorButton;
        }

        return FindSelectorButtonByTag(CategorySelectorItemsControl, selectorIndex);
    }

    /// <summary>
    /// Depth-first search for a Button whose Tag is either a boxed int equal to the index or any
    /// value whose text parses to it, so Tag "3" matches index 3.
    /// </summary>
    private static Button? FindSelectorButtonByTag(DependencyObject? parent, int selectorIndex)
    {
        if (parent == null)
        {
            return null;
        }

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button button)
            {
                if (button.Tag is int tagInt && tagInt == selectorIndex ||
                    button.Tag != null && int.TryParse(button.Tag.ToString(), out var tagText) && tagText == selectorIndex)
                {
                    return button;
                }
            }

            var nested = FindSelectorButtonByTag(child, selectorIndex);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
