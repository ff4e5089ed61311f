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
    /// <summary>The vault key, item keys, recovery code and public shares, as the vault view models use them.</summary>
    [Collection("VaultSession")]
    public class VaultCryptoTests
    {
        // What the server hands back at unlock for a vault created with this request.
        private static VaultUnlockData Stored(VaultCreateRequest r) => new VaultUnlockData
        {
            EncryptedVaultKey = r.EncryptedVaultKey, PublicKey = r.PublicKey, KdfSalt = r.KdfSalt,
            KdfMemory = r.KdfMemory, KdfIterations = r.KdfIterations, KdfParallelism = r.KdfParallelism
        };

        // An item of the unlocked vault: its key wrapped to the vault's own key pair, its name under that key.
        private static VaultItem OwnedItem(string name, byte[] itemKey) => new VaultItem
        {
            EncryptedItemKey = VaultCrypto.WrapItemKey(itemKey, VaultCrypto.ParsePublicKey(VaultSession.PublicKey), VaultSession.PrivateKeyRaw),
            Name = VaultCrypto.EncryptItemField(name, itemKey)
        };

        [Fact]
        public void CreatedVault_UnlocksWithItsMasterPassword_AndRefusesAWrongOne()
        {
            VaultCreateRequest created = VaultCrypto.CreateVault("alice@example.test", "correct horse");
            VaultSession.Clear();

            Assert.False(VaultCrypto.UnlockVault("alice@example.test", "wrong horse", Stored(created)));
            Assert.False(VaultSession.IsUnlocked);
            // The email as typed with capitals still unlocks through its lowercase form.
            Assert.True(VaultCrypto.UnlockVault("Alice@Example.test", "correct horse", Stored(created)));
            Assert.Equal(created.PublicKey, VaultSession.PublicKey);
        }

        [Fact]
        public void ItemField_EncryptedUnderItsWrappedItemKey_Decrypts()
        {
            VaultCrypto.CreateVault("owner@example.test", "pw");
            byte[] itemKey = VaultCrypto.GenerateItemKey();
            VaultItem item = OwnedItem("Mail login", itemKey);

            Assert.Equal("Mail login", VaultCrypto.DecryptItemField(item.Name, VaultCrypto.GetItemKey(item)));
            Assert.Equal(string.Empty, VaultCrypto.DecryptItemField(item.Name, VaultCrypto.GenerateItemKey()));
        }

        [Fact]
        public void ItemKey_WrappedForRecipient_UnwrapsWithRecipientsPrivateKey()
        {
            VaultCreateRequest bob = VaultCrypto.CreateVault("bob@example.test", "bob pw");
            VaultCrypto.CreateVault("owner@example.test", "pw");
            byte[] itemKey = VaultCrypto.GenerateItemKey();
            string wrapped = VaultCrypto.WrapItemKeyForRecipient(itemKey, VaultCrypto.ParsePublicKey(bob.PublicKey), VaultSession.PrivateKeyRaw, VaultSession.PublicKey);
            var shared = new VaultItem { ShareData = new VaultItemShareData { EncryptedItemKeyForRecipient = wrapped } };

            Assert.Null(VaultCrypto.GetItemKey(shared)); // the owner's own key pair does not open it
            Assert.True(VaultCrypto.UnlockVault("bob@example.test", "bob pw", Stored(bob)));
            Assert.Equal(itemKey, VaultCrypto.GetItemKey(shared));
        }

        [Fact]
        public void RecoveryCode_Validates_AndLetsTheMasterPasswordBeReset()
        {
            VaultCreateRequest created = VaultCrypto.CreateVault("carol@example.test", "forgotten");
            var payload = VaultCrypto.GenerateRecoveryCodePayload();
            var data = new VaultRecoveryKeyData { EncryptedVaultKeyWithRecovery = payload.Item2, PublicKey = created.PublicKey };
            VaultSession.Clear();

            Assert.False(VaultCrypto.ValidateRecoveryCode("AAAAAAAAAAAAAAAAAAAAAAAA", data));
            Assert.True(VaultCrypto.ValidateRecoveryCode(payload.Item1.ToUpperInvariant(), data));
            VaultChangeMasterPasswordRequest reset = VaultCrypto.ResetMasterPassword("carol@example.test", "new pw", payload.Item1);
            VaultSession.Clear();

            var stored = Stored(created);
            stored.EncryptedVaultKey = reset.NewEncryptedVaultKey;
            stored.KdfSalt = reset.NewKdfSalt;
            Assert.True(VaultCrypto.UnlockVault("carol@example.test", "new pw", stored));
        }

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
