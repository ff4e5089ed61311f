/*
 * Resolves a localized value of type T from the calling assembly's Strings resources.
 */
namespace Obdavex.Localization
{
    using System.Reflection;
    using System.Windows;
    using WPFLocalizeExtension.Extensions;

    public static class LocalizationProvider
    {
        public static T GetLocalizedValue<T>(string key)
        {
            // For example, key "Title" from assembly "App" becomes "App:Strings:Title".
            var dictionaryKey = $"{Assembly.GetCallingAssembly().GetName().Name}:Strings:{key}";
            return LocExtension.GetLocalizedValue<T>(dictionaryKey);
        }
    }
}
