/*
 * Derives a key-encryption key (KEK) with Argon2id from an email plus master password, or from a
 * hashed recovery code. It uses that KEK to seal and open the vault's 32-byte Curve25519 private
 * key, and keeps the opened key in the shared static VaultSession for later calls. Unlock, create
 * and recovery validation each replace the session contents on success; password reset, recovery
 * payloads, item-key unwrapping and public shares read that session. Each item has a random
 * 32-byte key that encrypts its fields and is itself wrapped with a public-key box, either for the
 * owner or for a recipient. Binary values travel as unpadded base64url inside dot- or colon-joined
 * strings or small JSON objects, and the decoders accept standard base64 as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Obdavex.ApiManager;
using Obdavex.Encryption;
using Konscious.Security.Cryptography;
using Chaos.NaCl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdavex.ViewModels.HomeStack
{
    public static class VaultCrypto
    {
        /// <summary>
        /// Curve25519 private and public keys are 32 bytes, and every check in the class rejects
        /// any other length rather than padding or truncating.
        /// </summary>
        private const int VaultPrivateKeyBytes = 32;
        private const int VaultPublicKeyBytes = 32;
        /// <summary>
        /// The KEK is used directly as the XSalsa20-Poly1305 key for the vault private key, so its
        /// length must equal that cipher's 32-byte key.
        /// </summary>
        private const int KekBytes = 32;
        /// <summary>
        /// A 16-byte salt is 22 characters as unpadded base64url. The same value is also reused as
        /// the tag room in CreatePublicSharePackage.
        /// </summary>
        private const int SaltBytes = 16;
        /// <summary>
        /// A 24-byte nonce encodes to exactly 32 base64url characters with no padding to trim.
        /// </summary>
        private const int SecretBoxNonceBytes = 24;
        /// <summary>
        /// Passed as associated data when encrypting a public-share snapshot, so the ciphertext
        /// only opens when the same bytes are supplied again.
        /// </summary>
        private const string PublicShareSnapshotAad = "secpath-public-share-snapshot:v2";

        /// <summary>
        /// Given in bytes; DeriveKek divides by 1024, so 67108864 becomes an Argon2 memory size of
        /// 65536 KiB.
        /// </summary>
        private const long DefaultKdfMemory = 67108864;
        private const int DefaultKdfIterations = 2;
        private const int DefaultKdfParallelism = 1;
        private const int ItemKeyBytes = 32;
        private const int ItemNonceBytes = 24;

        #region Vault Unlock/Create

        /// <summary>
        /// Returns false on missing input, a bad salt, a wrong password or any exception. The
        /// session is only cleared and replaced after the private key has actually been opened, so
        /// a failed attempt leaves the previous session as it was.
        /// </summary>
        public static bool UnlockVault(string email, string masterPassword, VaultUnlockData unlockData)
        {
            if (unlockData == null || string.IsNullOrWhiteSpace(masterPassword)) return false;

            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return false;
                }
                // A salt that does not decode stops the unlock before the costly Argon2 run.
                byte[] salt = FromBase64Original(unlockData.KdfSalt);
                if (salt == null || salt.Length == 0) return false;

                byte[] kek = DeriveKek(email, masterPassword, salt, unlockData.KdfMemory, unlockData.KdfIterations, unlockData.KdfParallelism);
                if (kek == null || kek.Length != KekBytes) return false;

                // The KEK is needed only to open this one ciphertext, so it is zeroed right after.
                byte[] privateKeyRaw = DecryptVaultPrivateKey(unlockData.EncryptedVaultKey, kek);
                Clear(kek);

                if (privateKeyRaw == null && !string.IsNullOrWhiteSpace(email))
                {
                    string lowerEmail = email.ToLowerInvariant();
                    if (!string.Equals(lowerEmail, email, StringComparison.Ordinal))
                    {
                        byte[] altKek = DeriveKek(lowerEmail, masterPassword, salt, unlockData.KdfMemory, unlockData.KdfIterations, unlockData.KdfParallelism);
                        if (altKek != null && altKek.Length == KekBytes)
                        {
                            privateKeyRaw = DecryptVaultPrivateKey(unlockData.EncryptedVaultKey, altKek);
                            Clear(altKek);
                        }
                    }
                }

                if (privateKeyRaw == null || privateKeyRaw.Length == 0) return false;

                // Clearing first drops every field of any earlier session. The decrypted array is
                // handed to the session, which is why it is not zeroed here.
                VaultSession.Clear();
                VaultSession.PrivateKeyRaw = privateKeyRaw;
                VaultSession.PublicKey = unlockData.PublicKey ?? string.Empty;
                VaultSession.VaultUuid = unlockData.VaultUuid ?? string.Empty;
                VaultSession.IdentityUsername = email ?? string.Empty;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Generates a new key pair and seals the private half under a KEK made from a fresh salt
        /// and the default Argon2 parameters. It opens a session with that key and returns the
        /// values UnlockVault needs to reverse the process. Any failure returns null, and the
        /// session is written only after the sealed key exists.
        /// </summary>
        public static VaultCreateRequest CreateVault(string email, string masterPassword)
        {
            if (string.IsNullOrWhiteSpace(masterPassword)) return null;

            try
            {
                byte[] privateKeyRaw = RandomBytes(VaultPrivateKeyBytes);
                // The X25519 public key is derived from the random scalar. It is the key later
                // passed as ownerPublicKey and used as the sealed-box recipient for public shares.
                byte[] publicKeyRaw = MontgomeryCurve25519.GetPublicKey(privateKeyRaw);

                byte[] salt = RandomBytes(SaltBytes);
                byte[] kek = DeriveKek(email, masterPassword, salt, DefaultKdfMemory, DefaultKdfIterations, DefaultKdfParallelism);
                if (kek == null || kek.Length != KekBytes) return null;

                string encryptedVaultKey = EncryptVaultPrivateKey(privateKeyRaw, kek);
                Clear(kek);

                if (string.IsNullOrEmpty(encryptedVaultKey)) return null;

                // The same unpadded base64url text is stored in the session and in the request, so
                // ParsePublicKey later reads one format for both.
                string publicKeyBase64 = ToBase64UrlNoPadding(publicKeyRaw);

                VaultSession.Clear();
                VaultSession.PrivateKeyRaw = privateKeyRaw;
                VaultSession.PublicKey = publicKeyBase64;
                VaultSession.VaultUuid = string.Empty;
                VaultSession.IdentityUsername = email ?? string.Empty;

                return new VaultCreateRequest
                {
                    EncryptedVaultKey = encryptedVaultKey,
                    PublicKey = publicKeyBase64,
                    KdfSalt = ToBase64UrlNoPadding(salt),
                    KdfMemory = DefaultKdfMemory,
                    KdfIterations = DefaultKdfIterations,
                    KdfParallelism = DefaultKdfParallelism
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the vault private key with a recovery code instead of the master password, and on
        /// success replaces the session. Missing data, an unparseable payload, a wrong code or any
        /// exception returns false.
        /// </summary>
        public static bool ValidateRecoveryCode(string recoveryCode, VaultRecoveryKeyData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(recoveryCode)) return false;

            try
            {
                string combinedPayload = data.EncryptedVaultKeyWithRecovery ?? string.Empty;
                // Read by reflection so the salt and KDF settings are optional. If
                // VaultRecoveryKeyData lacks the property or it is null, ReadProperty yields
                // default and the fallbacks below apply.
                string explicitRecoverySalt = ReadProperty<string>(data, "RecoveryKeySalt");

                string encryptedVaultKeyPayload;
                byte[] recoverySalt;
                // Two layouts are accepted. With an explicit salt, the whole string is the
                // "nonce.ciphertext" payload; without one it must be "salt:nonce.ciphertext", as
                // GenerateRecoveryCodePayload produces.
                if (!TryParseRecoveryPayload(combinedPayload, explicitRecoverySalt, out recoverySalt, out encryptedVaultKeyPayload))
                {
                    return false;
                }

                if (recoverySalt == null || recoverySalt.Length == 0) return false;

                long recoveryKdfMemory = ReadProperty<long>(data, "RecoveryKdfMemory");
                int recoveryKdfIterations = ReadProperty<int>(data, "RecoveryKdfIterations");
                int recoveryKdfParallelism = ReadProperty<int>(data, "RecoveryKdfParallelism");

                // Zero or negative values mean unset and fall back to the same defaults
                // GenerateRecoveryCodePayload uses.
                if (recoveryKdfMemory <= 0) recoveryKdfMemory = DefaultKdfMemory;
                if (recoveryKdfIterations <= 0) recoveryKdfIterations = DefaultKdfIterations;
                if (recoveryKdfParallelism <= 0) recoveryKdfParallelism = DefaultKdfParallelism;

                // The code is first tried in the form that GenerateRecoveryCodePayload hashes:
                // separators removed and upper-cased, so "abcdef-1234-…" and "ABCDEF1234…" give
                // the same key. The raw typed text is tried only if that fails and it differs from
                // the normalised form.
                string normalizedRecoveryCode = NormalizeRecoveryCodeForKdf(recoveryCode);
                byte[] privateKeyRaw = TryDecryptWithRecoveryCode(normalizedRecoveryCode, encryptedVaultKeyPayload, recoverySalt, recoveryKdfMemory, recoveryKdfIterations, recoveryKdfParallelism);
                if ((privateKeyRaw == null || privateKeyRaw.Length != VaultPrivateKeyBytes) &&
                    !string.Equals(normalizedRecoveryCode, recoveryCode, StringComparison.Ordinal))
                {
                    privateKeyRaw = TryDecryptWithRecoveryCode(recoveryCode, encryptedVaultKeyPayload, recoverySalt, recoveryKdfMemory, recoveryKdfIterations, recoveryKdfParallelism);
                }

                if (privateKeyRaw == null || privateKeyRaw.Length != VaultPrivateKeyBytes) return false;

                // Recovery yields only the private key and the stored public key, so VaultUuid and
                // IdentityUsername are left empty.
                VaultSession.Clear();
                VaultSession.PrivateKeyRaw = privateKeyRaw;
                VaultSession.PublicKey = data.PublicKey ?? string.Empty;
                VaultSession.VaultUuid = string.Empty;
                VaultSession.IdentityUsername = string.Empty;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Normalises the code, then splits it into lower-case groups joined by '-'. For example,
        /// "ABCDEF1234GHIJ5678KLMNOP" becomes "abcdef-1234-ghij-5678-klmnop". Blank input, or input
        /// with no letters or digits, gives an empty string.
        /// </summary>
        public static string FormatRecoveryCodeForDisplay(string recoveryCode)
        {
            string normalized = NormalizeRecoveryCodeForKdf(recoveryCode);
            if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

            // The 6-4-4-4-6 grouping matches GenerateRecoveryPhrase and covers 24 characters in
            // total.
            int[] groupSizes = new[] { 6, 4, 4, 4, 6 };
            List<string> groups = new List<string>();

            int index = 0;
            foreach (int size in groupSizes)
            {
                // Shorter input just yields fewer groups; 8 characters give "abcdef-gh".
                if (index >= normalized.Length) break;
                int take = Math.Min(size, normalized.Length - index);
                groups.Add(normalized.Substring(index, take).ToLowerInvariant());
                index += take;
            }

            // Characters beyond the 24th form one trailing group, so no input character is
            // dropped; 26 characters end with a 2-character group.
            if (index < normalized.Length)
            {
                groups.Add(normalized.Substring(index).ToLowerInvariant());
            }

            return string.Join("-", groups);
        }

        #endregion

        #region Password Reset

        /// <summary>
        /// Re-seals the private key already held by the unlocked session under a new password,
        /// without reading the old encrypted key. The session must have been opened by unlock or
        /// recovery first. The session is not modified; only a request holding the new sealed key
        /// and a fresh salt is returned, or null on failure.
        /// </summary>
        public static VaultChangeMasterPasswordRequest ResetMasterPassword(string email, string newMasterPassword, string recoveryCode)
        {
            if (!VaultSession.IsUnlocked || string.IsNullOrWhiteSpace(newMasterPassword)) return null;

            try
            {
                // The salt and parameters are always fresh defaults, whatever the previous vault
                // key used.
                byte[] salt = RandomBytes(SaltBytes);
                byte[] kek = DeriveKek(email, newMasterPassword, salt, DefaultKdfMemory, DefaultKdfIterations, DefaultKdfParallelism);
                if (kek == null || kek.Length != KekBytes) return null;

                string newEncryptedVaultKey = EncryptVaultPrivateKey(VaultSession.PrivateKeyRaw, kek);
                Clear(kek);

                if (string.IsNullOrEmpty(newEncryptedVaultKey)) return null;

                return new VaultChangeMasterPasswordRequest
                {
                    NewEncryptedVaultKey = newEncryptedVaultKey,
                    NewKdfSalt = ToBase64UrlNoPadding(salt),
                    KdfMemory = DefaultKdfMemory,
                    KdfIterations = DefaultKdfIterations,
                    KdfParallelism = DefaultKdfParallelism
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region KDF + Encryption

        /// <summary>
        /// Concatenates email and password with no separator before hashing. The email is therefore
        /// part of the secret input rather than the salt, and "a"+"bc" yields the same input as
        /// "ab"+"c". Recovery callers pass an empty email and the hash text as the password.
        /// </summary>
        private static byte[] DeriveKek(string email, string masterPassword, byte[] salt, long memoryBytes, int iterations, int parallelism)
        {
            string combined = (email ?? string.Empty) + (masterPassword ?? string.Empty);
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(combined);

            // Argon2 memory is in KiB: 67108864 / 1024 = 65536. Stored values below 8 KiB,
            // including zero or negative, are raised to 8, and iterations and parallelism are
            // raised to at least 1.
            int memorySize = (int)Math.Max(8, memoryBytes / 1024);
            int timeCost = Math.Max(1, iterations);
            int parallelismVal = Math.Max(1, parallelism);

            Konscious.Security.Cryptography.Argon2id argon2 = new Konscious.Security.Cryptography.Argon2id(inputBytes)
            {
                Salt = salt,
                MemorySize = memorySize,
                Iterations = timeCost,
                DegreeOfParallelism = parallelismVal
            };

            // Requests 32 bytes to match the KEK length that every caller checks.
            return argon2.GetBytes(KekBytes);
        }

        /// <summary>
        /// Produces "nonce.ciphertext", which DecryptVaultPrivateKey splits on the dot; base64url
        /// never contains '.', so the split is unambiguous. A 32-byte key gives 48 ciphertext bytes
        /// with the 16-byte tag, so the result is 32 + 1 + 64 characters.
        /// </summary>
        private static string EncryptVaultPrivateKey(byte[] privateKeyRaw, byte[] kek)
        {
            if (privateKeyRaw == null || privateKeyRaw.Length != VaultPrivateKeyBytes) return null;
            if (kek == null || kek.Length != KekBytes) return null;

            // A fresh random nonce per call, so re-sealing the same key under the same KEK never
            // repeats a nonce deliberately.
            byte[] nonce = RandomBytes(SecretBoxNonceBytes);
            byte[] ciphertext = XSalsa20Poly1305.Encrypt(privateKeyRaw, kek, nonce);

            return ToBase64UrlNoPadding(nonce) + "." + ToBase64UrlNoPadding(ciphertext);
        }

        /// <summary>
        /// Every rejected case returns null: blank input, a wrong KEK length, anything other than
        /// exactly two dot-separated parts, undecodable base64, a nonce that is not 24 bytes,
        /// failed authentication, or a plaintext that is not 32 bytes.
        /// </summary>
        private static byte[] DecryptVaultPrivateKey(string encryptedVaultKey, byte[] kek)
        {
            if (string.IsNullOrWhiteSpace(encryptedVaultKey)) return null;
            if (kek == null || kek.Length != KekBytes) return null;

            string[] payloadParts = encryptedVaultKey.Split(new char[] { '.' });
            if (payloadParts.Length != 2) return null;

            byte[] nonce = FromBase64Original(payloadParts[0]);
            byte[] ciphertext = FromBase64Original(payloadParts[1]);

            if (nonce == null || nonce.Length != SecretBoxNonceBytes) return null;
            if (ciphertext == null || ciphertext.Length == 0) return null;

            byte[] privateKeyRaw;
            try
            {
                // An ArgumentException from the cipher is mapped to null, so malformed input looks
                // the same to callers as a wrong key.
                privateKeyRaw = XSalsa20Poly1305.TryDecrypt(ciphertext, kek, nonce);
            }
            catch (ArgumentException)
            {
                return null;
            }

            if (privateKeyRaw == null) return null;
            if (privateKeyRaw.Length != VaultPrivateKeyBytes) return null;

            return privateKeyRaw;
        }

        /// <summary>
        /// Fills the buffer from the platform cryptographic random generator; every salt, nonce,
        /// item key and link secret in this class comes from here.
        /// </summary>
        private static byte[] RandomBytes(int length)
        {
            byte[] result = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(result);
            }
            return result;
        }

        /// <summary>
        /// Standard base64, then padding trimmed and '+' and '/' swapped for '-' and '_'. For
        /// example, 16 bytes give 24 characters ending in "==" and end up as 22, while 32 bytes
        /// give 44 and end up as 43. Null is encoded as an empty array, giving an empty string.
        /// </summary>
        private static string ToBase64UrlNoPadding(byte[] bytes)
        {
            string result = Convert.ToBase64String(bytes ?? new byte[0]);
            result = result.TrimEnd(new char[] { '=' });
            result = result.Replace('+', '-').Replace('/', '_');
            return result;
        }

        /// <summary>
        /// Behaves as FromBase64Flexible; both return null for null, empty or whitespace input.
        /// </summary>
        private static byte[] FromBase64Original(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return FromBase64Flexible(value);
        }

        /// <summary>
        /// Accepts either standard base64 or unpadded base64url and returns null when neither
        /// decodes.
        /// </summary>
        private static byte[] FromBase64Flexible(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            string normalized = value.Trim();
            byte[] parsed;
            // Standard base64 is tried first. A base64url string with no '-' or '_' and a length
            // divisible by 4 parses here to the same bytes.
            if (TryFromBase64(normalized, out parsed)) return parsed;

            // A 22-character base64url salt gets its alphabet restored and two '=' appended to
            // reach 24 before the second attempt.
            normalized = normalized.Replace('-', '+').Replace('_', '/');
            while (normalized.Length % 4 != 0)
            {
                normalized += "=";
            }

            if (TryFromBase64(normalized, out parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// Turns the FormatException from Convert into a false result, so the flexible decoder can
        /// try its second form.
        /// </summary>
        private static bool TryFromBase64(string s, out byte[] bytes)
        {
            try
            {
                bytes = Convert.FromBase64String(s);
                return true;
            }
            catch (FormatException)
            {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Zeroes key material in place; null is ignored, so cleanup code can call it on buffers
        /// that were never allocated.
        /// </summary>
        private static void Clear(byte[] bytes)
        {
            if (bytes == null) return;
            Array.Clear(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Looks up a public property by name on the runtime type. A missing property or a null
        /// value gives default(T); otherwise the value is converted, so an int property read as
        /// long comes back widened.
        /// </summary>
        private static T ReadProperty<T>(object source, string propertyName)
        {
            PropertyInfo property = source.GetType().GetProperty(propertyName);
            if (property == null) return default(T);

            object value = property.GetValue(source);
            if (value == null) return default(T);

            return (T)Convert.ChangeType(value, typeof(T));
        }

        #endregion

        #region Item Encrypt/Decrypt (X25519 + XChaCha20Poly1305)

        /// <summary>
        /// A random 32-byte symmetric key for one item, used by EncryptItemField and wrapped by
        /// WrapItemKey or WrapItemKeyForRecipient.
        /// </summary>
        public static byte[] GenerateItemKey()
        {
            return RandomBytes(ItemKeyBytes);
        }

        internal static byte[] ParsePublicKey(string base64)
        {
            return FromBase64Flexible(base64);
        }

        /// <summary>
        /// Throws on a bad key instead of returning a sentinel, and encrypts a null plaintext as an
        /// empty string. The output is a JSON object with base64url "ciphertext" and "nonce", the
        /// layout DecryptItemField reads back.
        /// </summary>
        public static string EncryptItemField(string plaintext, byte[] itemKey)
        {
            if (itemKey == null || itemKey.Length != ItemKeyBytes) throw new ArgumentException("itemKey must be 32 bytes");

            byte[] plaintextBytes = Encoding.UTF8.GetBytes(plaintext ?? string.Empty);
            byte[] nonce = RandomBytes(ItemNonceBytes);
            byte[] ciphertext = Sodium.SecretBoxEncrypt(plaintextBytes, nonce, itemKey);

            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["ciphertext"] = ToBase64UrlNoPadding(ciphertext),
                ["nonce"] = ToBase64UrlNoPadding(nonce)
            });
        }

        /// <summary>
        /// Every failure collapses to an empty string: bad key, bad JSON, missing entries, a wrong
        /// nonce length, failed decryption or an exception. Callers cannot tell a failure from an
        /// encrypted empty value, and ResolvePublicShareValue treats both as failure.
        /// </summary>
        public static string DecryptItemField(string encryptedJson, byte[] itemKey)
        {
            if (string.IsNullOrWhiteSpace(encryptedJson) || itemKey == null || itemKey.Length != ItemKeyBytes)
                return string.Empty;

            try
            {
                Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(encryptedJson);
                if (data == null || !data.ContainsKey("ciphertext") || !data.ContainsKey("nonce"))
                    return string.Empty;

                byte[] ciphertext = FromBase64Flexible(data["ciphertext"]);
                byte[] nonce = FromBase64Flexible(data["nonce"]);

                if (ciphertext == null || nonce == null || nonce.Length != ItemNonceBytes) return string.Empty;

                byte[] plaintext = Sodium.SecretBoxDecrypt(ciphertext, nonce, itemKey);
                return plaintext != null ? Encoding.UTF8.GetString(plaintext) : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Boxes the item key with the owner's key pair on both sides, so the same private key is
        /// needed to unwrap it. No sender key is embedded, so UnwrapItemKey ends up using the
        /// caller's ownerPublicKey.
        /// </summary>
        public static string WrapItemKey(byte[] itemKeyBytes, byte[] ownerPublicKey, byte[] ownerPrivateKey)
        {
            if (itemKeyBytes == null || itemKeyBytes.Length != ItemKeyBytes) throw new ArgumentException("itemKeyBytes must be 32 bytes");
            if (ownerPublicKey == null || ownerPublicKey.Length != VaultPublicKeyBytes) throw new ArgumentException("ownerPublicKey must be 32 bytes");
            if (ownerPrivateKey == null || ownerPrivateKey.Length != VaultPrivateKeyBytes) throw new ArgumentException("ownerPrivateKey must be 32 bytes");

            byte[] nonce = RandomBytes(ItemNonceBytes);
            byte[] ciphertext = Sodium.BoxEncrypt(itemKeyBytes, nonce, ownerPublicKey, ownerPrivateKey);

            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["ciphertext"] = ToBase64UrlNoPadding(ciphertext),
                ["nonce"] = ToBase64UrlNoPadding(nonce)
            });
        }

        /// <summary>
        /// Opens a wrapped item key from either WrapItemKey or WrapItemKeyForRecipient. It returns
        /// the 32 key bytes, or null on invalid input, a failed decryption or an exception.
        /// </summary>
        public static byte[] UnwrapItemKey(string wrappedKeyJson, byte[] ownerPublicKey, byte[] ownerPrivateKey)
        {
            if (string.IsNullOrWhiteSpace(wrappedKeyJson)) return null;
            if (ownerPublicKey == null || ownerPublicKey.Length != VaultPublicKeyBytes) return null;
            if (ownerPrivateKey == null || ownerPrivateKey.Length != VaultPrivateKeyBytes) return null;

            try
            {
                Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(wrappedKeyJson);
                if (data == null || !data.ContainsKey("ciphertext") || !data.ContainsKey("nonce")) return null;

                byte[] ciphertext = FromBase64Flexible(data["ciphertext"]);
                byte[] nonce = FromBase64Flexible(data["nonce"]);

                if (ciphertext == null || nonce == null || nonce.Length != ItemNonceBytes) return null;

                // A recipient-wrapped key carries the sender's public key under
                // "owner_public_key", and that key is preferred when it decodes to 32 bytes. The
                // caller's own public key is always tried second, which covers self-wrapped keys.
                byte[] primaryPublicKey = ownerPublicKey;
                string embeddedPublicKey;
                if (data.TryGetValue("owner_public_key", out embeddedPublicKey) && !string.IsNullOrEmpty(embeddedPublicKey))
                {
                    byte[] parsedEmbedded = FromBase64Flexible(embeddedPublicKey);
                    if (parsedEmbedded != null && parsedEmbedded.Length == VaultPublicKeyBytes)
                    {
                        primaryPublicKey = parsedEmbedded;
                    }
                }

                // When there is no valid embedded key, both entries are the same key, so the same
                // decryption is attempted twice before null is returned.
                byte[][] candidatePublicKeys = new byte[][] { primaryPublicKey, ownerPublicKey };
                foreach (byte[] candidate in candidatePublicKeys)
                {
                    if (candidate == null || candidate.Length != VaultPublicKeyBytes) continue;

                    byte[] plaintext = Sodium.BoxDecrypt(ciphertext, nonce, candidate, ownerPrivateKey);
                    if (plaintext == null) continue;
                    if (plaintext.Length == ItemKeyBytes) return plaintext;

                    // A plaintext longer than 32 bytes is read as UTF-8 base64 text of the key,
                    // such as 43 base64url characters decoding to 32 bytes. Any other length is
                    // skipped.
                    if (plaintext.Length > ItemKeyBytes)
                    {
                        string wrapped = Encoding.UTF8.GetString(plaintext);
                        byte[] decodedFromText = FromBase64Flexible(wrapped);
                        if (decodedFromText != null && decodedFromText.Length == ItemKeyBytes) return decodedFromText;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Boxes the item key from the owner's private key to the recipient's public key. It also
        /// stores the owner's public key so the recipient can pass it as the sender key when
        /// unwrapping. ownerPublicKeyBase64 is not checked; an empty value leaves the recipient
        /// with its own public key as the only candidate.
        /// </summary>
        public static string WrapItemKeyForRecipient(byte[] itemKeyBytes, byte[] recipientPublicKey, byte[] ownerPrivateKey, string ownerPublicKeyBase64)
        {
            if (itemKeyBytes == null || itemKeyBytes.Length != ItemKeyBytes) throw new ArgumentException("itemKeyBytes must be 32 bytes");
            if (recipientPublicKey == null || recipientPublicKey.Length != VaultPublicKeyBytes) throw new ArgumentException("recipientPublicKey must be 32 bytes");
            if (ownerPrivateKey == null || ownerPrivateKey.Length != VaultPrivateKeyBytes) throw new ArgumentException("ownerPrivateKey must be 32 bytes");

            byte[] nonce = RandomBytes(ItemNonceBytes);
            byte[] ciphertext = Sodium.BoxEncrypt(itemKeyBytes, nonce, recipientPublicKey, ownerPrivateKey);

            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["ciphertext"] = ToBase64UrlNoPadding(ciphertext),
                ["nonce"] = ToBase64UrlNoPadding(nonce),
                ["owner_public_key"] = ownerPublicKeyBase64 ?? string.Empty
            });
        }

        #endregion

        #region Recovery Code

        /// <summary>
        /// Creates a new recovery code and a copy of the session private key sealed under it,
        /// returning (display code, "salt:nonce.ciphertext"). It requires an unlocked session and
        /// returns null on any failure.
        /// </summary>
        public static Tuple<string, string> GenerateRecoveryCodePayload()
        {
            if (!VaultSession.IsUnlocked) return null;

            try
            {
                string recoveryCode = GenerateRecoveryPhrase();
                string normalized = NormalizeRecoveryCodeForKdf(recoveryCode);

                byte[] hashedPhrase;
                using (SHA256 sha = SHA256.Create())
                {
                    hashedPhrase = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                }

                byte[] recoverySalt = RandomBytes(SaltBytes);
                // The normalised code is hashed with SHA-256, and the hash's standard base64 text
                // is the Argon2 password with an empty email. This mirrors
                // TryDecryptWithRecoveryCode exactly, so the same code validates later.
                byte[] kek = DeriveKek(string.Empty, Convert.ToBase64String(hashedPhrase), recoverySalt, DefaultKdfMemory, DefaultKdfIterations, DefaultKdfParallelism);
                Clear(hashedPhrase);

                if (kek == null || kek.Length != KekBytes) return null;

                string encryptedVaultKey = EncryptVaultPrivateKey(VaultSession.PrivateKeyRaw, kek);
                Clear(kek);

                if (string.IsNullOrEmpty(encryptedVaultKey)) return null;

                // The ':' separator never occurs in base64url, so TryParseRecoveryPayload's split
                // at the first colon gets the salt and payload back.
                string encryptedVaultKeyWithRecovery = ToBase64UrlNoPadding(recoverySalt) + ":" + encryptedVaultKey;
                string displayRecoveryCode = FormatRecoveryCodeForDisplay(recoveryCode);

                return Tuple.Create(displayRecoveryCode, encryptedVaultKeyWithRecovery);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds 24 upper-case letters and digits in groups of 6-4-4-4-6 joined by '-'. Each
        /// character reads four random bytes as an Int32, takes the absolute value and reduces it
        /// modulo 36 to index the alphabet; a value of 40, for example, gives index 4, which is
        /// 'E'.
        /// </summary>
        private static string GenerateRecoveryPhrase()
        {
            var rng = RandomNumberGenerator.Create();
            var parts = new string[5];
            int[] sizes = { 6, 4, 4, 4, 6 };
            for (int i = 0; i < 5; i++)
            {
                var buf = new byte[sizes[i] * 4];
                rng.GetBytes(buf);
                var sb = new System.Text.StringBuilder();
                for (int j = 0; j < sizes[i]; j++)
                {
                    int idx = Math.Abs(BitConverter.ToInt32(buf, j * 4)) % 36; // 26 letters + 10 digits
                    sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[idx]);
                }
                parts[i] = sb.ToString();
            }
            return string.Join("-", parts);
        }

        /// <summary>
        /// Drops every character that is not a letter or digit and upper-cases the rest, so
        /// "abcd-ef 12" becomes "ABCDEF12". Null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeRecoveryCodeForKdf(string recoveryCode)
        {
            if (string.IsNullOrWhiteSpace(recoveryCode)) return string.Empty;
            return new string(recoveryCode.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>
        /// Hashes the code, derives the recovery KEK and opens the payload, returning null on a
        /// blank code, a bad KEK or a failed decrypt. The finally block zeroes the hash and KEK on
        /// every path, while exceptions still reach the catch in ValidateRecoveryCode.
        /// </summary>
        private static byte[] TryDecryptWithRecoveryCode(string recoveryCodeForKdf, string encryptedVaultKeyPayload, byte[] recoveryKeySalt, long recoveryKdfMemory, int recoveryKdfIterations, int recoveryKdfParallelism)
        {
            if (string.IsNullOrWhiteSpace(recoveryCodeForKdf)) return null;

            byte[] hashedRecoveryCode = null;
            byte[] recoveryKek = null;
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    hashedRecoveryCode = sha.ComputeHash(Encoding.UTF8.GetBytes(recoveryCodeForKdf));
                }

                recoveryKek = DeriveKek(string.Empty, Convert.ToBase64String(hashedRecoveryCode), recoveryKeySalt, recoveryKdfMemory, recoveryKdfIterations, recoveryKdfParallelism);
                if (recoveryKek == null || recoveryKek.Length != KekBytes) return null;

                return DecryptVaultPrivateKey(encryptedVaultKeyPayload, recoveryKek);
            }
            finally
            {
                if (recoveryKek != null) Clear(recoveryKek);
                if (hashedRecoveryCode != null) Clear(hashedRecoveryCode);
            }
        }

        /// <summary>
        /// Returns true only with a non-empty decoded salt and a non-blank payload. The out values
        /// are still assigned when it returns false. The split limit of 2 keeps any later colons
        /// inside the payload part.
        /// </summary>
        private static bool TryParseRecoveryPayload(string recoveryPayload, string explicitRecoverySalt, out byte[] recoverySalt, out string encryptedVaultKeyPayload)
        {
            recoverySalt = null;
            encryptedVaultKeyPayload = string.Empty;

            if (!string.IsNullOrWhiteSpace(explicitRecoverySalt))
            {
                recoverySalt = FromBase64Original(explicitRecoverySalt);
                encryptedVaultKeyPayload = recoveryPayload ?? string.Empty;
                return recoverySalt != null && recoverySalt.Length > 0 && !string.IsNullOrWhiteSpace(encryptedVaultKeyPayload);
            }

            string[] payloadParts = (recoveryPayload ?? string.Empty).Split(new char[] { ':' }, 2);
            if (payloadParts.Length != 2) return false;

            recoverySalt = FromBase64Original(payloadParts[0]);
            encryptedVaultKeyPayload = payloadParts[1];
            return recoverySalt != null && recoverySalt.Length > 0 && !string.IsNullOrWhiteSpace(encryptedVaultKeyPayload);
        }

        #endregion

        #region Item Key Unwrap

        /// <summary>
        /// Picks which wrapped copy of the item key to open with the session key pair. Share data
        /// wins: if ShareData holds a recipient-wrapped key, item.EncryptedItemKey is never tried,
        /// even when the shared unwrap fails.
        /// </summary>
        public static byte[] GetItemKey(VaultItem item)
        {
            if (item == null || !VaultSession.IsUnlocked) return null;
            try
            {
                // The session public key is stored as text and must decode to 32 bytes before any
                // unwrap.
                byte[] vaultPub = FromBase64Flexible(VaultSession.PublicKey);
                if (vaultPub == null || vaultPub.Length != VaultPublicKeyBytes) return null;

                // Shared item: unwrap item key from ShareData.EncryptedItemKeyForRecipient
                if (item.ShareData != null && !string.IsNullOrEmpty(item.ShareData.EncryptedItemKeyForRecipient))
                {
                    return UnwrapItemKey(item.ShareData.EncryptedItemKeyForRecipient, vaultPub, VaultSession.PrivateKeyRaw);
                }

                // Owned item: unwrap item key from item.EncryptedItemKey
                if (string.IsNullOrEmpty(item.EncryptedItemKey)) return null;
                return UnwrapItemKey(item.EncryptedItemKey, vaultPub, VaultSession.PrivateKeyRaw);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// EncryptedSharedKeyJson is the version 2 record; LinkSecretBase64Url is the snapshot key,
        /// which that record holds only in sealed form.
        /// </summary>
        public sealed class PublicShareV2Package
        {
            public string EncryptedSharedKeyJson { get; set; }

            public string LinkSecretBase64Url { get; set; }
        }

        /// <summary>
        /// Decrypts the item's name and non-empty fields into a plaintext JSON snapshot, then
        /// encrypts it under a fresh random link secret. The link secret is sealed to the vault's
        /// own public key. Returns null if the item key, any decryption, the encryption or the
        /// sealing fails, or if no field has a value.
        /// </summary>
        public static PublicShareV2Package CreatePublicSharePackage(VaultItem item)
        {
            if (item == null)
            {
                return null;
            }

            byte[] itemKey = null;
            byte[] linkSecret = null;
            byte[] nonce = null;
            byte[] snapshotBytes = null;
            byte[] aad = null;
            byte[] encryptedSnapshot = null;
            byte[] recipientPublicKey = null;
            byte[] encryptedSharedKey = null;

            try
            {
                itemKey = VaultCrypto.GetItemKey(item);
                // The item key must be exactly 32 bytes.
                if (itemKey == null || itemKey.Length != ItemKeyBytes)
                {
                    return null;
                }

                // The name uses the same rules as field values: blank means empty, and a non-blank
                // value that fails to decrypt aborts.
                string resolvedName = ResolvePublicShareValue(item.Name, itemKey);
                if (resolvedName == null)
                {
                    return null;
                }

                List<object> resolvedFields = new List<object>();
                foreach (VaultItemEncryptedField field in item.EncryptedFields ?? new List<VaultItemEncryptedField>())
                {
                    if (field == null)
                    {
                        continue;
                    }

                    // A field that fails to decrypt aborts the whole package rather than
                    // publishing a partial snapshot.
                    string resolvedFieldValue = ResolvePublicShareValue(field.EncryptedValue, itemKey);
                    if (resolvedFieldValue == null)
                    {
                        return null;
                    }

                    // Skip empty fields
                    if (string.IsNullOrEmpty(resolvedFieldValue))
                    {
                        continue;
                    }

                    resolvedFields.Add(new
                    {
                        field_name = field.FieldName,
                        field_label = field.FieldLabel,
                        field_type = field.FieldType,
                        value = resolvedFieldValue
                    });
                }

                List<object> resolvedCustomFields = new List<object>();
                foreach (VaultCustomField customField in item.CustomFieldsMetadata ?? new List<VaultCustomField>())
                {
                    if (customField == null)
                    {
                        continue;
                    }

                    string resolvedCustomValue = ResolvePublicShareValue(customField.EncryptedValue, itemKey);
                    if (resolvedCustomValue == null)
                    {
                        return null;
                    }

                    // Skip empty custom fields
                    if (string.IsNullOrEmpty(resolvedCustomValue))
                    {
                        continue;
                    }

                    resolvedCustomFields.Add(new
                    {
                        name = customField.Name,
                        type = customField.Type,
                        value = resolvedCustomValue
                    });
                }

                // A snapshot with a name but no non-empty standard or custom field is refused.
                if (resolvedFields.Count == 0 && resolvedCustomFields.Count == 0)
                {
                    return null;
                }

                var publicPayload = new
                {
                    name = resolvedName,
                    vault_item_type = item.VaultItemType,
                    fields = resolvedFields,
                    custom_fields = resolvedCustomFields
                };

                // Null properties, such as a missing field label, are left out of the snapshot
                // JSON rather than written as null.
                string snapshotJson = JsonConvert.SerializeObject(publicPayload, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                snapshotBytes = Encoding.UTF8.GetBytes(snapshotJson);

                // The link secret is the snapshot's symmetric key, generated per package so each
                // share has its own key.
                linkSecret = RandomBytes(32);
                nonce = RandomBytes(24);
                aad = Encoding.UTF8.GetBytes(PublicShareSnapshotAad);

                // The output needs room for the plaintext plus the 16-byte Poly1305 tag; SaltBytes
                // serves here only because its value is also 16.
                encryptedSnapshot = new byte[snapshotBytes.Length + SaltBytes];
                ulong encryptedSnapshotLength = 0;

                // The null argument fills libsodium's unused nsec slot, and the AAD ties the
                // ciphertext to PublicShareSnapshotAad.
                int rc = global::Obdavex.Encryption.Sodium.crypto_aead_xchacha20poly1305_ietf_encrypt(
                    encryptedSnapshot,
                    ref encryptedSnapshotLength,
                    snapshotBytes,
                    (ulong)snapshotBytes.Length,
                    aad,
                    (ulong)aad.Length,
                    null,
                    nonce,
                    linkSecret);

                if (rc != 0)
                {
                    return null;
                }

                // The reported length must be non-zero and fit the buffer; a shorter length is
                // trimmed by the copy below.
                if (encryptedSnapshotLength == 0UL || encryptedSnapshotLength > (ulong)encryptedSnapshot.Length)
                {
                    return null;
                }

                if ((ulong)encryptedSnapshot.Length != encryptedSnapshotLength)
                {
                    byte[] slicedSnapshot = new byte[encryptedSnapshotLength];
                    Buffer.BlockCopy(encryptedSnapshot, 0, slicedSnapshot, 0, (int)encryptedSnapshotLength);
                    Clear(encryptedSnapshot);
                    encryptedSnapshot = slicedSnapshot;
                }

                // Sealing to the vault's own public key lets the owner recover the link secret
                // later with GetPublicShareLinkSecret; a sealed box needs no sender private key.
                recipientPublicKey = ParsePublicKey(VaultSession.PublicKey);
                if (recipientPublicKey == null || recipientPublicKey.Length != VaultPublicKeyBytes)
                {
                    return null;
                }

                encryptedSharedKey = Sodium.SealBoxEncrypt(linkSecret, recipientPublicKey);
                if (encryptedSharedKey == null || encryptedSharedKey.Length == 0)
                {
                    return null;
                }

                var jsonObj = new
                {
                    version = 2,
                    cipher = "xchacha20poly1305-ietf",
                    nonce = ToBase64UrlNoPadding(nonce),
                    encrypted_snapshot = ToBase64UrlNoPadding(encryptedSnapshot),
                    owner_wrapped_link_secret = ToBase64UrlNoPadding(encryptedSharedKey)
                };

                return new PublicShareV2Package
                {
                    EncryptedSharedKeyJson = JsonConvert.SerializeObject(jsonObj),
                    LinkSecretBase64Url = ToBase64UrlNoPadding(linkSecret)
                };
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // These calls run after the returned strings were built, so zeroing the arrays
                // does not change them. Buffers left null by an early return are skipped by Clear.
                Clear(itemKey);
                Clear(linkSecret);
                Clear(nonce);
                Clear(snapshotBytes);
                Clear(aad);
                Clear(encryptedSnapshot);
                Clear(recipientPublicKey);
                Clear(encryptedSharedKey);
            }
        }

        /// <summary>
        /// Expects JSON with "public_key", "private_key" and "encrypted_snapshot" in base64 or
        /// base64url, and opens the snapshot as a sealed box with that key pair. A missing entry, a
        /// key of the wrong length, an empty payload, a failed open or an exception gives an empty
        /// string.
        /// </summary>
        public static string DecryptPublicShare(string encryptedSharedKeyJson)
        {
            if (string.IsNullOrWhiteSpace(encryptedSharedKeyJson))
            {
                return string.Empty;
            }

            try
            {
                Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(encryptedSharedKeyJson);
                if (data == null)
                {
                    return string.Empty;
                }

                string publicKeyBase64;
                string privateKeyBase64;
                string encryptedPayloadBase64;

                if (!data.TryGetValue("public_key", out publicKeyBase64) ||
                    !data.TryGetValue("private_key", out privateKeyBase64) ||
                    !data.TryGetValue("encrypted_snapshot", out encryptedPayloadBase64))
                {
                    return string.Empty;
                }

                byte[] publicKey = FromBase64Flexible(publicKeyBase64);
                byte[] privateKey = FromBase64Flexible(privateKeyBase64);

                if (publicKey == null || publicKey.Length != VaultPublicKeyBytes ||
                    privateKey == null || privateKey.Length != VaultPrivateKeyBytes)
                {
                    return string.Empty;
                }

                byte[] encryptedPayload = FromBase64Flexible(encryptedPayloadBase64);
                if (encryptedPayload == null || encryptedPayload.Length == 0)
                {
                    return string.Empty;
                }

                byte[] plaintext = Sodium.SealBoxDecrypt(encryptedPayload, publicKey, privateKey);
                return plaintext != null ? Encoding.UTF8.GetString(plaintext) : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reverses the sealing step in CreatePublicSharePackage. It opens
        /// "owner_wrapped_link_secret" from a version 2 record with the session key pair and
        /// returns the same base64url text as LinkSecretBase64Url, or an empty string.
        /// </summary>
        public static string GetPublicShareLinkSecret(string encryptedSharedKeyJson)
        {
            if (string.IsNullOrWhiteSpace(encryptedSharedKeyJson) || !VaultSession.IsUnlocked)
            {
                return string.Empty;
            }

            byte[] vaultPublicKey = null;
            byte[] encryptedSharedKey = null;
            byte[] linkSecret = null;

            try
            {
                JObject data = JObject.Parse(encryptedSharedKeyJson);
                // A missing version, or anything other than the integer 2, ends with an empty
                // string, either here or through the catch.
                if (data["version"]?.Value<int?>() != 2)
                {
                    return string.Empty;
                }

                string ownerWrappedLinkSecret = data["owner_wrapped_link_secret"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(ownerWrappedLinkSecret))
                {
                    return string.Empty;
                }

                vaultPublicKey = ParsePublicKey(VaultSession.PublicKey);
                if (vaultPublicKey == null || vaultPublicKey.Length != VaultPublicKeyBytes ||
                    VaultSession.PrivateKeyRaw == null || VaultSession.PrivateKeyRaw.Length != VaultPrivateKeyBytes)
                {
                    return string.Empty;
                }

                encryptedSharedKey = FromBase64Flexible(ownerWrappedLinkSecret);
                if (encryptedSharedKey == null || encryptedSharedKey.Length == 0)
                {
                    return string.Empty;
                }

                linkSecret = Sodium.SealBoxDecrypt(encryptedSharedKey, vaultPublicKey, VaultSession.PrivateKeyRaw);
                if (linkSecret == null || linkSecret.Length != 32)
                {
                    return string.Empty;
                }

                return ToBase64UrlNoPadding(linkSecret);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                // Only local arrays are zeroed; vaultPublicKey is a freshly decoded copy, and the
                // session's private key is left intact.
                Clear(vaultPublicKey);
                Clear(encryptedSharedKey);
                Clear(linkSecret);
            }
        }

        /// <summary>
        /// Has three outcomes. Blank input gives empty, so the field is skipped; successful
        /// decryption gives the text; anything else gives null, which callers treat as abort. A
        /// stored value that decrypts to an empty string also yields null, because DecryptItemField
        /// returns empty for both.
        /// </summary>
        private static string ResolvePublicShareValue(string rawValue, byte[] itemKey)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return string.Empty;
            }

            string decrypted = DecryptItemField(rawValue, itemKey);
            return string.IsNullOrEmpty(decrypted) ? null : decrypted;
        }

        #endregion
    }
}
