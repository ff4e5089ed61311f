/*
 * Gives a scale factor that shrinks content designed for a fixed size to fit the bound available
 * size. It never scales up.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public sealed class DesignScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a positive double, and the parameter a positive number string in
            // invariant format such as "800"; otherwise the scale is 1.0. With 600 available, 600
            // / 800 gives 0.75; with 1000 available, 1.25 is capped at 1.0.
            if (!(value is double && double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double available) && double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double design) && !(available <= 0.0)) || design <= 0.0)
            {
                return 1.0;
            }
            return Math.Min(1.0, available / design);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
