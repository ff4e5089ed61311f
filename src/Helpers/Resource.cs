using System;
using System.Globalization;
using System.Windows;

namespace Obdavex.Helpers;

public static class Resource
{
    /// <summary>
    /// Returns defaultValue when the key is missing or the value cannot be converted.
    /// Convert.ChangeType needs the value to implement IConvertible, for example a string "12" read
    /// as int.
    /// </summary>
    public static T Get<T>(string resourceName, T defaultValue = default)
    {
        // Application.Current must be non-null, so this must not be called outside a running WPF
        // application.
        var resources = Application.Current.Resources;
        if (resources.Contains(resourceName))
        {
            var value = resources[resourceName];

            try
            {
                // If the stored value is already of the requested type, return it.
                if (value is T t)
                {
                    return t;
                }

                // Otherwise attempt a conversion using the invariant culture.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        return defaultValue;
    }
}
