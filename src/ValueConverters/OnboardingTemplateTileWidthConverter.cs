/*
 * Sizes onboarding template tiles for a one-, two- or three-column layout based on the bound
 * available width. The result is floored at 180, and 292 is the fallback width.
 */
namespace Obdavex.ValueConverters;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// Calculates the width of onboarding template cards, using one to three
/// columns depending on the bound available width.
/// </summary>
public class OnboardingTemplateTileWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 3)
        {
            return 292d;
        }

        TileLayout layout = ResolveLayout(values);
        return Math.Max(180d, layout.TileWidth);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// values[0] is the available width and values[1] the item index, and columns switch at 520 and
    /// 760. Example: width 800 gives three tiles of (800 − 40) / 3 ≈ 253.3, and index 4 sits in
    /// column 1 with a right margin of 20.
    /// </summary>
    internal static TileLayout ResolveLayout(object[] values)
    {
        if (values[0] is not double availableWidth
            || double.IsNaN(availableWidth)
            || availableWidth <= 0)
        {
            return new TileLayout { TileWidth = 292, RightMargin = 0 };
        }

        int index = values[1] is int resolvedIndex ? resolvedIndex : 0;
        int columns = availableWidth >= 760 ? 3 : availableWidth >= 520 ? 2 : 1;
        // Clamps a negative remainder, such as -1 % 3, to column 0.
        int column = Math.Max(0, index % columns);
        double tileWidth = (availableWidth - 20 * Math.Max(0, columns - 1)) / columns;
        double rightMargin = column == columns - 1 ? 0 : 20;

        return new TileLayout
        {
            TileWidth = tileWidth,
            RightMargin = rightMargin,
        };
    }

    internal struct TileLayout
    {
        public double TileWidth;

        public double RightMargin;
    }
}
