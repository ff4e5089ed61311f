using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Obdavex.ValueConverters;

public class IPAddressConverter : IValueConverter
{
    /// <summary>
    /// A string is parsed first so that strings and IPAddress values format the same way; input
    /// that cannot be parsed returns null.
    /// </summary>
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
                string str1 = ipAddress.ToString();
                // Each all-zero group is marked with "*" so that runs of zero groups can be found.
                string str2 = str1.Replace("0000", "*");

                // Strips leading zeros from groups, e.g. ":00ab" becomes ":ab".
                Regex rgx = new(":0+(?=[0-9a-fA-F])");
                str2 = rgx.Replace(str2, ":");

                // Only three or more marked zero groups in a row collapse to "::"; shorter runs
                // are written as "0".
                Regex rgx2 = new(":\\*:\\*(:\\*)+:");
                str2 = rgx2.Replace(str2, "::");

                return str2.Replace("*", "0");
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
