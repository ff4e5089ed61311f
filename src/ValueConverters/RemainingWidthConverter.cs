/*
 * Returns the width left after subtracting a reserved width and an optional extra reserve from a
 * total, never below zero.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class RemainingWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 2 || values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue)
        {
            return 0D;
        }

        // Values pass through an invariant string, so any numeric type or numeric string is
        // accepted; an unset or unparseable value gives 0.
        if (!double.TryParse(System.Convert.ToString(values[0], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double totalWidth))
        {
            return 0D;
        }

        if (!double.TryParse(System.Convert.ToString(values[1], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double reservedWidth))
        {
            return 0D;
        }

        // A missing or unparseable parameter leaves extraReserve at 0; e.g. 800, 200 and "16" give
        // 584.
        double.TryParse(System.Convert.ToString(parameter, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double extraReserve);
        return Math.Max(0D, totalWidth - reservedWidth - extraReserve);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
