extern alias SodiumLib;

using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.ViewModels.HomeStack;
using Xunit;

// VaultSession is process-wide state that several test classes unlock: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obdavex.Tests
{
    /// <summary>The public share package, as the share overlay makes it and the link's page opens it.</summary>
    public class VaultCryptoTests
    {
        // An item of the unlocked vault: its key wrapped to the vault's own key pair, its name under that key.
        private static VaultItem OwnedItem(string name, byte[] itemKey) => new VaultItem
        {
            EncryptedItemKey = VaultCrypto.WrapItemKey(itemKey, VaultCrypto.ParsePublicKey(VaultSession.PublicKey), VaultSession.PrivateKeyRaw),
            Name = VaultCrypto.EncryptItemField(name, itemKey)
        };

        [Fact]
        public void PublicSharePackage_OpensWithItsLinkSecret()
        {
            VaultCrypto.CreateVault("owner@example.test", "pw");
            byte[] itemKey = VaultCrypto.GenerateItemKey();
            VaultItem item = OwnedItem("Bank", itemKey);
            item.EncryptedFields = new List<VaultItemEncryptedField> { new VaultItemEncryptedField { FieldName = "password", EncryptedValue = VaultCrypto.EncryptItemField("s3cret", itemKey) } };

            VaultCrypto.PublicShareV2Package package = VaultCrypto.CreatePublicSharePackage(item);
            // The owner gets the link secret back from the stored package to rebuild the link.
            Assert.Equal(package.LinkSecretBase64Url, VaultCrypto.GetPublicShareLinkSecret(package.EncryptedSharedKeyJson));

            // Whoever holds the link opens the snapshot with the secret from its #key= part.
            JObject json = JObject.Parse(package.EncryptedSharedKeyJson);
            byte[] snapshot = SodiumLib::Sodium.SecretAeadXChaCha20Poly1305.Decrypt(B64Url((string)json["encrypted_snapshot"]), B64Url((string)json["nonce"]),
                B64Url(package.LinkSecretBase64Url), Encoding.UTF8.GetBytes("secpath-public-share-snapshot:v2"));
            JObject opened = JObject.Parse(Encoding.UTF8.GetString(snapshot));
            Assert.Equal("Bank", (string)opened["name"]);
            Assert.Equal("s3cret", (string)opened["fields"][0]["value"]);

            // The request carries the package; whole hours given in minutes move into hours.
            VaultPublicShareCreateRequest request = VaultPublicShareRequestFactory.Build("item-1", package.EncryptedSharedKeyJson, " ", 120, null, 5, true, false);
            Assert.Equal(((int?)null, (int?)2, (string)null, "yes", "no"), (request.ExpiresInMinutes, request.ExpiresInHours, request.Password, request.CanDownload, request.AllowCopy));
        }

        private static byte[] B64Url(string s) => System.Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
    }
}
