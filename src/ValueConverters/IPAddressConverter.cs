/*
 * Converts between IP address text and IPAddress objects for WPF bindings. Convert turns a
 * parseable string or an IPAddress into display text, and IPv6 text goes through a
 * placeholder-based rewrite. ConvertBack parses text into an IPAddress. Any other input gives
 * null.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class IPAddressConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string str)
        {
            if (!string.IsNullOrEmpty(str) && IPAddress.TryParse(str, out IPAddress? address))
            {
                value = address;
            }
        }

        if (value is IPAddress ipAddress)
        {
            if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // 将IPV6转换成规范格式
                string addressText = ipAddress.ToString();
                // Each all-zero "0000" group becomes "*", so the next regex skips it and the run
                // regex can find it.
                string canonical = addressText.Replace("0000", "*");

                // Strips leading zeros after a colon when a hex digit follows, e.g. ":0db8"
                // becomes ":db8" and ":00" becomes ":0".
                Regex leadingZerosRegex = new(":0+(?=[0-9a-fA-F])");
                canonical = leadingZerosRegex.Replace(canonical, ":");

                // Only runs of three or more "*" groups between colons collapse to "::"; shorter
                // runs are turned back into "0" below.
                Regex zeroRunRegex = new(":\\*:\\*(:\\*)+:");
                canonical = zeroRunRegex.Replace(canonical, "::");

                return canonical.Replace("*", "0");
            }

            return ipAddress.ToString();
        }

        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string str)
        {
            if (!string.IsNullOrEmpty(str) && IPAddress.TryParse(str, out IPAddress? address))
            {
                return address;
            }
        }

        if (value is IPAddress ipAddress)
        {
            return ipAddress;
        }

        return null;
    }
}
