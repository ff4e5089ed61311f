/*
 * Picks between two settable values of type T from a bound bool. True gives TrueValue, false gives
 * FalseValue, and anything that isn't a bool, null included, gives null. Converting back throws,
 * so this converter suits one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public class BooleanToValueConverter<T> : IValueConverter
    {
        public T? FalseValue { get; set; }

        public T? TrueValue { get; set; }

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not bool)
            {
                return null;
            }

            bool isTrue = (bool)value;
            if (!isTrue)
            {
                return FalseValue;
            }
            return TrueValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
