extern alias SodiumLib;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SodiumLib::Sodium;

namespace Obdavex.Encryption
{
    /// <summary>
    /// The libsodium calls the vault makes. Box, sealed box and secretbox go through Sodium.Core,
    /// which gives libsodium's combined form: the 16-byte MAC followed by the ciphertext. A failed
    /// open returns null, as callers test for, instead of throwing.
    /// </summary>
    public static class Sodium
    {
        static Sodium()
        {
            SodiumCore.Init();
        }

        public static byte[] SecretBoxEncrypt(byte[] message, byte[] nonce, byte[] key)
        {
            return SecretBox.Create(message, nonce, key);
        }

        public static byte[] SecretBoxDecrypt(byte[] ciphertext, byte[] nonce, byte[] key)
        {
            try { return SecretBox.Open(ciphertext, nonce, key); }
            catch (CryptographicException) { return null; }
        }

        public static byte[] BoxEncrypt(byte[] message, byte[] nonce, byte[] publicKey, byte[] privateKey)
        {
            return PublicKeyBox.Create(message, nonce, privateKey, publicKey);
        }

        public static byte[] BoxDecrypt(byte[] ciphertext, byte[] nonce, byte[] publicKey, byte[] privateKey)
        {
            try { return PublicKeyBox.Open(ciphertext, nonce, privateKey, publicKey); }
            catch (CryptographicException) { return null; }
        }

        public static byte[] SealBoxEncrypt(byte[] message, byte[] recipientPublicKey)
        {
            return SealedPublicKeyBox.Create(message, recipientPublicKey);
        }

        public static byte[] SealBoxDecrypt(byte[] ciphertext, byte[] publicKey, byte[] privateKey)
        {
            try { return SealedPublicKeyBox.Open(ciphertext, privateKey, publicKey); }
            catch (CryptographicException) { return null; }
        }

        /// <summary>
        /// The raw libsodium call: c receives the ciphertext with its 16-byte tag appended and clen
        /// its length. Returns 0 on success.
        /// </summary>
        [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
        public static extern int crypto_aead_xchacha20poly1305_ietf_encrypt(byte[] c, ref ulong clen, byte[] m, ulong mlen, byte[] ad, ulong adlen, byte[] nsec, byte[] npub, byte[] k);
    }
}
