// Stands in for Chaos.NaCl's MontgomeryCurve25519 (GetPublicKey only), computed by libsodium's
// crypto_scalarmult_base through Sodium.Core.
using System;

namespace Chaos.NaCl
{
    public static class MontgomeryCurve25519
    {
        /// <summary>The X25519 public key of a 32-byte private key (the key is clamped, as in NaCl).</summary>
        public static byte[] GetPublicKey(byte[] privateKey)
        {
            if (privateKey == null) throw new ArgumentNullException(nameof(privateKey));
            if (privateKey.Length != 32) throw new ArgumentException("privateKey.Length must be 32");
            return Sodium.ScalarMult.Base(privateKey);
        }
    }
}
