/*
 * Enum type converter that, when asked for a string, returns the text of a member's
 * DescriptionAttribute. If that attribute is missing or its text is empty, it returns the member
 * name instead. Every other target type is passed on to EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Obdavex.ValueConverters
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                FieldInfo field = value?.GetType().GetField(value.ToString());
                if (field != null)
                {
                    DescriptionAttribute[] array = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), inherit: false);
                    return (array.Length != 0 && !string.IsNullOrEmpty(array[0].Description)) ? array[0].Description : value.ToString();
                }
                // A null value, or one whose ToString names no single field (such as a combined
                // flags value or a number outside the enum), yields an empty string here rather
                // than the name.
                return string.Empty;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
