/*
 * Derives a panel height that starts at a minimum, grows with the available height beyond a base,
 * and is capped at a maximum. A "base|min|max|growth" parameter overrides any of the four
 * defaults.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class ResponsivePanelHeightConverter : IValueConverter
{
    private struct ResponsiveHeightSettings
    {
        public double BaseHeight;
        public double MinHeight;
        public double MaxHeight;
        public double GrowthFactor;
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        ResponsiveHeightSettings settings = ParseSettings(parameter as string);
        if (value is not double totalHeight || double.IsNaN(totalHeight) || totalHeight <= 0)
        {
            // A missing or invalid height yields the minimum, including an overridden one.
            return settings.MinHeight;
        }

        // Example with defaults: height 1000 gives extra 240 and 560 + 240 × 0.4 = 656. Heights up
        // to 760 give 560, and the 720 cap is reached at 1160.
        double extraHeight = Math.Max(0D, totalHeight - settings.BaseHeight);
        double calculatedHeight = settings.MinHeight + extraHeight * settings.GrowthFactor;
        // With a non-negative growth factor, a MaxHeight set below MinHeight makes the result
        // MaxHeight.
        return Math.Min(settings.MaxHeight, calculatedHeight);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    private static ResponsiveHeightSettings ParseSettings(string parameter)
    {
        ResponsiveHeightSettings settings = new()
        {
            BaseHeight = 760D,
            MinHeight = 560D,
            MaxHeight = 720D,
            GrowthFactor = 0.4D,
        };

        if (string.IsNullOrWhiteSpace(parameter))
        {
            return settings;
        }

        // Fields are positional; an empty or unparseable field keeps its default, e.g. "|600"
        // changes only MinHeight.
        string[] values = parameter.Split('|');
        if (values.Length > 0 && double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double baseHeight))
        {
            settings.BaseHeight = baseHeight;
        }

        if (values.Length > 1 && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minHeight))
        {
            settings.MinHeight = minHeight;
        }

        if (values.Length > 2 && double.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double maxHeight))
        {
            settings.MaxHeight = maxHeight;
        }

        if (values.Length > 3 && double.TryParse(values[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double growthFactor))
        {
            settings.GrowthFactor = growthFactor;
        }

        return settings;
    }
}
