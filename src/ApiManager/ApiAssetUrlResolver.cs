/*
 * Turns an icon reference from the API into a full URL. The first non-blank candidate is
 * normalized and, unless it is already an absolute http or https URL, joined to the configured
 * asset origin.
 */
using System;
using System.Linq;

namespace Obdavex.ApiManager
{
    internal static class ApiAssetUrlResolver
    {
        private static string Origin => Properties.Settings.Default.AssetBaseUrl;

        public static string ResolveTemplateIcon(params string[] candidates)
        {
            var raw = candidates?
                .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));

            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            // Backslashes become slashes before the checks, so "icons\a.png" ends up as Origin +
            // "/storage/icons/a.png". Null, empty or all-blank candidates give an empty string.
            raw = raw.Trim().Replace('\\', '/');

            if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute) &&
                (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                return absolute.AbsoluteUri;

            if (raw.StartsWith("//", StringComparison.Ordinal))
                return "https:" + raw;

            if (raw.StartsWith("/", StringComparison.Ordinal))
                return Origin + raw;

            if (raw.StartsWith("storage/", StringComparison.OrdinalIgnoreCase))
                return Origin + "/" + raw;

            return Origin + "/storage/" + raw.TrimStart('/');
        }
    }
}
