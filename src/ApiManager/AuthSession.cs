/*
 * Keeps the signed-in session in process-wide static state and restores it at startup.
 * RestoreAsync first tries the stored refresh token, then falls back to the stored login. Both
 * paths end in LoadCurrentSubscriberAsync, which fetches the profile, sets CurrentSubscriber and
 * copies the VPN subscription's access credentials. FindSubscription and the VPN helpers read only
 * CurrentSubscriber, so they give null or false until a profile has loaded. Clear empties every
 * field and also clears SecureAuthSessionStore.
 */
using Obdavex.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// Global session state: AccessToken + RefreshToken + aktiv abonent ma'lumotlari.
    /// </summary>
    public static class AuthSession
    {
        public static string AccessToken { get; set; } = "";
        public static string RefreshToken { get; set; } = "";
        public static NewSubscriber CurrentSubscriber { get; set; }
        public static string VpnAccessUsername { get; set; } = "";
        public static string VpnAccessPassword { get; set; } = "";
        public static string ActiveWgConfigUuid { get; set; } = "";
        public static string ActiveWgIpUuid { get; set; } = "";

        /// <summary>
        /// Matches subscriptions by business-domain slug, ignoring case and skipping null entries,
        /// and prefers an active one. With activeOnly false it falls back to the first match even
        /// if it is inactive or expired; for example, two expired "vpn" subscriptions yield the
        /// first one. It returns null for a blank slug or when no subscriber is loaded.
        /// </summary>
        public static NewSubscription FindSubscription(string businessDomainSlug, bool activeOnly = false)
        {
            if (string.IsNullOrWhiteSpace(businessDomainSlug)) return null;

            var subscriptions = CurrentSubscriber?.Subscriptions?
                .Where(subscription => subscription != null && string.Equals(subscription.BusinessDomain?.Slug, businessDomainSlug, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (subscriptions == null || subscriptions.Count == 0) return null;

            var active = subscriptions.FirstOrDefault(IsActiveSubscription);
            return active ?? (activeOnly ? null : subscriptions.FirstOrDefault());
        }

        public static bool IsActiveSubscription(NewSubscription subscription)
        {
            // A subscription counts as active only when it is flagged active and also not expired.
            return subscription != null && subscription.IsActive && !subscription.IsExpired;
        }

        public static bool IsFreeSubscription(NewSubscription subscription)
        {
            // A null subscription or model gives an empty slug and so is not free; whitespace
            // around the slug is ignored.
            var slug = (subscription?.SubscriptionModel?.Slug ?? string.Empty).Trim();
            return slug.Equals("free", StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasActiveVpnSubscription()
        {
            return FindSubscription("vpn", activeOnly: true) != null;
        }

        public static bool IsVpnFreePlan()
        {
            var subscription = FindSubscription("vpn", activeOnly: true);
            // Having no active VPN subscription also counts as the free plan, so this is true when
            // nothing is active.
            return subscription == null || IsFreeSubscription(subscription);
        }

        public static void Clear()
        {
            AccessToken = "";
            RefreshToken = "";
            VpnAccessUsername = "";
            VpnAccessPassword = "";
            CurrentSubscriber = null;
            ActiveWgConfigUuid = "";
            ActiveWgIpUuid = "";
            SecureAuthSessionStore.Clear();
        }

        public static void SetTokens(string accessToken, string refreshToken, bool persist = true)
        {
            // Null tokens become empty strings. Only a non-blank refresh token is passed to the
            // store, so a blank one leaves the previously saved value in place.
            AccessToken = accessToken ?? "";
            RefreshToken = refreshToken ?? "";
            if (persist && !string.IsNullOrWhiteSpace(RefreshToken))
                SecureAuthSessionStore.Save(RefreshToken);
        }

        public static bool HasPersistedSession()
        {
            return SecureAuthSessionStore.TryLoad(out _);
        }

        public static async Task<bool> RestoreAsync()
        {
            if (SecureAuthSessionStore.TryLoad(out var storedRefreshToken))
            {
                var refreshResponse = await ApiCalls.RefreshTokenAsync(storedRefreshToken);
                if ((refreshResponse?.Success ?? false) && !string.IsNullOrWhiteSpace(refreshResponse.Data?.AccessToken))
                {
                    // When the server sends no new refresh token, the stored one is kept and saved
                    // again.
                    var refreshedToken = string.IsNullOrWhiteSpace(refreshResponse.Data.RefreshToken)
                        ? storedRefreshToken
                        : refreshResponse.Data.RefreshToken;
                    SetTokens(refreshResponse.Data.AccessToken, refreshedToken, persist: true);
                    if (await LoadCurrentSubscriberAsync()) return true;
                }

                // This is reached when the refresh fails, returns no access token, or the profile
                // load fails. Only the refresh token is cleared, so the saved login below can
                // still be tried.
                SecureAuthSessionStore.ClearRefreshToken();
            }

            if (!SecureAuthSessionStore.TryLoadLogin(out var username, out var password)) return false;

            var loginResponse = await ApiCalls.LoginAsync(
                username,
                password,
                string.IsNullOrWhiteSpace(Settings.Default.Udid) ? Environment.MachineName : Settings.Default.Udid,
                "windows",
                "Windows",
                "Windows");

            // A login that asks for a second factor cannot be finished here, so the restore fails.
            if (loginResponse?.Success != true || loginResponse.Data == null || loginResponse.Data.TwoFactorRequired || string.IsNullOrWhiteSpace(loginResponse.Data.AccessToken))
                return false;

            SetTokens(loginResponse.Data.AccessToken, loginResponse.Data.RefreshToken, persist: true);
            // The subscriber from the login response is replaced by the fetched profile, or set to
            // null if that fetch fails.
            CurrentSubscriber = loginResponse.Data.Subscriber;
            return await LoadCurrentSubscriberAsync();
        }

        private static async Task<bool> LoadCurrentSubscriberAsync()
        {
            var profileResponse = await ApiCalls.GetSubscriberProfileAsync(AccessToken);
            // A failure wipes the in-memory tokens and subscriber but leaves the store alone.
            if (profileResponse?.Success != true || profileResponse.Data == null)
            {
                AccessToken = "";
                RefreshToken = "";
                CurrentSubscriber = null;
                return false;
            }

            CurrentSubscriber = profileResponse.Data;
            SyncPersistedSubscriberIdentity(CurrentSubscriber);
            // With activeOnly false, the credentials can come from an inactive or expired VPN
            // subscription when no active one exists.
            var vpnSubscription = FindSubscription("vpn");
            VpnAccessUsername = vpnSubscription?.AccessUsername ?? "";
            VpnAccessPassword = vpnSubscription?.AccessPassword ?? "";
            return true;
        }

        private static void SyncPersistedSubscriberIdentity(NewSubscriber subscriber)
        {
            if (subscriber == null) return;

            var username = (subscriber.Username ?? string.Empty).Trim();
            var fullName = (subscriber.FullName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(fullName))
            {
                // The full name falls back to the first and last names joined by a space, skipping
                // blank parts; for example, "Ali" and null give "Ali".
                fullName = string.Join(" ", new[] { subscriber.FirstName, subscriber.LastName }
                    .Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            }

            // A blank username keeps the previous setting, but FullName is always overwritten,
            // even with an empty string.
            if (!string.IsNullOrWhiteSpace(username)) Settings.Default.Username = username;
            Settings.Default.FullName = fullName;
            Settings.Default.Save();
        }

        public static void SaveProtectedLogin(string username, string password)
        {
            SecureAuthSessionStore.SaveLogin(username, password);
        }
    }
}
