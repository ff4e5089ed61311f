using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace Obdavex.ValueConverters
{
    public class EnumDescriptionConverter : IValueConverter
    {
        /// <summary>
        /// Returns the enum member's DescriptionAttribute text, or its name if it has none, and an
        /// empty string for null.
        /// </summary>
        public static string GetDescription(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // GetField returns null when ToString doesn't name a single field, as with a combined
            // flags value or a number outside the enum, and the name is then returned as it is.
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return value.ToString();
            }
            return ((IEnumerable)field.GetCustomAttributes(typeof(DescriptionAttribute), inherit: false)).Cast<DescriptionAttribute>().Select((DescriptionAttribute x) => x.Description).DefaultIfEmpty(value.ToString())
                .FirstOrDefault();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetDescription(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
