/*
 * Picks a drawer width from the viewport width and an optional "maximum|ratio|minimum" parameter,
 * capped at the viewport width minus 24. A missing or invalid viewport gives 660.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class ResponsiveDrawerWidthConverter : IValueConverter
{
    private const double DesignDrawerWidth = 660D;
    private const double ViewportPaddingAllowance = 24D;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double viewportWidth || double.IsNaN(viewportWidth) || viewportWidth <= 0)
        {
            return DesignDrawerWidth;
        }

        double maximumWidth = DesignDrawerWidth;
        double minimumWidth = maximumWidth;
        if (parameter is string widthOptions)
        {
            string[] values = widthOptions.Split('|');
            if (values.Length > 0 && double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double maximumCandidate) && maximumCandidate > 0)
            {
                maximumWidth = maximumCandidate;
            }

            // Without a valid ratio the drawer uses the maximum, limited only by the viewport cap
            // below.
            minimumWidth = maximumWidth;
            if (values.Length > 1
                && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minimumRatio)
                && minimumRatio > 0)
            {
                double minimumValue = 0D;
                if (values.Length > 2)
                {
                    double.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out minimumValue);
                }
                // Example: viewport 1000 with "660|0.5|400" gives max(400, 500) = 500, which is
                // under 660 and under the 976 cap, so the result is 500. An unparseable minimum
                // counts as 0.
                minimumWidth = Math.Min(maximumWidth, Math.Max(minimumValue, viewportWidth * minimumRatio));
            }
        }

        // Example: with no parameter, a 500-wide viewport gives min(660, 476) = 476.
        double safeMaximum = Math.Max(0D, viewportWidth - ViewportPaddingAllowance);
        return Math.Min(minimumWidth, safeMaximum);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
