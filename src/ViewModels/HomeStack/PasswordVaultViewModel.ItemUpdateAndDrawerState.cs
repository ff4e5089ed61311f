/*
 * Applies edits to a vault item on the server and keeps the vault screen's drawer, overlay and
 * inline-edit state in step with its bindings. UpdateItemAsync resolves the item key from the
 * session, builds the encrypted fields, and picks a plain or multipart update call. For shared
 * items it then reads the item back and checks that the stored ciphertexts match what was sent,
 * before it invalidates the cache and reloads the list. DeleteItemAsync deletes the item, adjusts
 * the owned active and trash counters, and reloads the entries in a finally block. The remaining
 * setters re-raise every computed Show flag that depends on them, so each flag is recomputed when
 * an open, selected or type value changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Joins;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Util;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Returns true only after the server accepted the update and, for shared items, the stored
        /// values were read back and matched. Every failure path shows a warning and returns false
        /// without reloading the list, except the empty-snapshot case.
        /// </summary>
        private async Task<bool> UpdateItemAsync(UpdateItemSubmissionSnapshot snapshot)
        {
            // With no snapshot or entry id there is nothing to send, so the list is reloaded to
            // resync the view and the caller gets false.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.EntryUuid))
            {
                await LoadEntriesAsync();
                return false;
            }

            // Set before any await so the view shows the busy state; the finally block clears it
            // on every exit, including early returns and exceptions.
            IsLoadingEntries = true;
            try
            {
                byte[] itemKey = null;
                // The key is looked up only for current-format items that carry at least one
                // wrapped key while the session is unlocked; otherwise itemKey stays null.
                if (VaultSession.IsUnlocked && snapshot.IsCurrentFormat && (!string.IsNullOrEmpty(snapshot.SharedEncryptedItemKey) || !string.IsNullOrEmpty(snapshot.EncryptedItemKey)))
                {
                    itemKey = ResolveEntryItemKey(snapshot);
                }

                // For a current-format item a missing key stops the update here, so no values
                // built without that key are sent. Items not in the current format continue with a
                // null key, which is passed on to the field builders and EncryptFieldValue.
                if (snapshot.IsCurrentFormat && itemKey == null)
                {
                    Application.Current.Dispatcher.Invoke(() => MessageBox.Show("This shared item could not be decrypted for editing. Please reopen it and try again.", "Update Item", MessageBoxButton.OK, MessageBoxImage.Warning));
                    return false;
                }

                var encryptedFields = await BuildEncryptedFieldsAsync(snapshot, itemKey);
                var customFieldsMetadata = BuildCustomFieldsMetadata(snapshot, itemKey);

                // A newly chosen folder wins; a blank FolderId falls back to the folder the item
                // already had, so leaving the picker empty keeps the item where it is.
                var folderIdForUpdate = !string.IsNullOrWhiteSpace(snapshot.FolderId) ? snapshot.FolderId : snapshot.ExistingFolderId;

                VaultItemUpdateRequest req = new VaultItemUpdateRequest
                {
                    EncryptedName = EncryptFieldValue(snapshot.SiteName, itemKey),
                    FolderId = folderIdForUpdate,
                    EncryptedFields = encryptedFields,
                    CustomFieldsMetadata = customFieldsMetadata
                };

                VaultItemDetailResponse resp;
                bool hasMultipartPayload = true;
                // The existing icon is marked for removal only when the item has an icon URL and
                // no new image is selected, which is the case when the user cleared it.
                bool removeExistingImage = !string.IsNullOrWhiteSpace(snapshot.ExistingIconImageUrl) && !snapshot.HasSelectedAttachmentImage;
                var fileFields = BuildDynamicFileFields(snapshot);
                var removedFileFieldUuids = BuildRemovedDynamicFileFieldUuids(snapshot);
                // Multipart is used when any of these holds: the old image is being removed, a new
                // image with both bytes and a file name is attached, a file field is present, or a
                // file field is removed. Example: no icon change, no image bytes, zero file fields
                // and zero removed ids gives !(true && true && true) || false = false, so the
                // plain update call is used.
                hasMultipartPayload = !(!removeExistingImage && (snapshot.AttachmentImageBytes == null || string.IsNullOrWhiteSpace(snapshot.AttachmentImageFileName)) && fileFields.Count <= 0) || removedFileFieldUuids.Count > 0;
                if (hasMultipartPayload)
                {
                    resp = await VaultApiCalls.VaultUpdateItemMultipartAsync(snapshot.EntryUuid, req, snapshot.AttachmentImageBytes, snapshot.AttachmentImageFileName, removeExistingImage, fileFields, removedFileFieldUuids);
                }
                else
                {
                    resp = await VaultApiCalls.VaultUpdateItemAsync(snapshot.EntryUuid, req);
                }

                // A null response or Success false counts as failure. The server's message is
                // shown when present, otherwise a generic one, and Dispatcher.Invoke puts the
                // MessageBox on the UI thread.
                if (resp == null || !resp.Success)
                {
                    var msg = (resp != null && !string.IsNullOrWhiteSpace(resp.Message)) ? resp.Message : "Failed to update item.";
                    Application.Current.Dispatcher.Invoke(() => MessageBox.Show(msg, "Update Item", MessageBoxButton.OK, MessageBoxImage.Warning));
                    return false;
                }

                // Items received through sharing, or items that carry a shared wrapped key, are
                // read back from the server before the update is treated as done.
                var mustConfirmSharedItemUpdate = snapshot.IsReceivedShare ||
                    !string.IsNullOrWhiteSpace(snapshot.SharedEncryptedItemKey);

                if (mustConfirmSharedItemUpdate)
                {
                    var confirmed = await ConfirmSharedItemUpdateAsync(snapshot.EntryUuid, req);
                    if (!confirmed)
                    {
                        return false;
                    }
                }

                // The cache is invalidated first so the reload fetches fresh data instead of the
                // pre-update copy.
                InvalidateEntryCache();
                await LoadEntriesAsync();
                return true;
            }
            catch (System.Exception)
            {
                // Any exception from key handling, encryption or the API calls ends here with a
                // generic warning and false.
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show("Unexpected error updating item.", "Update Item", MessageBoxButton.OK, MessageBoxImage.Warning));
                return false;
            }
            finally
            {
                IsLoadingEntries = false;
            }
        }

        /// <summary>
        /// Reads the item back up to three times and returns true once the stored name, fields and
        /// custom fields equal what the request sent. Comparisons are ordinal on the encrypted
        /// strings, so they match only when the stored ciphertext is the same text that was sent,
        /// not merely the same plaintext.
        /// </summary>
        private async Task<bool> ConfirmSharedItemUpdateAsync(string uuid, VaultItemUpdateRequest request)
        {
            // Records whether any attempt got a usable response, which decides between the two
            // failure messages below.
            var receivedItem = false;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The first attempt runs immediately. Later ones wait 400 ms times the attempt
                // number, so 400 ms before the second and 800 ms before the third, about 1.2 s in
                // total.
                if (attempt > 0)
                {
                    // ConfigureAwait(false) lets the rest of this method run off the UI thread,
                    // which is why the final MessageBox goes through the dispatcher.
                    await Task.Delay(400 * attempt).ConfigureAwait(false);
                }

                var detail = await VaultApiCalls.VaultGetItemAsync(uuid).ConfigureAwait(false);
                // A failed or empty read skips to the next attempt without marking the item as
                // received.
                if (detail?.Success != true || detail.Data == null)
                {
                    continue;
                }

                receivedItem = true;
                var storedFields = detail.Data.EncryptedFields ?? new List<VaultItemEncryptedField>();
                var requestedFields = request.EncryptedFields ?? new List<VaultEncryptedField>();
                var storedCustomFields = detail.Data.CustomFieldsMetadata ?? new List<VaultCustomField>();
                var requestedCustomFields = request.CustomFieldsMetadata ?? new List<VaultCustomField>();

                var nameWasApplied = string.Equals(detail.Data.Name, request.EncryptedName, StringComparison.Ordinal);
                // Each non-null requested field needs a stored field with the same encrypted
                // value; order and extra stored fields are ignored. For example, requested [A, B]
                // against stored [B, C, A] passes.
                var fieldsWereApplied = requestedFields.All(field => field == null || storedFields.Any(stored =>
                    stored != null && string.Equals(stored.EncryptedValue, field.EncryptedValue, StringComparison.Ordinal)));
                // Custom fields must match in count as well as content, so a stored list with one
                // extra entry fails even when every requested name and value is present. Each
                // match needs both the name and the encrypted value to be equal.
                var customFieldsWereApplied = storedCustomFields.Count == requestedCustomFields.Count &&
                    requestedCustomFields.All(field => field == null || storedCustomFields.Any(stored =>
                        stored != null && string.Equals(stored.Name, field.Name, StringComparison.Ordinal) &&
                        string.Equals(stored.EncryptedValue, field.EncryptedValue, StringComparison.Ordinal)));

                if (nameWasApplied && fieldsWereApplied && customFieldsWereApplied)
                {
                    return true;
                }
            }

            // Reached after three attempts without a full match.
            var message = receivedItem
                ? "The server accepted this shared-item update but still returned the previous values. Your edits are still here; please try again or contact support."
                : "The shared-item update could not be confirmed from the server. Your edits are still here; please try again.";

            await Application.Current.Dispatcher.InvokeAsync(() =>
                MessageBox.Show(message, "Update Item", MessageBoxButton.OK, MessageBoxImage.Warning));
            return false;
        }

        /// <summary>
        /// Reads the chosen image from disk for upload. A missing selection, a missing file or any
        /// read error gives null instead of throwing.
        /// </summary>
        private byte[] LoadSelectedAttachmentImageBytes()
        {
            if (!HasSelectedAttachmentImage || string.IsNullOrWhiteSpace(SelectedAttachmentImagePath))
            {
                return null;
            }

            try
            {
                return File.Exists(SelectedAttachmentImagePath)
                    ? File.ReadAllBytes(SelectedAttachmentImagePath)
                    : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unwraps the entry's item key with the session's key pair. The shared wrapped key is
        /// tried first, and the entry's own wrapped key is used when that yields null. Any
        /// exception, a locked session, a non-current format or a public key not exactly 32 bytes
        /// long gives null.
        /// </summary>
        private static byte[] ResolveEntryItemKey(PasswordEntry entry)
        {
            if (entry == null || !VaultSession.IsUnlocked || !entry.IsCurrentFormat)
            {
                return null;
            }

            try
            {
                var pub = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                if (pub == null || pub.Length != 32)
                {
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(entry.SharedEncryptedItemKey))
                {
                    var shared = VaultCrypto.UnwrapItemKey(entry.SharedEncryptedItemKey, pub, VaultSession.PrivateKeyRaw);
                    if (shared != null)
                    {
                        return shared;
                    }
                }

                if (!string.IsNullOrWhiteSpace(entry.EncryptedItemKey))
                {
                    return VaultCrypto.UnwrapItemKey(entry.EncryptedItemKey, pub, VaultSession.PrivateKeyRaw);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Uses the same resolution order as the PasswordEntry overload, applied to the values
        /// captured in an update snapshot.
        /// </summary>
        private static byte[] ResolveEntryItemKey(UpdateItemSubmissionSnapshot snapshot)
        {
            if (snapshot == null || !VaultSession.IsUnlocked || !snapshot.IsCurrentFormat)
            {
                return null;
            }

            try
            {
                var pub = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                if (pub == null || pub.Length != 32)
                {
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(snapshot.SharedEncryptedItemKey))
                {
                    var shared = VaultCrypto.UnwrapItemKey(snapshot.SharedEncryptedItemKey, pub, VaultSession.PrivateKeyRaw);
                    if (shared != null)
                    {
                        return shared;
                    }
                }

                if (!string.IsNullOrWhiteSpace(snapshot.EncryptedItemKey))
                {
                    return VaultCrypto.UnwrapItemKey(snapshot.EncryptedItemKey, pub, VaultSession.PrivateKeyRaw);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The entry list is reloaded afterwards in the finally block, whether the delete
        /// succeeded, failed or threw; exceptions from the call stop at the inner catch.
        /// </summary>
        internal async Task DeleteItemAsync(string uuid)
        {
            // A blank id makes no server call and only reapplies the current filter to the list.
            if (string.IsNullOrWhiteSpace(uuid)) { ApplyFilter(); return; }
            try
            {
                try
                {
                    var resp = await VaultApiCalls.VaultDeleteItemAsync(uuid);
                    if (resp == null || !resp.Success)
                    {
                        var msg = (resp != null && !string.IsNullOrWhiteSpace(resp.Message)) ? resp.Message : "Failed to delete item.";
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Messages recognized as an owner delete restriction get the
                            // informational dialog instead of a warning box.
                            if (IsOwnerDeleteRestrictionMessage(msg))
                            {
                                ShowInformationalDeleteConfirm("Can't delete item", msg);
                            }
                            else
                            {
                                MessageBox.Show(msg, "Delete Item", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        });
                    }
                    else
                    {
                        // The counters need to know whether the item was owned. The selected entry
                        // is used when its id matches, compared case-insensitively; otherwise the
                        // cache is searched. Shared items, and items that cannot be found, leave
                        // the counts unchanged.
                        var countedEntry = _selectedEntry;
                        if (countedEntry == null || !string.Equals(countedEntry.Uuid, uuid, StringComparison.OrdinalIgnoreCase))
                        {
                            countedEntry = TryGetCachedEntryByUuid(uuid);
                        }

                        if (countedEntry != null && !countedEntry.IsShared)
                        {
                            // A deleted owned item moves from the active count to the trash count.
                            AdjustOwnedActiveItemCount(-1);
                            AdjustOwnedTrashItemCount(1);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Invalidated before the reload so the deleted item is not served from the cache.
                InvalidateEntryCache();
                await LoadEntriesAsync();
            }
        }
        public event Func<Task> DrawerCloseRequested;

        public void OpenCustomFieldPopup()
        {
            // No overlay is shown when there is no home view model.
            _homeViewModel?.ShowOverlay(new VaultCustomFieldOverlayViewModel(_homeViewModel, this));
        }

        /// <summary>
        /// Password rows go to SubscribePasswordField before they are added. Each row gets
        /// RemoveUserCustomField as its callback so it can remove itself from
        /// EditorUserCustomFields. A null row is ignored.
        /// </summary>
        public void AddUserCustomField(PasswordVaultDynamicFieldRow row)
        {
            if (row == null) return;
            if (row.IsPassword)
            {
                SubscribePasswordField(row);
            }
            row.RemoveFieldCallback = this.RemoveUserCustomField;
            EditorUserCustomFields.Add(row);
        }

        public void RemoveUserCustomField(PasswordVaultDynamicFieldRow row)
        {
            if (row == null) return;
            EditorUserCustomFields.Remove(row);
            // Removing a field can change whether the editor is valid and savable, so both
            // dependent properties are re-raised.
            NotifyOfPropertyChange(() => CanSaveEntry);
            NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
        }

        public bool IsLoadingMoreDetailHistory
        {
            get => _isLoadingMoreDetailHistory;
            set
            {
                if (_isLoadingMoreDetailHistory == value) return;
                _isLoadingMoreDetailHistory = value;
                NotifyOfPropertyChange(() => IsLoadingMoreDetailHistory);
            }
        }

        /// <summary>
        /// Unlike the guarded setters, this setter and the next two raise a notification on every
        /// assignment, even when the value does not change.
        /// </summary>
        public bool IsAddMenuOpen
        {
            get => _isAddMenuOpen;
            set
            {
                _isAddMenuOpen = value;
                NotifyOfPropertyChange(() => IsAddMenuOpen);
            }
        }


        public bool IsFolderPickerOpen
        {
            get => _isFolderPickerOpen;
            set
            {
                _isFolderPickerOpen = value;
                NotifyOfPropertyChange(() => IsFolderPickerOpen);
            }
        }

        public bool IsAttachmentImageDragOver
        {
            get => _isAttachmentImageDragOver;
            set
            {
                _isAttachmentImageDragOver = value;
                NotifyOfPropertyChange(() => IsAttachmentImageDragOver);
            }
        }


        /// <summary>
        /// Opening or closing also changes the computed drawer and overlay visibility flags, so
        /// they are re-raised here. When it opens with an entry selected, that entry's history is
        /// taken from the cache or fetched.
        /// </summary>
        public bool IsPasswordHistoryOpen
        {
            get => _isPasswordHistoryOpen;
            set
            {
                if (_isPasswordHistoryOpen == value) return;
                _isPasswordHistoryOpen = value;
                NotifyOfPropertyChange(() => IsPasswordHistoryOpen);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowPasswordHistoryDrawer);
                NotifyOfPropertyChange(() => ShowDetailOverlay);
                NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
                if (_isPasswordHistoryOpen && SelectedEntry != null)
                    LoadPasswordHistoryForEntry(SelectedEntry);
            }
        }

        /// <summary>
        /// Uses the same history loader as the password history drawer, so both views draw on the
        /// entry's detail history.
        /// </summary>
        public bool IsActivityLogOpen
        {
            get => _isActivityLogOpen;
            set
            {
                if (_isActivityLogOpen == value) return;
                _isActivityLogOpen = value;
                NotifyOfPropertyChange(() => IsActivityLogOpen);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowActivityLogDrawer);
                NotifyOfPropertyChange(() => ShowDetailOverlay);
                NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
                if (_isActivityLogOpen && SelectedEntry != null)
                    LoadPasswordHistoryForEntry(SelectedEntry);
            }
        }

        /// <summary>
        /// Only the visibility flags are refreshed; no data is loaded when this opens.
        /// </summary>
        public bool IsSecuredShareOpen
        {
            get => _isSecuredShareOpen;
            set
            {
                if (_isSecuredShareOpen == value) return;
                _isSecuredShareOpen = value;
                NotifyOfPropertyChange(() => IsSecuredShareOpen);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowSecuredShareDrawer);
                NotifyOfPropertyChange(() => ShowDetailOverlay);
                NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
            }
        }

        /// <summary>
        /// These flags are plain auto-properties and raise no change notification, so bindings do
        /// not see updates to them.
        /// </summary>
        public bool IsEditOverlayOpening { get; set; }
        public bool IsPasswordHistoryOpening { get; set; }
        public bool IsPasswordHistoryClosing { get; set; }

        /// <summary>
        /// The drawer title reads this field, so it is re-raised on opening to show Edit. Closing
        /// clears any row left in inline editing.
        /// </summary>
        public bool IsEditOverlayOpen
        {
            get => _isEditOverlayOpen;
            set
            {
                if (_isEditOverlayOpen == value) return;
                _isEditOverlayOpen = value;
                NotifyOfPropertyChange(() => IsEditOverlayOpen);
                NotifyOfPropertyChange(() => ShowEditOverlay);
                NotifyOfPropertyChange(() => ShowDetailOverlay);
                NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowAttachmentSection);
                if (value)
                {
                    NotifyOfPropertyChange(() => CurrentAddDrawerTitle);
                }
                else
                {
                    ClearInlineEditingState();
                }
            }
        }

        /// <summary>
        /// At most one row is tracked as inline-editing: selecting a new row turns the previous one
        /// off, and selecting the current row again does nothing. Entering a password row also
        /// hides a revealed password.
        /// </summary>
        public void EnterInlineEdit(PasswordVaultDynamicFieldRow row)
        {
            if (row == null)
            {
                return;
            }

            if (ReferenceEquals(_currentInlineEditRow, row))
            {
                return;
            }

            if (_currentInlineEditRow != null)
            {
                _currentInlineEditRow.IsInlineEditing = false;
            }

            _currentInlineEditRow = row;
            row.IsInlineEditing = true;
            if (row.IsPassword)
            {
                IsPasswordVisible = false;
            }
        }

        /// <summary>
        /// The row is always switched off, but the tracked reference is cleared only if it is that
        /// row, so ending an untracked row leaves the tracked one intact.
        /// </summary>
        public void ExitInlineEdit(PasswordVaultDynamicFieldRow row)
        {
            if (row == null)
            {
                return;
            }

            row.IsInlineEditing = false;
            if (ReferenceEquals(_currentInlineEditRow, row))
            {
                _currentInlineEditRow = null;
            }
        }

        public void EndInlineEdit()
        {
            if (_currentInlineEditRow == null)
            {
                return;
            }

            ExitInlineEdit(_currentInlineEditRow);
        }

        /// <summary>
        /// Besides the tracked row, this also turns off any DynamicEditorFields row still flagged,
        /// which covers rows flagged without going through EnterInlineEdit.
        /// </summary>
        private void ClearInlineEditingState()
        {
            if (_currentInlineEditRow != null)
            {
                _currentInlineEditRow.IsInlineEditing = false;
                _currentInlineEditRow = null;
            }

            if (DynamicEditorFields != null)
            {
                foreach (var row in DynamicEditorFields)
                {
                    if (row != null && row.IsInlineEditing)
                    {
                        row.IsInlineEditing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the add menu, the folder picker and the password generator list, and collapses
        /// the generator on each row of both the dynamic and the user custom field lists. Null
        /// lists and null rows are skipped.
        /// </summary>
        private void CloseTransientDrawerUi()
        {
            IsAddMenuOpen = false;
            IsFolderPickerOpen = false;
            SetPasswordGeneratorListOpen(false);

            if (DynamicEditorFields != null)
            {
                foreach (var row in DynamicEditorFields)
                {
                    if (row != null)
                    {
                        row.IsGeneratorOpen = false;
                    }
                }
            }

            if (EditorUserCustomFields != null)
            {
                foreach (var row in EditorUserCustomFields)
                {
                    if (row != null)
                    {
                        row.IsGeneratorOpen = false;
                    }
                }
            }
        }

        /// <summary>
        /// The cached history is applied first so something shows at once. Only when page 1 has not
        /// been loaded is the loading flag set and a fetch started, without waiting for it; if page
        /// 1 is already loaded the flag is set to false.
        /// </summary>
        private void LoadPasswordHistoryForEntry(PasswordEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid))
                return;

            ApplyCachedDetailHistory(entry.Uuid);
            var hasLoadedHistory = HasLoadedDetailHistoryPage(entry.Uuid, 1);
            IsDetailHistoryLoading = !hasLoadedHistory;
            if (!hasLoadedHistory)
            {
                LoadDetailActivityHistoryAsync(entry, false);
            }
        }

        public bool IsDetailHistoryLoading
        {
            get => _isDetailHistoryLoading;
            set
            {
                if (_isDetailHistoryLoading == value) return;
                _isDetailHistoryLoading = value;
                NotifyOfPropertyChange(() => IsDetailHistoryLoading);
            }
        }

        /// <summary>
        /// The per-folder selection states are updated before notifying, so bindings read the new
        /// states together with the new selection. A null selection shows None as the label.
        /// </summary>
        public FolderDisplay SelectedFolderForEditor
        {
            get => _selectedFolderForEditor;
            set
            {
                _selectedFolderForEditor = value;
                UpdateEditorFolderSelectionStates();
                NotifyOfPropertyChange(() => SelectedFolderForEditor);
                NotifyOfPropertyChange(() => EditorFolderLabel);
            }
        }

        public string EditorFolderLabel => SelectedFolderForEditor != null ? SelectedFolderForEditor.Name : "None";

        public string ActiveAddTypeName
        {
            get => _activeAddTypeName;
            private set
            {
                _activeAddTypeName = value;
                NotifyOfPropertyChange(() => ActiveAddTypeName);
                NotifyOfPropertyChange(() => CurrentAddDrawerTitle);
                NotifyOfPropertyChange(() => LoginDetailsSectionTitle);
                NotifyOfPropertyChange(() => ShowEditorDetailsSection);
            }
        }

        /// <summary>
        /// A template that prefills content takes priority and names the section after the
        /// template. Otherwise the trimmed, lower-cased type code picks a fixed title: for example
        /// " WiFi_Password " becomes wifi_password and gives WiFi Details. Any other code uses the
        /// type name, so a type named Passport gives Passport Details, or Item Details when the
        /// name is blank.
        /// </summary>
        public string LoginDetailsSectionTitle
        {
            get
            {
                if (_activeAddTemplate != null && _activeAddTemplatePrefillsContent && !string.IsNullOrWhiteSpace(_activeAddTemplate.Name))
                {
                    return $"{_activeAddTemplate.Name} Details";
                }

                var code = (ActiveAddTypeCode ?? string.Empty).Trim().ToLowerInvariant();

                switch (code)
                {
                    case "password":
                        return "Login Details";
                    case "wifi_password":
                        return "WiFi Details";
                    case "card":
                        return "Card Details";
                }

                var itemName = !string.IsNullOrWhiteSpace(ActiveAddTypeName)
                    ? ActiveAddTypeName
                    : "Item";

                return $"{itemName} Details";
            }
        }

        /// <summary>
        /// The title getter always returns text ending in Details, so in practice only the import
        /// type hides this section.
        /// </summary>
        public bool ShowEditorDetailsSection
        {
            get
            {
                return !string.Equals(ActiveAddTypeCode, "import", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(LoginDetailsSectionTitle);
            }
        }

        /// <summary>
        /// Edit mode shows Edit; otherwise the title is Add plus the type name, for example Add
        /// Card, or Add Item when the name is blank.
        /// </summary>
        public string CurrentAddDrawerTitle
        {
            get
            {
                return _isEditOverlayOpen ? "Edit" : $"Add {(string.IsNullOrWhiteSpace(ActiveAddTypeName) ? "Item" : ActiveAddTypeName)}";
            }
        }


        /// <summary>
        /// Null is stored as an empty string, so HasSelectedAttachmentImage is false after
        /// clearing. The name and meta text depend on the path and are re-raised.
        /// </summary>
        public string SelectedAttachmentImagePath
        {
            get => _selectedAttachmentImagePath;
            set
            {
                _selectedAttachmentImagePath = value ?? string.Empty;
                NotifyOfPropertyChange(() => SelectedAttachmentImagePath);
                NotifyOfPropertyChange(() => HasSelectedAttachmentImage);
                NotifyOfPropertyChange(() => SelectedAttachmentImageName);
                NotifyOfPropertyChange(() => SelectedAttachmentImageMeta);
            }
        }

        public bool HasSelectedAttachmentImage => !string.IsNullOrWhiteSpace(SelectedAttachmentImagePath);

        public string SelectedAttachmentImageName => HasSelectedAttachmentImage
            ? ResolveAttachmentImageFileName(SelectedAttachmentImagePath)
            : string.Empty;

        /// <summary>
        /// Builds a label from the extension and the file size, so photo.png gives "PNG file - "
        /// followed by the formatted size. A missing file drops the size part, a missing extension
        /// gives Image, and any exception gives Image file.
        /// </summary>
        public string SelectedAttachmentImageMeta
        {
            get
            {
                if (!HasSelectedAttachmentImage)
                {
                    return string.Empty;
                }

                try
                {
                    var extension = Path.GetExtension(SelectedAttachmentImagePath);
                    var kind = string.IsNullOrWhiteSpace(extension)
                        ? "Image"
                        : extension.TrimStart('.').ToUpperInvariant();

                    if (!File.Exists(SelectedAttachmentImagePath))
                    {
                        return $"{kind} file";
                    }

                    var info = new FileInfo(SelectedAttachmentImagePath);
                    return $"{kind} file - {Utils.FormatBytes(info.Length)}";
                }
                catch
                {
                    return "Image file";
                }
            }
        }

        /// <summary>
        /// Absolute http, https or file URIs take the name from the URI's local path, so a query
        /// string is left out; anything else is treated as a file path. For example,
        /// C:\icons\bank.png gives bank.png. If extracting the name throws, the input is returned
        /// unchanged.
        /// </summary>
        private static string ResolveAttachmentImageFileName(string pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl))
            {
                return string.Empty;
            }

            try
            {
                if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile))
                {
                    return Path.GetFileName(uri.LocalPath ?? string.Empty);
                }

                return Path.GetFileName(pathOrUrl);
            }
            catch
            {
                return pathOrUrl;
            }
        }

        /// <summary>
        /// Many visibility and type flags derive from the type code, so all of them are re-raised
        /// whenever it is set, even to the same value.
        /// </summary>
        public string ActiveAddTypeCode
        {
            get => _activeAddTypeCode;
            private set
            {
                _activeAddTypeCode = value;
                NotifyOfPropertyChange(() => ActiveAddTypeCode);
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
                NotifyOfPropertyChange(() => ShowLoginDetailsSection);
                NotifyOfPropertyChange(() => LoginDetailsSectionTitle);
                NotifyOfPropertyChange(() => ShowEditorDetailsSection);
                NotifyOfPropertyChange(() => ShowWebsiteSection);
                NotifyOfPropertyChange(() => ShowNotesSection);
                NotifyOfPropertyChange(() => ShowAttachmentSection);
                NotifyOfPropertyChange(() => ActiveTypeIconPath);
                NotifyOfPropertyChange(() => IsPasswordAddType);
                NotifyOfPropertyChange(() => IsSecureNoteAddType);
                NotifyOfPropertyChange(() => IsCardAddType);
                NotifyOfPropertyChange(() => IsWifiAddType);
                NotifyOfPropertyChange(() => IsDocumentAddType);
                NotifyOfPropertyChange(() => IsImportAddType);
            }
        }

        /// <summary>
        /// On its own, the add drawer shows only while the template picker is closed. When add mode
        /// and the picker are both on, the stacked variant shows instead, together with the
        /// backdrop.
        /// </summary>
        public bool ShowAddDrawer => IsAddMode && !IsTemplatePickerOpen;

        public bool ShowTemplatePickerDrawer => IsTemplatePickerOpen;

        public bool ShowStackedAddDrawer => IsAddMode && IsTemplatePickerOpen;

        /// <summary>
        /// The entry drawer needs a selected entry, no add mode and an explicit open; a selection
        /// alone does not show it.
        /// </summary>
        public bool ShowEntryDrawer => IsEntrySelected && !IsAddMode && _isDetailDrawerExplicitlyOpen;

        public bool IsDetailDrawerExplicitlyOpen => _isDetailDrawerExplicitlyOpen;

        /// <summary>
        /// Any of the four sub-views opens the detail overlay, but only while the detail drawer is
        /// explicitly open.
        /// </summary>
        public bool ShowDetailOverlay => _isDetailDrawerExplicitlyOpen
            && (IsActivityLogOpen || IsPasswordHistoryOpen || IsSecuredShareOpen || IsEditOverlayOpen);

        public bool ShowDrawerBackdropOverlay => ShowDetailOverlay || ShowStackedAddDrawer;

        public bool ShowActivityLogDrawer => IsEntrySelected && !IsAddMode && IsActivityLogOpen;

        public bool ShowPasswordHistoryDrawer => IsEntrySelected && !IsAddMode && IsPasswordHistoryOpen;

        public bool ShowSecuredShareDrawer => IsEntrySelected && !IsAddMode && IsSecuredShareOpen;

        /// <summary>
        /// Unlike the other drawers, this one does not exclude add mode.
        /// </summary>
        public bool ShowEditOverlay => IsEntrySelected && IsEditOverlayOpen;

        public VaultItemShareOverlayViewModel SecuredShareContent => _securedShareContent;

        /// <summary>
        /// With no selected entry this is false rather than throwing.
        /// </summary>
        public bool HasDetailNotes => !string.IsNullOrWhiteSpace(SelectedEntry?.Notes);

        public bool HasActivityLog => DetailActivityLines.Count > 0;

    }
}
