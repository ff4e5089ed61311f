// Stands in for Chaos.NaCl's XSalsa20Poly1305 (Encrypt and TryDecrypt on byte arrays), done by
// libsodium's crypto_secretbox_easy through Sodium.Core. Same format: the 16-byte MAC followed
// by the ciphertext; TryDecrypt returns null when the MAC does not verify and throws
// ArgumentException on a wrong key, nonce or ciphertext size.
using System;
using System.Security.Cryptography;

namespace Chaos.NaCl
{
    public static class XSalsa20Poly1305
    {
        private const int KeySizeInBytes = 32;
        private const int NonceSizeInBytes = 24;
        private const int MacSizeInBytes = 16;

        public static byte[] Encrypt(byte[] message, byte[] key, byte[] nonce)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            Check(key, nonce);
            return Sodium.SecretBox.Create(message, nonce, key);
        }

        public static byte[] TryDecrypt(byte[] ciphertext, byte[] key, byte[] nonce)
        {
            if (ciphertext == null) throw new ArgumentNullException(nameof(ciphertext));
            Check(key, nonce);
            if (ciphertext.Length < MacSizeInBytes) throw new ArgumentException("ciphertext.Length < 16");
            try { return Sodium.SecretBox.Open(ciphertext, nonce, key); }
            catch (CryptographicException) { return null; }
        }

        private static void Check(byte[] key, byte[] nonce)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (nonce == null) throw new ArgumentNullException(nameof(nonce));
            if (key.Length != KeySizeInBytes) throw new ArgumentException("key.Length != 32");
            if (nonce.Length != NonceSizeInBytes) throw new ArgumentException("nonce.Length != 24");
        }
    }
}
