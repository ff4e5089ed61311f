/*
 * Turns the vault item editor's form into create and update requests for the vault API. Two paths
 * exist: one reads the view-model's editor properties directly while it awaits, and the other
 * first captures the form into a submission snapshot and then works only from that snapshot. When
 * the session is unlocked, creation generates a per-item key and wraps it with the owner's public
 * key. That key encrypts the name, fields and custom-field metadata. The request goes out as
 * multipart when image or file bytes (or, on update, removals) are involved, and as a plain call
 * otherwise. On success the entry cache is cleared and entries reload, and IsLoadingEntries covers
 * the work until the finally block resets it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using System.Windows.Input;
using System.Windows.Markup;
using Obdavex.Interfaces;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using ClipboardOps = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using IDataObject = System.Windows.IDataObject;
using Cursors = System.Windows.Input.Cursors;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Caliburn.Micro.Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Reads local file bytes for every File-type field the user just picked.
        /// </summary>
        private Dictionary<string, (byte[] Bytes, string FileName)> BuildDynamicFileFields(UpdateItemSubmissionSnapshot snapshot)
        {
            // Keys compare case-insensitively, so two fields whose uuids differ only by case end
            // up as one entry, and the later field wins. A null snapshot returns this empty
            // dictionary.
            var result = new Dictionary<string, (byte[] Bytes, string FileName)>(StringComparer.OrdinalIgnoreCase);
            if (snapshot == null)
                return result;

            // Only file fields that have both a uuid and a non-blank Value qualify. Value holds
            // the local path the user picked, not the file content.
            foreach (var field in snapshot.DynamicFields.Where(f => f != null && f.IsFile && !string.IsNullOrWhiteSpace(f.FieldUuid) && !string.IsNullOrWhiteSpace(f.Value)))
            {
                var path = field.Value;
                try
                {
                    // Missing and zero-length files are skipped silently, so such a field sends
                    // nothing instead of failing the save. Read errors such as access denied end
                    // in the catch below with the same outcome.
                    if (!File.Exists(path))
                        continue;
                    var bytes = File.ReadAllBytes(path);
                    if (bytes == null || bytes.Length == 0)
                        continue;
                    // Only the name part of the path is kept, e.g. C:\docs\scan.pdf is sent as
                    // scan.pdf.
                    result[field.FieldUuid] = (bytes, Path.GetFileName(path));
                }
                catch (Exception)
                {
                    // Skip file fields that fail to read
                }
            }
            return result;
        }

        /// <summary>
        /// Returns FieldUuids of File-type Dynamic Fields the user marked for removal.
        /// Only entries that were originally loaded from the server count.
        /// </summary>
        private List<string> BuildRemovedDynamicFileFieldUuids()
        {
            // Reads the live editor fields. A field counts only if it had a file on the server and
            // the user flagged it as removed, so a flag on a field that never had a server file is
            // ignored. Uuids that differ only by case appear once.
            return DynamicEditorFields
                .Where(f => f != null && f.IsFile && f.HasExistingServerFile && f.IsExistingServerFileRemoved && !string.IsNullOrWhiteSpace(f.FieldUuid))
                .Select(f => f.FieldUuid)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Snapshot variant of the above — reads removal markers off the captured snapshot.
        /// </summary>
        private List<string> BuildRemovedDynamicFileFieldUuids(UpdateItemSubmissionSnapshot snapshot)
        {
            // An empty list here keeps file removal out of any multipart decision that depends on
            // this count.
            if (snapshot == null)
                return new List<string>();

            // Uses the same filter as the parameterless overload, but reads the flags copied into
            // the snapshot, so editor changes made after capture do not affect the result.
            return snapshot.DynamicFields
                .Where(f => f != null && f.IsFile && f.HasExistingServerFile && f.IsExistingServerFileRemoved && !string.IsNullOrWhiteSpace(f.FieldUuid))
                .Select(f => f.FieldUuid)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Encrypts a plaintext field value using the item's key.
        /// If no item key is available, the value is stored as-is.
        /// </summary>
        private static string EncryptFieldValue(string value, byte[] itemKey)
        {
            // With no key the value goes out as plaintext. In both branches null becomes an empty
            // string, so callers never send null.
            if (itemKey == null)
                return value ?? string.Empty;

            return VaultCrypto.EncryptItemField(value ?? string.Empty, itemKey);
        }

        /// <summary>
        /// Snapshots form field values before any async work begins.
        /// </summary>
        private CreateItemSubmissionSnapshot CaptureCreateItemSubmissionSnapshot()
        {
            // The type is resolved before anything is copied. On failure the user gets a warning
            // through the dispatcher and null is returned, which the snapshot-based
            // CreateItemAsync treats as nothing to save.
            var typeUuid = ResolveTypeUuidForCreate();
            if (string.IsNullOrWhiteSpace(typeUuid))
            {
                Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                    "Unable to resolve the template item type for this entry.",
                    "Save Item",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning));
                return null;
            }

            // Only SiteName is trimmed, so username, password, url and notes keep any surrounding
            // whitespace. Nulls are mapped to empty strings so later code needs no null checks.
            var snapshot = new CreateItemSubmissionSnapshot
            {
                TypeUuid = typeUuid,
                SiteName = (EditSiteName ?? string.Empty).Trim(),
                Username = EditUsername ?? string.Empty,
                Password = EditPassword ?? string.Empty,
                Url = EditUrl ?? string.Empty,
                Notes = EditNotes ?? string.Empty,
                FolderId = SelectedFolderForEditor?.Uuid ?? string.Empty,
                TemplateId = _activeAddTemplateId ?? string.Empty
            };

            // Image bytes are read now, so the later upload uses the file as it was at capture
            // time. The name is set only when HasSelectedAttachmentImage is true, and bytes with
            // an empty name do not by themselves make the create request multipart.
            var imageBytes = LoadSelectedAttachmentImageBytes();
            if (imageBytes != null && imageBytes.Length > 0)
            {
                snapshot.AttachmentImageBytes = imageBytes;
                snapshot.AttachmentImageFileName = HasSelectedAttachmentImage ? Path.GetFileName(SelectedAttachmentImagePath) : string.Empty;
            }

            // Blank website rows are dropped and order is kept; ResolveEditorValueForField uses
            // the first remaining address.
            foreach (var row in EditorWebsiteRows.Where(row => row != null && !string.IsNullOrWhiteSpace(row.Address)))
                snapshot.WebsiteAddresses.Add(row.Address);

            // Values are copied as strings. For file fields, Value is the local path that
            // BuildDynamicFileFields reads later, at send time. The create snapshot does not copy
            // the server-file flags.
            foreach (var field in DynamicEditorFields.Where(field => field != null))
            {
                snapshot.DynamicFields.Add(new CreateItemDynamicFieldSnapshot
                {
                    FieldUuid   = field.FieldUuid   ?? string.Empty,
                    Label       = field.Label       ?? string.Empty,
                    FieldType   = field.FieldType    ?? string.Empty,
                    Name        = field.Name         ?? string.Empty,
                    Value       = field.Value        ?? string.Empty,
                    IsFile      = field.IsFile
                });
            }

            // User custom fields are kept apart from template fields;
            // BuildCustomFieldsMetadata(snapshot, itemKey) reads them from here.
            foreach (var field in EditorUserCustomFields.Where(field => field != null))
                snapshot.CustomFields.Add(new CreateItemCustomFieldSnapshot
                {
                    Label     = field.Label     ?? string.Empty,
                    Name      = field.Name      ?? string.Empty,
                    FieldType = field.FieldType ?? string.Empty,
                    Value     = field.Value     ?? string.Empty,
                    IsFile    = field.IsFile
                });

            return snapshot;
        }

        /// <summary>
        /// Maps a template field to one of the snapshot's fixed editor values by its name and
        /// label. The title check runs first, then keyword checks in order, and the first hit wins.
        /// Example: name "site_password" returns the password even though it also contains "site".
        /// A field that matches nothing returns an empty string.
        /// </summary>
        private string ResolveEditorValueForField(CreateItemSubmissionSnapshot snapshot, string fieldName, string fieldLabel)
        {
            if (snapshot == null)
                return string.Empty;

            var normalizedName  = NormalizeFieldLookupKey(fieldName);
            var normalizedLabel = NormalizeFieldLookupKey(fieldLabel);
            if (IsTitleFieldKey(normalizedName, normalizedLabel))
                return snapshot.SiteName;

            // Name and label are joined with a pipe and lowercased, so matching ignores case and
            // can hit either part. Example: "Email Address" matches username through "email"
            // before the address check is reached. "pin" goes through StartsWordAt rather than
            // Contains, unlike the other keywords.
            var key = ((fieldName ?? string.Empty) + "|" + (fieldLabel ?? string.Empty)).ToLowerInvariant();
            if (key.Contains("password") || key.Contains("passcode") || StartsWordAt(key, "pin"))
                return snapshot.Password;
            if (key.Contains("username") || key.Contains("email") || key.Contains("login") || key.Contains("user_name") || key.Contains("email_or_username"))
                return snapshot.Username;
            // A website field takes the first non-blank website row and falls back to the single
            // Url only when there are no rows.
            if (key.Contains("website") || key.Contains("url") || key.Contains("domain") || key.Contains("site") || key.Contains("address"))
                return snapshot.WebsiteAddresses.Count > 0 ? snapshot.WebsiteAddresses[0] : snapshot.Url;
            if (key.Contains("note") || key.Contains("memo") || key.Contains("description"))
                return snapshot.Notes;
            // Reached only after the earlier checks miss, so "username" never lands here. A key
            // such as "full_name|Full Name" does land here and gets the site name.
            if (key.Contains("title") || key.Contains("name") || key.Contains("site_name"))
                return snapshot.SiteName;
            return string.Empty;
        }

        /// <summary>
        /// Snapshots form field values before any async work begins.
        /// </summary>
        private UpdateItemSubmissionSnapshot CaptureUpdateItemSubmissionSnapshot()
        {
            // An update needs a selected entry with a uuid. Otherwise the user gets a warning and
            // null is returned.
            if (_selectedEntry == null || string.IsNullOrWhiteSpace(_selectedEntry.Uuid))
            {
                Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                    "Unable to resolve the item being edited.",
                    "Update Item",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning));
                return null;
            }

            // Key material, the format flag, the current folder and the icon URL are copied from
            // _selectedEntry next to the form values. IsReceivedShare is true when viewing items
            // shared with the user or when any shared folder is selected.
            var snapshot = new UpdateItemSubmissionSnapshot
            {
                EntryUuid = _selectedEntry.Uuid ?? string.Empty,
                TypeUuid = _selectedEntry.TypeUuid ?? string.Empty,
                SiteName = (EditSiteName ?? string.Empty).Trim(),
                Username = EditUsername ?? string.Empty,
                Password = EditPassword ?? string.Empty,
                Url = EditUrl ?? string.Empty,
                Notes = EditNotes ?? string.Empty,
                FolderId = SelectedFolderForEditor?.Uuid ?? string.Empty,
                ExistingFolderId = _selectedEntry.FolderId ?? string.Empty,
                IsCurrentFormat = _selectedEntry.IsCurrentFormat,
                IsReceivedShare = _currentSharedView == SharedViewMode.SharedOnMe || SelectedSharedFolder != null,
                EncryptedItemKey = _selectedEntry.EncryptedItemKey ?? string.Empty,
                SharedEncryptedItemKey = _selectedEntry.SharedEncryptedItemKey ?? string.Empty,
                ExistingIconImageUrl = _selectedEntry.IconImageUrl ?? string.Empty,
                HasSelectedAttachmentImage = HasSelectedAttachmentImage
            };

            var imageBytes = LoadSelectedAttachmentImageBytes();
            if (imageBytes != null && imageBytes.Length > 0)
            {
                snapshot.AttachmentImageBytes = imageBytes;
                snapshot.AttachmentImageFileName = HasSelectedAttachmentImage ? Path.GetFileName(SelectedAttachmentImagePath) : string.Empty;
            }

            foreach (var row in EditorWebsiteRows.Where(row => row != null && !string.IsNullOrWhiteSpace(row.Address)))
                snapshot.WebsiteAddresses.Add(row.Address);

            foreach (var field in DynamicEditorFields.Where(field => field != null))
            {
                // Unlike the create snapshot, this one copies HasExistingServerFile and
                // IsExistingServerFileRemoved, which BuildRemovedDynamicFileFieldUuids(snapshot)
                // filters on.
                snapshot.DynamicFields.Add(new CreateItemDynamicFieldSnapshot
                {
                    FieldUuid = field.FieldUuid ?? string.Empty,
                    Label = field.Label ?? string.Empty,
                    FieldType = field.FieldType ?? string.Empty,
                    Name = field.Name ?? string.Empty,
                    Value = field.Value ?? string.Empty,
                    IsFile = field.IsFile,
                    HasExistingServerFile = field.HasExistingServerFile,
                    IsExistingServerFileRemoved = field.IsExistingServerFileRemoved
                });
            }

            foreach (var field in EditorUserCustomFields.Where(field => field != null))
                snapshot.CustomFields.Add(new CreateItemCustomFieldSnapshot
                {
                    Label     = field.Label     ?? string.Empty,
                    Name      = field.Name      ?? string.Empty,
                    FieldType = field.FieldType ?? string.Empty,
                    Value     = field.Value     ?? string.Empty,
                    IsFile    = field.IsFile
                });

            return snapshot;
        }

        /// <summary>
        /// Holds the same keyword order as the create-snapshot overload, so a field resolves to the
        /// same editor value on create and on update.
        /// </summary>
        private string ResolveEditorValueForField(UpdateItemSubmissionSnapshot snapshot, string fieldName, string fieldLabel)
        {
            if (snapshot == null)
                return string.Empty;

            var normalizedName  = NormalizeFieldLookupKey(fieldName);
            var normalizedLabel = NormalizeFieldLookupKey(fieldLabel);
            if (IsTitleFieldKey(normalizedName, normalizedLabel))
                return snapshot.SiteName;

            var key = ((fieldName ?? string.Empty) + "|" + (fieldLabel ?? string.Empty)).ToLowerInvariant();
            if (key.Contains("password") || key.Contains("passcode") || StartsWordAt(key, "pin"))
                return snapshot.Password;
            if (key.Contains("username") || key.Contains("email") || key.Contains("login") || key.Contains("user_name") || key.Contains("email_or_username"))
                return snapshot.Username;
            if (key.Contains("website") || key.Contains("url") || key.Contains("domain") || key.Contains("site") || key.Contains("address"))
                return snapshot.WebsiteAddresses.Count > 0 ? snapshot.WebsiteAddresses[0] : snapshot.Url;
            if (key.Contains("note") || key.Contains("memo") || key.Contains("description"))
                return snapshot.Notes;
            if (key.Contains("title") || key.Contains("name") || key.Contains("site_name"))
                return snapshot.SiteName;
            return string.Empty;
        }

        /// <summary>
        /// Creates an item from live editor state in this order: key generation, type resolution,
        /// field encryption, request build, upload, refresh. IsLoadingEntries stays true through
        /// every exit path until the finally block clears it.
        /// </summary>
        internal async Task<bool> CreateItemAsync()
        {
            IsLoadingEntries = true;
            try
            {
                // 0. Generate a per-item key and wrap it with the owner's public key
                byte[] itemKey     = null;
                string wrappedItemKey = string.Empty;
                // When the vault is locked or the public key does not parse to 32 bytes, itemKey
                // stays null and wrappedItemKey stays empty. Values then go out as plaintext with
                // an empty EncryptedItemKey.
                if (VaultSession.IsUnlocked)
                {
                    byte[] ownerPubKey = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                    if (ownerPubKey != null && ownerPubKey.Length == 32)
                    {
                        itemKey       = VaultCrypto.GenerateItemKey();
                        // Only the wrapped form of the key goes into the request; the raw itemKey
                        // stays local and encrypts the values below.
                        wrappedItemKey = VaultCrypto.WrapItemKey(itemKey, ownerPubKey, VaultSession.PrivateKeyRaw);
                    }
                }

                // A type failure here shows a warning and returns false, and the key generated
                // above goes unused.
                var typeUuid = ResolveTypeUuidForCreate();
                if (string.IsNullOrWhiteSpace(typeUuid))
                {
                    Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        "Unable to resolve the template item type for this entry.",
                        "Save Item",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning));
                    return false;
                }

                // The fields, the custom metadata and the name all receive the same itemKey, so
                // every encrypted part of the item uses one key.
                var encryptedFields = await BuildEncryptedFieldsAsync(typeUuid, itemKey);
                var customFieldsMetadata = BuildCustomFieldsMetadata(itemKey);
                // Empty custom metadata and a blank template id are sent as null. FolderId is
                // passed through as is and may be null.
                var req = new VaultItemCreateRequest
                {
                    VaultItemTypeId   = typeUuid,
                    EncryptedName     = EncryptFieldValue((EditSiteName ?? string.Empty).Trim(), itemKey),
                    EncryptedItemKey  = wrappedItemKey,
                    FolderId          = SelectedFolderForEditor?.Uuid,
                    EncryptedFields   = encryptedFields,
                    CustomFieldsMetadata = customFieldsMetadata.Count > 0 ? customFieldsMetadata : null,
                    TemplateId        = string.IsNullOrWhiteSpace(_activeAddTemplateId) ? null : _activeAddTemplateId
                };

                var imageBytes    = LoadSelectedAttachmentImageBytes();
                var imageFileName = HasSelectedAttachmentImage ? Path.GetFileName(SelectedAttachmentImagePath) : null;
                var fileFields    = BuildDynamicFileFields();

                // The request is multipart when the image has both bytes and a name, or when at
                // least one file field was read. Example: an image alone makes it multipart, while
                // no image and no readable files use the plain create call.
                var hasMultipartPayload = (imageBytes != null && !string.IsNullOrWhiteSpace(imageFileName)) || fileFields.Count > 0;
                var resp = hasMultipartPayload
                    ? await VaultApiCalls.VaultCreateItemMultipartAsync(req, imageBytes, imageFileName, fileFields)
                    : await VaultApiCalls.VaultCreateItemAsync(req);

                if (resp == null || !resp.Success)
                {
                    // Error text prefers FullErrorMessage, then Message, then the fixed fallback.
                    var msg = resp != null && !string.IsNullOrWhiteSpace(resp.FullErrorMessage)
                        ? resp.FullErrorMessage
                        : resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                            ? resp.Message
                            : "Failed to save item.";

                    Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        msg,
                        "Save Item",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning));
                    return false;
                }

                // The owned count rises by one and the cache is cleared before the reload.
                // LoadEntriesAsync is not awaited, so true returns while the reload may still be
                // running.
                AdjustOwnedActiveItemCount(1);
                InvalidateEntryCache();
                LoadEntriesAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged under the tag "CreateItem" and shown as a
                // short message.
                ShowUnexpectedItemSaveError("CreateItem", ex);
                return false;
            }
            finally
            {
                IsLoadingEntries = false;
            }
        }

        /// <summary>
        /// Works only from the snapshot, so editor edits made during the awaits do not change what
        /// is sent. A null snapshot returns false before IsLoadingEntries is touched.
        /// </summary>
        private async Task<bool> CreateItemAsync(CreateItemSubmissionSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            IsLoadingEntries = true;
            try
            {
                // 0. Generate a per-item key and wrap it with the owner's public key
                byte[] itemKey        = null;
                string wrappedItemKey = string.Empty;
                if (VaultSession.IsUnlocked)
                {
                    byte[] ownerPubKey = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                    if (ownerPubKey != null && ownerPubKey.Length == 32)
                    {
                        itemKey        = VaultCrypto.GenerateItemKey();
                        wrappedItemKey = VaultCrypto.WrapItemKey(itemKey, ownerPubKey, VaultSession.PrivateKeyRaw);
                    }
                }

                // The type comes from snapshot.TypeUuid, which was resolved at capture time, so it
                // is not resolved again here.
                var encryptedFields      = await BuildEncryptedFieldsAsync(snapshot, itemKey);
                var customFieldsMetadata = BuildCustomFieldsMetadata(snapshot, itemKey);
                // A blank snapshot FolderId becomes null, while the live-state create passes the
                // selected folder's uuid straight through.
                var req = new VaultItemCreateRequest
                {
                    VaultItemTypeId      = snapshot.TypeUuid,
                    EncryptedName        = EncryptFieldValue(snapshot.SiteName, itemKey),
                    EncryptedItemKey     = wrappedItemKey,
                    FolderId             = string.IsNullOrWhiteSpace(snapshot.FolderId) ? null : snapshot.FolderId,
                    EncryptedFields      = encryptedFields,
                    CustomFieldsMetadata = customFieldsMetadata.Count > 0 ? customFieldsMetadata : null,
                    TemplateId           = string.IsNullOrWhiteSpace(snapshot.TemplateId) ? null : snapshot.TemplateId
                };

                // File contents are read here at send time from the paths captured earlier, unlike
                // the image bytes, which were read at capture.
                var fileFields   = BuildDynamicFileFields(snapshot);
                // The image counts toward multipart only with non-empty bytes and a non-blank
                // name; file fields count on their own.
                var hasMultipartPayload = (snapshot.AttachmentImageBytes != null && snapshot.AttachmentImageBytes.Length > 0 && !string.IsNullOrWhiteSpace(snapshot.AttachmentImageFileName))
                    || fileFields.Count > 0;
                var resp = hasMultipartPayload
                    ? await VaultApiCalls.VaultCreateItemMultipartAsync(req, snapshot.AttachmentImageBytes, snapshot.AttachmentImageFileName, fileFields)
                    : await VaultApiCalls.VaultCreateItemAsync(req);

                if (resp == null || !resp.Success)
                {
                    var msg = resp != null && !string.IsNullOrWhiteSpace(resp.FullErrorMessage)
                        ? resp.FullErrorMessage
                        : resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                            ? resp.Message
                            : "Failed to save item.";

                    Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        msg,
                        "Save Item",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning));
                    return false;
                }

                AdjustOwnedActiveItemCount(1);
                InvalidateEntryCache();
                LoadEntriesAsync();
                return true;
            }
            catch (Exception ex)
            {
                // The log tag differs from the live-state path, so log entries show which create
                // route failed.
                ShowUnexpectedItemSaveError("CreateItemSnapshot", ex);
                return false;
            }
            finally
            {
                IsLoadingEntries = false;
            }
        }

        /// <summary>
        /// Writes the full exception text to a log file, then shows the user a short message. A
        /// failed log write is swallowed so the dialog still appears.
        /// </summary>
        private static void ShowUnexpectedItemSaveError(string operation, Exception exception)
        {
            var detailText = exception?.ToString() ?? "No exception details were available.";

            try
            {
                // The log lives at LocalApplicationData\Obdavex\Logs\vault-save-errors.log.
                // CreateDirectory does nothing when the folder already exists.
                var logsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obdavex", "Logs");
                Directory.CreateDirectory(logsRoot);
                var logPath = Path.Combine(logsRoot, "vault-save-errors.log");
                // Each entry is a UTC round-trip timestamp, the operation tag, the full exception
                // text and a blank separator line.
                File.AppendAllText(logPath, $"[{DateTime.UtcNow:O}] {operation}{Environment.NewLine}{detailText}{Environment.NewLine}{Environment.NewLine}");
            }
            catch
            {
            }

            // The innermost exception's message is shown, e.g. an HttpRequestException wrapping a
            // socket error shows the socket error's text. A null exception or an empty message
            // gives the generic text.
            var userMessage = (exception?.GetBaseException()?.Message ?? exception?.Message ?? string.Empty).Trim();
            var message = string.IsNullOrWhiteSpace(userMessage)
                ? "The item could not be saved. Please try again."
                : $"The item could not be saved: {userMessage}";

            // Dispatcher.Invoke runs the dialog on the UI thread whatever thread this method is
            // called from.
            Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                message,
                "Save Item",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning));
        }

        internal async Task<bool> UpdateItemAsync(string uuid)
        {
            // A blank uuid reloads the entries and returns false without setting IsLoadingEntries.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                await LoadEntriesAsync();
                return false;
            }

            IsLoadingEntries = true;
            try
            {
                // Resolve item key (for existing encrypted items)
                byte[] itemKey = null;
                // A key is resolved only for current-format entries in an unlocked session that
                // carry at least one wrapped key, either shared or owned; ResolveEntryItemKey
                // works out which one to use.
                if (VaultSession.IsUnlocked &&
                    _selectedEntry != null && _selectedEntry.IsCurrentFormat &&
                    (!string.IsNullOrEmpty(_selectedEntry.SharedEncryptedItemKey) || !string.IsNullOrEmpty(_selectedEntry.EncryptedItemKey)))
                {
                    itemKey = ResolveEntryItemKey(_selectedEntry);
                }

                // A current-format entry whose key cannot be resolved stops here, because
                // continuing with a null key would send its values as plaintext. Entries not in
                // the current format go on with a null key.
                if (_selectedEntry != null && _selectedEntry.IsCurrentFormat && itemKey == null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        "This shared item could not be decrypted for editing. Please reopen it and try again.",
                        "Update Item",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning));
                    return false;
                }

                var typeUuid = _selectedEntry?.TypeUuid;
                var encryptedFields = await BuildEncryptedFieldsAsync(typeUuid, itemKey);
                var customFieldsMetadata = BuildCustomFieldsMetadata(itemKey);
                // The folder picked in the editor wins; with none picked, the entry's current
                // folder is sent.
                var folderIdForUpdate = SelectedFolderForEditor?.Uuid ?? _selectedEntry?.FolderId;
                // Unlike create, CustomFieldsMetadata is sent even when it is empty.
                var req = new VaultItemUpdateRequest
                {
                    EncryptedName          = EncryptFieldValue(EditSiteName.Trim(), itemKey),
                    FolderId               = folderIdForUpdate,
                    EncryptedFields        = encryptedFields,
                    CustomFieldsMetadata   = customFieldsMetadata
                };

                var imageBytes    = LoadSelectedAttachmentImageBytes();
                var imageFileName = HasSelectedAttachmentImage ? Path.GetFileName(SelectedAttachmentImagePath) : null;
                // The existing icon is marked for removal when the entry has an icon URL and no
                // image is selected now. Example: the user clears the image, removeExistingImage
                // becomes true, and the update goes multipart even with no other changes.
                var removeExistingImage = _selectedEntry != null
                    && !string.IsNullOrWhiteSpace(_selectedEntry.IconImageUrl)
                    && !HasSelectedAttachmentImage;
                var fileFields          = BuildDynamicFileFields();
                var removedFileFieldUuids = BuildRemovedDynamicFileFieldUuids();

                // Any one of the four triggers makes the request multipart; the plain call is used
                // only when none applies.
                var hasMultipartPayload = removeExistingImage
                                          || (imageBytes != null && !string.IsNullOrWhiteSpace(imageFileName))
                                          || fileFields.Count > 0
                                          || removedFileFieldUuids.Count > 0;
                var resp = hasMultipartPayload
                    ? await VaultApiCalls.VaultUpdateItemMultipartAsync(uuid, req, imageBytes, imageFileName, removeExistingImage, fileFields, removedFileFieldUuids)
                    : await VaultApiCalls.VaultUpdateItemAsync(uuid, req);

                if (resp == null || !resp.Success)
                {
                    // Only Message is used here, not FullErrorMessage as on create.
                    var msg = resp != null && !string.IsNullOrWhiteSpace(resp.Message) ? resp.Message : "Failed to update item.";
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        msg,
                        "Update Item",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning));
                    return false;
                }

                // A shared item is assumed when viewing items shared with the user, when a shared
                // folder is selected, or when the entry carries a shared wrapped key.
                var hasSharedConsent = (_currentSharedView == SharedViewMode.SharedOnMe || SelectedSharedFolder != null)
                    || !string.IsNullOrWhiteSpace(_selectedEntry?.SharedEncryptedItemKey);

                // The prompt runs after the server has accepted the update. If it declines, the
                // method returns false and skips the cache clear and the reload.
                var shouldCancelAfterPrompt = hasSharedConsent && !(await ConfirmSharedItemUpdateAsync(uuid, req));
                if (shouldCancelAfterPrompt)
                    return false;

                InvalidateEntryCache();
                await LoadEntriesAsync();
                return true;
            }
            catch (Exception)
            {
                // Every exception ends in this generic message and is not written to the
                // save-error log.
                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                    "Unexpected error updating item.",
                    "Update Item",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning));
                return false;
            }
            finally
            {
                IsLoadingEntries = false;
            }
        }
    }
}
