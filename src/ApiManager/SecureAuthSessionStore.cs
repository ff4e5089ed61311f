/*
 * Keeps a refresh token and a saved username and password in two files under the user's local
 * application data folder, each encrypted with Windows DPAPI for the current user plus a fixed
 * entropy string. Save and TryLoad handle the token, and SaveLogin and TryLoadLogin handle the
 * credentials as JSON. A failed read or decrypt deletes the login file, and a failed token read
 * deletes both files through Clear. ClearRefreshToken removes only the token.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    internal static class SecureAuthSessionStore
    {
        /// <summary>
        /// Mixed into every Protect and Unprotect call. Changing it makes files written earlier
        /// fail to decrypt, which the load methods treat as failure and delete.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("Obdavex.Windows.AuthSession.v1");

        private static readonly string StoreDirectory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Obdavex");

        private static readonly string StorePath =
            Path.Combine(StoreDirectory, "auth.session");

        private static readonly string LoginPath =
            Path.Combine(StoreDirectory, "account.login");

        public static void Save(string refreshToken)
        {
            // Blank tokens are ignored and leave any existing file unchanged; otherwise the
            // trimmed token overwrites the file.
            if (string.IsNullOrWhiteSpace(refreshToken)) return;

            // CreateDirectory does nothing when the folder exists, so saving also works on first
            // run.
            Directory.CreateDirectory(StoreDirectory);
            var plainBytes = Encoding.UTF8.GetBytes(refreshToken.Trim());
            var protectedBytes = ProtectedData.Protect(
                plainBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StorePath, protectedBytes);
        }

        public static bool TryLoad(out string refreshToken)
        {
            refreshToken = string.Empty;

            try
            {
                if (!File.Exists(StorePath)) return false;

                var protectedBytes = File.ReadAllBytes(StorePath);
                var plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                refreshToken = Encoding.UTF8.GetString(plainBytes).Trim();
                // A file that decrypts to only whitespace returns false but is not deleted.
                return !string.IsNullOrWhiteSpace(refreshToken);
            }
            catch
            {
                Clear();
                return false;
            }
        }

        public static void SaveLogin(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return;

            Directory.CreateDirectory(StoreDirectory);

            // The username is trimmed but the password is stored as given, so leading or trailing
            // spaces in it survive the round trip.
            var payload = JsonConvert.SerializeObject(new LoginPayload
            {
                Username = username.Trim(),
                Password = password
            });

            var plainBytes = Encoding.UTF8.GetBytes(payload);
            var protectedBytes = ProtectedData.Protect(
                plainBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(LoginPath, protectedBytes);
        }

        public static bool TryLoadLogin(out string username, out string password)
        {
            username = string.Empty;
            password = string.Empty;

            try
            {
                if (!File.Exists(LoginPath)) return false;

                var protectedBytes = File.ReadAllBytes(LoginPath);
                var plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);

                var payload = JsonConvert.DeserializeObject<LoginPayload>(
                    Encoding.UTF8.GetString(plainBytes));

                // A JSON null payload leaves both values empty, giving false without deleting the
                // file.
                username = payload?.Username?.Trim() ?? string.Empty;
                password = payload?.Password ?? string.Empty;

                return !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password);
            }
            catch
            {
                TryDelete(LoginPath);
                return false;
            }
        }

        public static void ClearRefreshToken()
        {
            TryDelete(StorePath);
        }

        public static void Clear()
        {
            TryDelete(StorePath);
            TryDelete(LoginPath);
        }

        /// <summary>
        /// Swallows delete errors, such as a locked file, so clearing does not throw.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Serialized shape of the login file, with lowercase username and password keys.
        /// </summary>
        private sealed class LoginPayload
        {
            [JsonProperty("username")]
            public string Username { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }
        }
    }
}
