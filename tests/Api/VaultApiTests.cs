/*
 * Drives the vault end to end through VaultApiCalls and VaultCrypto. Each test makes a fresh
 * account, creates its vault, and adds Password items. Each item gets its own random key, which
 * encrypts its name and field values and is stored wrapped with the owner's keys. Reading an item
 * recovers that key and decrypts each value, as the panels do. Sharing tests create the recipient
 * first and the owner second, so the owner's session is current while sharing. They then switch
 * accounts with SwitchToAsync, because AuthSession and VaultSession hold one user at a time. The
 * tests cover items, folders, trash, shares, public links, family vaults, activity logs, recovery
 * codes, master password changes and CSV import and export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.ViewModels.HomeStack;
using Xunit;

namespace Obdavex.Tests.Api
{
    /// <summary>Vault jobs through VaultApiCalls and VaultCrypto, as the view models call them, against the stand-in.</summary>
    [Collection(BackendCollection.Name)]
    public class VaultApiTests
    {
        /// <summary>
        /// Every test account uses this master password; the change and reset tests replace it for
        /// their own account only.
        /// </summary>
        private const string Master = "correct horse battery";
        private readonly BackendFixture _backend;
        public VaultApiTests(BackendFixture backend) => _backend = backend;

        /// <summary>Signs up a new account and creates its vault as the unlock page does; the vault is left unlocked.</summary>
        private async Task<string> NewVaultAsync()
        {
            var email = $"{Guid.NewGuid():N}@example.test";
            await _backend.SignUpAndLogInAsync(email);
            // The same address must be passed again to UnlockVault and ResetMasterPassword for
            // this account.
            Assert.True((await VaultApiCalls.VaultCreateAsync(VaultCrypto.CreateVault(email, Master))).Success);
            return email;
        }

        private static async Task<bool> UnlockAsync(string email, string master = Master) =>
            VaultCrypto.UnlockVault(email, master, (await VaultApiCalls.VaultUnlockAsync()).Data);

        /// <summary>Logs an existing account in again and unlocks its vault.</summary>
        private static async Task SwitchToAsync(string email)
        {
            // Uses the helper's default password and udid, so switching back does not register a
            // new device.
            var login = await ApiCalls.LoginAsync(email, "password1", "udid-1");
            // The new tokens make the following vault calls act as this account.
            AuthSession.SetTokens(login.Data.AccessToken, login.Data.RefreshToken, persist: false);
            Assert.True(await UnlockAsync(email));
        }

        /// <summary>Adds a Password item as the add panel does: a new item key wrapped for the owner encrypts every value.</summary>
        private static async Task<VaultItem> CreateItemAsync(string name, string password, string folderId = null)
        {
            // The item type's field list supplies the field uuids and names. First throws if the
            // server offers no "password" type.
            var type = (await VaultApiCalls.VaultGetItemTypesAsync()).Data.First(t => t.Code == "password");
            var key = VaultCrypto.GenerateItemKey();
            var response = await VaultApiCalls.VaultCreateItemAsync(new VaultItemCreateRequest
            {
                VaultItemTypeId = type.Uuid,
                EncryptedName = VaultCrypto.EncryptItemField(name, key),
                EncryptedItemKey = VaultCrypto.WrapItemKey(key, VaultCrypto.ParsePublicKey(VaultSession.PublicKey), VaultSession.PrivateKeyRaw),
                FolderId = folderId,
                EncryptedFields = type.Fields.Where(f => f.Name == "username" || f.Name == "password").Select(f => new VaultEncryptedField
                {
                    ServiceFieldUuid = f.Uuid, Uuid = f.Uuid, FieldName = f.Name, FieldLabel = f.Label, FieldType = f.Type,
                    EncryptedValue = VaultCrypto.EncryptItemField(f.Name == "password" ? password : "ann", key)
                }).ToList()
            });
            Assert.True(response.Success);
            return response.Data;
        }

        /// <summary>The item's name and field values, decrypted with its key as the detail panel does.</summary>
        private static Dictionary<string, string> Decrypt(VaultItem item)
        {
            var key = VaultCrypto.GetItemKey(item);
            // Fields are keyed by FieldName, so two fields with the same name would make
            // ToDictionary throw.
            var values = item.EncryptedFields.ToDictionary(f => f.FieldName, f => VaultCrypto.DecryptItemField(f.EncryptedValue, key));
            // The name is added after the fields, so a field called "name" would be overwritten.
            values["name"] = VaultCrypto.DecryptItemField(item.Name, key);
            return values;
        }

        private static async Task<VaultItem> GetAsync(string uuid) => (await VaultApiCalls.VaultGetItemAsync(uuid)).Data;

        private static async Task<string> CreateFolderAsync(string name) =>
            (await VaultApiCalls.VaultCreateFolderAsync(new VaultFolderRequest { Name = name, Icon = "folder", Color = "#4F46E5" })).Data.Uuid;

        [Fact]
        public async Task CreateVault_ThenUnlock()
        {
            var email = $"{Guid.NewGuid():N}@example.test";
            await _backend.SignUpAndLogInAsync(email);
            // A new account starts without a vault.
            Assert.False((await VaultApiCalls.VaultCheckAsync()).Data.HasVault);
            Assert.True((await VaultApiCalls.VaultCreateAsync(VaultCrypto.CreateVault(email, Master))).Success);
            Assert.True((await VaultApiCalls.VaultCheckAsync()).Data.HasVault);

            // Forgets the unlocked keys so the unlock below really derives them again.
            VaultSession.Clear();
            var kdf = await VaultApiCalls.VaultGetKdfParamsAsync();
            Assert.False(string.IsNullOrEmpty(kdf.Data.KdfSalt));
            Assert.True(await UnlockAsync(email));
            // Unlocking records the vault uuid that the key-derivation parameters report.
            Assert.Equal(kdf.Data.VaultUuid, VaultSession.VaultUuid);
        }

        [Fact]
        public async Task CreateItem_ListGetAndDecryptEachField()
        {
            await NewVaultAsync();
            var created = await CreateItemAsync("Mail", "s3cret!");

            var listed = (await VaultApiCalls.VaultGetItemsAsync(1)).Data;
            // The account is new, so the list must hold exactly the one created item.
            Assert.Equal(created.Uuid, Assert.Single(listed).Uuid);
            var values = Decrypt(await GetAsync(created.Uuid));
            Assert.Equal(("Mail", "ann", "s3cret!"), (values["name"], values["username"], values["password"]));
        }

        [Fact]
        public async Task EditItem_WithAttachedFile()
        {
            await NewVaultAsync();
            var item = await CreateItemAsync("Bank", "old");
            // Reuses the item's existing key. Only the password is re-encrypted, and every other
            // field is sent back as its existing ciphertext.
            var key = VaultCrypto.GetItemKey(item);
            var fields = item.EncryptedFields.Select(f => new VaultEncryptedField
            {
                ServiceFieldUuid = f.Uuid, EncryptedValue = f.FieldName == "password" ? VaultCrypto.EncryptItemField("new", key) : f.EncryptedValue
            }).ToList();
            var request = new VaultItemUpdateRequest { EncryptedName = VaultCrypto.EncryptItemField("Bank 2", key), EncryptedFields = fields };
            // Attaches three bytes under the first field's uuid, which is what the update request
            // refers to that field by.
            var file = new Dictionary<string, (byte[] bytes, string fileName)> { [fields[0].ServiceFieldUuid] = (new byte[] { 1, 2, 3 }, "a.bin") };
            Assert.True((await VaultApiCalls.VaultUpdateItemMultipartAsync(item.Uuid, request, fileFields: file)).Success);

            var edited = await GetAsync(item.Uuid);
            var values = Decrypt(edited);
            Assert.Equal(("Bank 2", "new"), (values["name"], values["password"]));
            // FileUrl is a path: the refusal check below prefixes a base address to it. The third
            // value returned is not used.
            var (bytes, fileName, _) = await VaultApiCalls.VaultDownloadFileAsync(edited.EncryptedFields[0].FileUrl);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.Equal("a.bin", fileName);
            // On another host the bearer token is not sent, so the same file is refused there.
            Assert.Null((await VaultApiCalls.VaultDownloadFileAsync(_backend.BaseUrl.Replace("127.0.0.1", "localhost") + edited.EncryptedFields[0].FileUrl)).bytes);
        }

        [Fact]
        public async Task MoveToFolder_ThenBulkMoveTwo()
        {
            await NewVaultAsync();
            // The two awaits run in order, so Work is created before Home.
            var (work, home) = (await CreateFolderAsync("Work"), await CreateFolderAsync("Home"));
            var one = await CreateItemAsync("One", "1");
            var two = await CreateItemAsync("Two", "2");
            // Moving is an ordinary update: the name and field ciphertexts are sent unchanged and
            // only FolderId is new.
            var moved = new VaultItemUpdateRequest
            {
                EncryptedName = one.Name, FolderId = work,
                EncryptedFields = one.EncryptedFields.Select(f => new VaultEncryptedField { ServiceFieldUuid = f.Uuid, EncryptedValue = f.EncryptedValue }).ToList()
            };
            Assert.True((await VaultApiCalls.VaultUpdateItemAsync(one.Uuid, moved)).Success);
            Assert.Equal(one.Uuid, Assert.Single((await VaultApiCalls.VaultGetFolderItemsAsync(work)).Data).Uuid);
            // The item key is untouched by the move, so the password still decrypts.
            Assert.Equal("1", Decrypt(await GetAsync(one.Uuid))["password"]);

            // Moves both items, including the one already in Work, into Home.
            Assert.True((await VaultApiCalls.VaultBulkMoveItemsAsync(new List<string> { one.Uuid, two.Uuid }, home)).Success);
            Assert.Empty((await VaultApiCalls.VaultGetFolderItemsAsync(work)).Data);
            // The fifth argument filters the item list by folder.
            Assert.Equal(2, (await VaultApiCalls.VaultGetItemsAsync(1, null, null, null, home)).Data.Count);
        }

        [Fact]
        public async Task Trash_Restore_Purge()
        {
            await NewVaultAsync();
            var item = await CreateItemAsync("Old", "x");
            // Deletion is soft: the item leaves the list and shows up in the trash.
            Assert.True((await VaultApiCalls.VaultDeleteItemAsync(item.Uuid)).Success);
            Assert.Empty((await VaultApiCalls.VaultGetItemsAsync(1)).Data);
            Assert.Equal(item.Uuid, Assert.Single((await VaultApiCalls.VaultGetTrashAsync()).Data).Uuid);

            Assert.True((await VaultApiCalls.VaultRestoreItemAsync(item.Uuid)).Success);
            Assert.Single((await VaultApiCalls.VaultGetItemsAsync(1)).Data);
            Assert.True((await VaultApiCalls.VaultDeleteItemPermanentAsync(item.Uuid)).Success);
            // After the permanent delete, even fetching the item by uuid fails.
            Assert.False((await VaultApiCalls.VaultGetItemAsync(item.Uuid)).Success);
        }

        [Fact]
        public async Task Folder_Create_Rename_Delete()
        {
            await NewVaultAsync();
            var folder = await CreateFolderAsync("Work");
            // Only the name is sent, and the folder returned from the update must carry it.
            Assert.Equal("Office", (await VaultApiCalls.VaultUpdateFolderAsync(folder, new VaultFolderRequest { Name = "Office" })).Data.Name);
            Assert.Equal("Office", Assert.Single((await VaultApiCalls.VaultGetFoldersAsync()).Data).Name);

            Assert.True((await VaultApiCalls.VaultDeleteFolderAsync(folder)).Success);
            Assert.Empty((await VaultApiCalls.VaultGetFoldersAsync()).Data);
        }

        /// <summary>Shares an item as the share panel does: the item key is rewrapped with the recipient's public key.</summary>
        private static async Task<VaultItem> ShareNewItemAsync(string recipient)
        {
            var item = await CreateItemAsync("Shared", "together");
            // The recipient's public key comes from the server, looked up by address.
            var recipientKey = VaultCrypto.ParsePublicKey((await VaultApiCalls.VaultGetUserByEmailAsync(recipient)).Data.PublicKey);
            // Rewraps the owner's item key for the recipient, using the recipient's public key
            // together with the owner's private and public keys.
            var wrapped = VaultCrypto.WrapItemKeyForRecipient(VaultCrypto.GetItemKey(item), recipientKey, VaultSession.PrivateKeyRaw, VaultSession.PublicKey);
            // The share expires 60 minutes after creation.
            var share = new VaultShareCreateRequest { VaultItemUuid = item.Uuid, RecipientEmail = recipient, EncryptedItemKeyForRecipient = wrapped, ExpiresInMinutes = 60 };
            Assert.True((await VaultApiCalls.VaultCreateShareAsync(share)).Success);
            return item;
        }

        [Fact]
        public async Task ShareItem_RecipientUnwrapsKeyAndDecrypts()
        {
            var recipient = await NewVaultAsync();
            var owner = await NewVaultAsync();
            var item = await ShareNewItemAsync(recipient);

            await SwitchToAsync(recipient);
            var share = Assert.Single((await VaultApiCalls.VaultGetAllSharesAsync("received", null)).Data);
            Assert.Equal((item.Uuid, owner), (share.VaultItemUuid, share.SharedByEmail));
            // Each received share carries the item, and the recipient, now the current session,
            // can decrypt it with the rewrapped key.
            Assert.Equal("together", Decrypt(share.VaultItem)["password"]);
            // The recipient can also fetch the shared item directly by uuid.
            Assert.Equal("Shared", Decrypt(await GetAsync(item.Uuid))["name"]);
        }

        [Fact]
        public async Task ShareFolder_RecipientReadsItsItems()
        {
            var recipient = await NewVaultAsync();
            // The second account becomes the owner; its address is not needed.
            await NewVaultAsync();
            var folder = await CreateFolderAsync("Family");
            var item = await CreateItemAsync("Router", "admin", folder);
            var recipientKey = VaultCrypto.ParsePublicKey((await VaultApiCalls.VaultGetUserByEmailAsync(recipient)).Data.PublicKey);
            // Holds one rewrapped key per item in the folder, keyed by item uuid; here the folder
            // holds one item.
            var keys = new Dictionary<string, string>
            {
                [item.Uuid] = VaultCrypto.WrapItemKeyForRecipient(VaultCrypto.GetItemKey(item), recipientKey, VaultSession.PrivateKeyRaw, VaultSession.PublicKey)
            };
            Assert.True((await VaultApiCalls.VaultCreateFolderShareAsync(new VaultFolderShareCreateRequest { VaultFolderUuid = folder, RecipientEmail = recipient, ItemKeys = keys })).Success);
            // Seen from the owner, the folder has exactly one share.
            Assert.Single((await VaultApiCalls.VaultGetFolderSharesForFolderAsync(folder)).Data);

            await SwitchToAsync(recipient);
            var share = Assert.Single((await VaultApiCalls.VaultGetFolderSharesAsync("received")).Data);
            Assert.Equal("Family", share.FolderName);
            // The recipient lists the folder's items through the shared folder's uuid and decrypts
            // them with the keys sent in the share.
            var shared = Assert.Single((await VaultApiCalls.VaultGetFolderItemsAsync(share.VaultFolderUuid)).Data);
            Assert.Equal("admin", Decrypt(shared)["password"]);
        }

        [Fact]
        public async Task RevokeShare_ItemListsNoShare()
        {
            var recipient = await NewVaultAsync();
            await NewVaultAsync();
            var item = await ShareNewItemAsync(recipient);
            // The owner's view of the shares on the item, which supplies the uuid to revoke.
            var share = Assert.Single((await VaultApiCalls.VaultGetSharesForItemAsync(item.Uuid)).Data);
            Assert.True((await VaultApiCalls.VaultRevokeShareAsync(share.Uuid)).Success);
            Assert.Empty((await VaultApiCalls.VaultGetSharesForItemAsync(item.Uuid)).Data);
        }

        [Fact]
        public async Task PublicLink_AccessIsLogged_ThenRevoked()
        {
            await NewVaultAsync();
            var item = await CreateItemAsync("Wi-Fi", "guest");
            // The package holds the shared key as encrypted JSON together with the link secret.
            var package = VaultCrypto.CreatePublicSharePackage(await GetAsync(item.Uuid));
            // "pass" is the link password that the visitor gives below.
            var request = VaultPublicShareRequestFactory.Build(item.Uuid, package.EncryptedSharedKeyJson, "pass", 120, null, 5, true, true);
            var created = await VaultApiCalls.VaultCreatePublicShareAsync(request);
            Assert.False(string.IsNullOrEmpty(created.PublicUrl));

            var link = Assert.Single((await VaultApiCalls.VaultGetPublicSharesAsync(item.Uuid)).Data);
            Assert.True(link.RequiresPassword);
            // The link secret recovered from the stored encrypted key must match the one the
            // package produced.
            Assert.Equal(package.LinkSecretBase64Url, VaultCrypto.GetPublicShareLinkSecret(link.EncryptedSharedKey));

            // A visitor opens the link (the link's page, not the app, makes this call).
            Assert.True((await VaultApiCalls.VaultAccessPublicShareAsync(link.Token, "pass")).Success);
            var logs = (await VaultApiCalls.VaultGetPublicShareLogsAsync(link.Uuid)).Data;
            // The access log is raw JSON; the single entry must record the access as granted.
            Assert.Equal("yes", (string)Assert.Single(logs)["access_granted"]);
            Assert.True((await VaultApiCalls.VaultRevokePublicShareAsync(link.Uuid)).Success);
        }

        [Fact]
        public async Task FamilyInvite_Accept_ListMembers_Leave()
        {
            var member = await NewVaultAsync();
            var owner = await NewVaultAsync();
            Assert.False((await VaultApiCalls.VaultInviteFamilyMemberAsync(member)).Success);   // unpaid: no family sharing
            await _backend.GrantPlanAsync(owner, "premium");
            Assert.True((await VaultApiCalls.VaultInviteFamilyMemberAsync(member)).Success);

            await SwitchToAsync(member);
            // The member sees the invitation with the owner as its admin before accepting.
            Assert.Equal(owner, (await VaultApiCalls.VaultGetPendingInvitationAsync()).Data.FamilyVault.AdminUsername);
            Assert.True((await VaultApiCalls.VaultAcceptFamilyInvitationAsync()).Success);
            Assert.Equal(owner, (await VaultApiCalls.VaultGetFamilyVaultAsync()).Data.AdminVaultUser.Username);

            await SwitchToAsync(owner);
            var listed = Assert.Single((await VaultApiCalls.VaultGetFamilyMembersAsync()).Data);
            // Back as the owner, the member is listed with the status accepted.
            Assert.Equal((member, "accepted"), (listed.Email, listed.Status));

            await SwitchToAsync(member);
            Assert.True((await VaultApiCalls.VaultLeaveFamilyVaultAsync()).Success);
            // After leaving, the member has no family vault to fetch.
            Assert.False((await VaultApiCalls.VaultGetFamilyVaultAsync()).Success);
        }

        [Fact]
        public async Task ActivityLog_WriteAndRead()
        {
            await NewVaultAsync();
            var item = await CreateItemAsync("Logged", "x");
            var entry = new VaultLogActivityRequest { Event = "item_viewed", Category = "vault", Severity = "info", LoggableType = "vault_item", LoggableId = item.Uuid };
            Assert.True((await VaultApiCalls.VaultLogActivityAsync(entry)).Success);
            // The blocking variant goes through the same endpoint and must succeed as well.
            Assert.True(VaultApiCalls.VaultLogActivitySync(new VaultLogActivityRequest { Event = "vault_unlocked", Category = "vault" }).Success);

            var logs = await VaultApiCalls.VaultGetActivityLogsAsync(1);
            // The newest entry comes first, so the event written second is listed first.
            Assert.Equal(new[] { "vault_unlocked", "item_viewed" }, logs.Data.Select(l => l.Event));
            var loggable = logs.Data[1].Loggable.Data;
            // The logged item's key is unwrapped explicitly with the session's public and private
            // keys, then its name is decrypted.
            var key = VaultCrypto.UnwrapItemKey(loggable.EncryptedItemKey, VaultCrypto.ParsePublicKey(VaultSession.PublicKey), VaultSession.PrivateKeyRaw);
            Assert.Equal("Logged", VaultCrypto.DecryptItemField(loggable.Name, key));
        }

        [Fact]
        public async Task RecoveryCode_Save_Recover_ResetMasterPassword()
        {
            var email = await NewVaultAsync();
            var item = await CreateItemAsync("Kept", "safe");
            // The check reply is raw JSON, so its "exists" flag is read directly.
            Assert.False((await VaultApiCalls.VaultCheckRecoveryCodeAsync()).Data.Value<bool>("exists"));
            // The code is what the user keeps; only the payload is sent to the server.
            var (code, payload) = VaultCrypto.GenerateRecoveryCodePayload();
            Assert.True((await VaultApiCalls.VaultSaveRecoveryCodeAsync(payload)).Success);
            Assert.True((await VaultApiCalls.VaultCheckRecoveryCodeAsync()).Data.Value<bool>("exists"));

            // Clearing the session shows that recovery works from the code alone, with no unlocked
            // keys.
            VaultSession.Clear();
            var recovery = (await VaultApiCalls.VaultGetRecoveryVaultKeyAsync()).Data;
            // A made-up code must be rejected.
            Assert.False(VaultCrypto.ValidateRecoveryCode("AAAAAA-BBBB-CCCC-DDDD-EEEEEE", recovery));
            Assert.True(VaultCrypto.ValidateRecoveryCode(code, recovery));
            // Builds the change request from the recovery code instead of the old master password.
            Assert.True((await VaultApiCalls.VaultChangeMasterPasswordAsync(VaultCrypto.ResetMasterPassword(email, "new master", code))).Success);

            VaultSession.Clear();
            Assert.True(await UnlockAsync(email, "new master"));
            // An item created before the reset must still decrypt, so its key survived the master
            // password change.
            Assert.Equal("safe", Decrypt(await GetAsync(item.Uuid))["password"]);
        }

        [Fact]
        public async Task ChangeMasterPassword_ThenUnlockWithNewOne()
        {
            var email = await NewVaultAsync();
            Assert.True(await UnlockAsync(email));   // the panel verifies the current password first
            // No recovery code is passed, because the session is unlocked with the current
            // password.
            Assert.True((await VaultApiCalls.VaultChangeMasterPasswordAsync(VaultCrypto.ResetMasterPassword(email, "changed master", null))).Success);

            VaultSession.Clear();
            // The old master password must no longer unlock the vault.
            Assert.False(await UnlockAsync(email));
            Assert.True(await UnlockAsync(email, "changed master"));
        }

        [Fact]
        public async Task ImportCsv_ThenExportItBack()
        {
            await NewVaultAsync();
            var dir = Directory.CreateTempSubdirectory().FullName;
            var csv = Path.Combine(dir, "browser.csv");
            // A header row and two rows; the first row has an empty note and the second has one.
            File.WriteAllLines(csv, new[] { "name,url,username,password,note", "Mail,https://mail.example,ann,pw1,", "Bank,https://bank.example,bob,pw2,pin at home" });
            Assert.Equal(2, (await VaultImportExportService.ImportAsync(csv)).Imported);
            Assert.Equal(2, (await VaultApiCalls.VaultGetItemsAsync(1)).Data.Count);

            var export = Path.Combine(dir, "export.csv");
            Assert.Equal(2, await VaultImportExportService.ExportAsync(export));
            // The export header names "notes" and adds "totp". Every value is quoted, empty ones
            // included, and rows keep import order.
            Assert.Equal(new[]
            {
                "name,url,username,password,notes,totp",
                "\"Mail\",\"https://mail.example\",\"ann\",\"pw1\",\"\",\"\"",
                "\"Bank\",\"https://bank.example\",\"bob\",\"pw2\",\"pin at home\",\"\""
            }, File.ReadAllLines(export));
            // Reached only when every assertion passes; a failing test leaves the temporary folder
            // behind.
            Directory.Delete(dir, true);
        }
    }
}
