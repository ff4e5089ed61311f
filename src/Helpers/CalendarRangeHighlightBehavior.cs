/*
 * Declares two attached boolean flags, IsRangeInterior and IsRangeBoundary, that any
 * DependencyObject can carry. Both default to false and have no change callback, so setting them
 * only stores a value for templates, styles or triggers to read.
 */
using System.Windows;

namespace Obdavex.Helpers;

/// <summary>
/// Attached flags that let a CalendarDayButton template show whether a day lies
/// inside a selected range or on its boundary.
/// </summary>
public static class CalendarRangeHighlightBehavior
{
    /// <summary>
    /// Registered without a changed callback, so writing it does nothing beyond storing the value
    /// and updating anything bound to it.
    /// </summary>
    public static readonly DependencyProperty IsRangeInteriorProperty =
        DependencyProperty.RegisterAttached(
            "IsRangeInterior",
            typeof(bool),
            typeof(CalendarRangeHighlightBehavior),
            new PropertyMetadata(false));

    public static bool GetIsRangeInterior(DependencyObject obj) => (bool)obj.GetValue(IsRangeInteriorProperty);
    public static void SetIsRangeInterior(DependencyObject obj, bool value) => obj.SetValue(IsRangeInteriorProperty, value);

    /// <summary>
    /// Independent of IsRangeInterior: nothing here keeps the two flags exclusive, so one element
    /// can carry both as true.
    /// </summary>
    public static readonly DependencyProperty IsRangeBoundaryProperty =
        DependencyProperty.RegisterAttached(
            "IsRangeBoundary",
            typeof(bool),
            typeof(CalendarRangeHighlightBehavior),
            new PropertyMetadata(false));

    public static bool GetIsRangeBoundary(DependencyObject obj) => (bool)obj.GetValue(IsRangeBoundaryProperty);
    public static void SetIsRangeBoundary(DependencyObject obj, bool value) => obj.SetValue(IsRangeBoundaryProperty, value);
}
