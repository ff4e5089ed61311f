/*
 * Splits the available width into three equal item widths after a fixed 26-unit total gap, e.g.
 * 326 gives 100. A non-double width, or one of 26 or less, gives 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class ThreeColumnItemWidthConverter : IValueConverter
{
    private const double TotalColumnGap = 26D;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double availableWidth || double.IsNaN(availableWidth) || availableWidth <= TotalColumnGap)
        {
            return 0D;
        }

        return Math.Max(0D, (availableWidth - TotalColumnGap) / 3D);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
