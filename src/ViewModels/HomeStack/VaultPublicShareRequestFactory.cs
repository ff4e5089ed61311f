/*
 * Builds the request for creating a public share of a vault item, cleaning up the caller's raw
 * inputs first. Expiry values that are absent or not positive become null, minutes of an hour or
 * more are folded into hours, a blank password becomes null, and the flags become "yes" or "no".
 */
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.HomeStack
{
    public static class VaultPublicShareRequestFactory
    {
        public static VaultPublicShareCreateRequest Build(
            string itemUuid,
            string encryptedSharedKey,
            string password,
            int? expirationMinutes,
            int? expirationHours,
            int? maxViews,
            bool canDownload,
            bool allowCopy)
        {
            // Zero or negative values count as no value, so 0 or -5 both become null.
            int? normalizedMinutes = expirationMinutes.HasValue && expirationMinutes.Value > 0 ? expirationMinutes.Value : (int?)null;
            int? normalizedHours = expirationHours.HasValue && expirationHours.Value > 0 ? expirationHours.Value : (int?)null;

            // Minutes of 60 or more are always cleared. 120 minutes with no hours becomes 2 hours;
            // 90 minutes is rounded up to 2 hours; if hours were also given, those hours
            // stay and the minutes are dropped.
            if (normalizedMinutes.HasValue && normalizedMinutes.Value >= 60)
            {
                if (!normalizedHours.HasValue)
                {
                    // Rounds up to whole hours, so 60 gives 119 / 60 = 1 and 61 gives 120 / 60 =
                    // 2.
                    normalizedHours = (normalizedMinutes.Value + 59) / 60;
                }

                normalizedMinutes = null;
            }

            // The password is trimmed and a whitespace-only one is sent as null. maxViews passes
            // through unchanged, including zero or negative values.
            return new VaultPublicShareCreateRequest
            {
                VaultItemUuid = itemUuid,
                EncryptedSharedKey = encryptedSharedKey,
                Password = string.IsNullOrWhiteSpace(password) ? null : password.Trim(),
                ExpiresInMinutes = normalizedMinutes,
                ExpiresInHours = normalizedHours,
                MaxViews = maxViews,
                CanDownload = canDownload ? "yes" : "no",
                AllowCopy = allowCopy ? "yes" : "no"
            };
        }
    }
}
