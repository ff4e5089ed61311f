/*
 * Derives a panel width that starts at a minimum, grows with the available width beyond a base,
 * and is capped at a maximum. A positional "base|min|max|growth" parameter overrides the defaults.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class ResponsivePanelWidthConverter : IValueConverter
{
    private struct ResponsiveWidthSettings
    {
        public double BaseWidth;
        public double MinWidth;
        public double MaxWidth;
        public double GrowthFactor;
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        ResponsiveWidthSettings settings = ParseSettings(parameter as string);
        // A missing or invalid width yields the minimum.
        if (value is not double totalWidth || double.IsNaN(totalWidth) || totalWidth <= 0)
        {
            return settings.MinWidth;
        }

        // Example with defaults: width 900 gives extra 280 and 350 + 280 × 0.5 = 490. Widths up to
        // 620 give 350, and the 540 cap is reached at 1000.
        double extraWidth = Math.Max(0D, totalWidth - settings.BaseWidth);
        double calculatedWidth = settings.MinWidth + extraWidth * settings.GrowthFactor;
        return Math.Min(settings.MaxWidth, calculatedWidth);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    private static ResponsiveWidthSettings ParseSettings(string parameter)
    {
        ResponsiveWidthSettings settings = new()
        {
            BaseWidth = 620D,
            MinWidth = 350D,
            MaxWidth = 540D,
            GrowthFactor = 0.5D,
        };

        if (string.IsNullOrWhiteSpace(parameter))
        {
            return settings;
        }

        // Each field applies on its own, so "||600" changes only MaxWidth, and unparseable fields
        // keep their defaults.
        string[] values = parameter.Split('|');
        if (values.Length > 0 && double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double baseWidth)) settings.BaseWidth = baseWidth;
        if (values.Length > 1 && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minWidth)) settings.MinWidth = minWidth;
        if (values.Length > 2 && double.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double maxWidth)) settings.MaxWidth = maxWidth;
        if (values.Length > 3 && double.TryParse(values[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double growthFactor)) settings.GrowthFactor = growthFactor;
        return settings;
    }
}
