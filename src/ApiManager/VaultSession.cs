/*
 * Holds the unlocked vault state in process-wide static properties. IsUnlocked depends only on a
 * non-empty private key, and Clear zeroes that key's bytes before dropping it and resets the
 * strings to empty.
 */
using System;

namespace Obdavex.ApiManager
{
    public static class VaultSession
    {
        public static string PublicKey { get; set; } = "";
        public static byte[] PrivateKeyRaw { get; set; } = null;
        public static string VaultUuid { get; set; } = "";
        public static string IdentityUsername { get; set; } = "";

        public static bool IsUnlocked => PrivateKeyRaw != null && PrivateKeyRaw.Length > 0;

        public static void Clear()
        {
            PublicKey = "";

            if (PrivateKeyRaw != null)
            {
                Array.Clear(PrivateKeyRaw, 0, PrivateKeyRaw.Length);
                PrivateKeyRaw = null;
            }

            VaultUuid = "";
            IdentityUsername = "";
        }
    }
}
