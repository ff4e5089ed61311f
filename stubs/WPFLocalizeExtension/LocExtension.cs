// Stand-in for WPFLocalizeExtension.Extensions.LocExtension: only the static value lookup. It holds no
// dictionaries, so every key is missing and the lookup gives the type's default, as the library does for
// a key it can't find.
namespace WPFLocalizeExtension.Extensions
{
    public class LocExtension
    {
        public static T GetLocalizedValue<T>(string key)
        {
            return default(T);
        }
    }
}
