/*
 * Computes one scale factor so content laid out at a fixed design width and height fits the bound
 * actual width and height, keeping its aspect ratio and never going above 1. The first two bound
 * values are the actual width and height. The parameter has the form "designWidth|designHeight",
 * with an optional chrome width and height that are subtracted from the actual size first.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public sealed class UniformDesignScaleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string[] array = (parameter as string ?? string.Empty).Split('|');
            // A missing or non-positive design size, or fewer than two bound values, gives 1.0, so
            // the content stays unscaled.
            if (array.Length < 2
                || !double.TryParse(array[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double designWidth)
                || !double.TryParse(array[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double designHeight)
                || designWidth <= 0
                || designHeight <= 0
                || values == null
                || values.Length < 2)
            {
                return 1.0;
            }

            // Sizes that aren't usable yet give 1.0 as well: a non-double, NaN, or zero and below.
            if (!(values[0] is double actualWidth)
                || !(values[1] is double actualHeight)
                || double.IsNaN(actualWidth)
                || double.IsNaN(actualHeight)
                || actualWidth <= 0
                || actualHeight <= 0)
            {
                return 1.0;
            }

            double chromeWidth = ParseOptionalDimension(array, 2);
            double chromeHeight = ParseOptionalDimension(array, 3);
            // Example: with "800|600|40|20" and an actual size of 1000 by 500, the available size
            // is 960 by 480. That gives widthScale 1.2 and heightScale 0.8, so the result is 0.8.
            // Chrome larger than the actual size clamps the available size to 0, and so the scale
            // to 0.
            double availableWidth = Math.Max(0, actualWidth - chromeWidth);
            double availableHeight = Math.Max(0, actualHeight - chromeHeight);
            double widthScale = availableWidth / designWidth;
            double heightScale = availableHeight / designHeight;
            return Math.Min(1.0, Math.Min(widthScale, heightScale));
        }

        /// <summary>
        /// Returns the part at index as a non-negative number, or 0 when it is absent or not a
        /// number. This keeps the chrome sizes optional and counts a negative one as 0.
        /// </summary>
        private static double ParseOptionalDimension(string[] dimensions, int index)
        {
            return dimensions.Length > index
                   && double.TryParse(dimensions[index], NumberStyles.Float, CultureInfo.InvariantCulture, out double dimension)
                ? Math.Max(0, dimension)
                : 0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
