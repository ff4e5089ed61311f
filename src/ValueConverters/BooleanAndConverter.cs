/*
 * Combines several bound values into one boolean by AND. Any value that isn't a bool counts as
 * true, so an empty array, or one holding only non-bool values, gives true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public class BooleanAndConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.All((object value) => value is not bool || (bool)value);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            object[] array = new object[targetTypes?.Length ?? 0];
            if (array.Length == 0)
            {
                return array;
            }
            // Only the first source gets the incoming bool (false for anything that isn't a bool).
            // Every later source gets Binding.DoNothing, so its value is left as it is. A null
            // targetTypes gives an empty array.
            array[0] = value is bool && (bool)value;
            for (int i = 1; i < array.Length; i++)
            {
                array[i] = Binding.DoNothing;
            }
            return array;
        }
    }
}
