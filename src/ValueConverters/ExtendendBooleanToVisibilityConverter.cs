/*
 * Maps a bound bool to a Visibility. When the bool equals TriggerValue the element is hidden: as
 * Hidden when IsHidden is true, which keeps its layout space, or as Collapsed otherwise. When the
 * bool differs from TriggerValue the element is Visible. Non-bool input returns
 * DependencyProperty.UnsetValue, so the binding falls back to its FallbackValue or the property's
 * default.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public class ExtendendBooleanToVisibilityConverter : IValueConverter
    {
        public bool TriggerValue { get; set; } = false;

        public bool IsHidden { get; set; }

        private object GetVisibility(object value)
        {
            if (value is not bool flag)
            {
                return DependencyProperty.UnsetValue;
            }
            // Example: with TriggerValue left false and IsHidden false, false gives Collapsed and
            // true gives Visible. Setting TriggerValue to true swaps these two results.
            if ((flag && TriggerValue && IsHidden) || (!flag && !TriggerValue && IsHidden))
            {
                return Visibility.Hidden;
            }
            if ((flag && TriggerValue && !IsHidden) || (!flag && !TriggerValue && !IsHidden))
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetVisibility(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
