/*
 * Handles sharing of vault items and folders, and drives the in-app rename, delete-confirm, move
 * and item-menu popups. CreateSecureLink builds an encrypted public package from the server copy
 * of the item and copies the finished URL to the clipboard. CreateShare looks up a recipient's
 * public key and re-wraps item keys for them, for one item or for a folder when _shareFolderUuid
 * is set. After a share changes, RefreshSharedViewsAfterMutationAsync reloads the shared views.
 * Each popup runs a pending delegate (_pendingRenameConfirm, _pendingDeleteConfirm,
 * _pendingMoveConfirm) under a processing flag, swallows its exceptions and then closes.
 */
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Reports every failure through SharePanelError instead of throwing, since async void
        /// gives callers nothing to await. IsCreatingShare stays true for the whole operation and
        /// is cleared in finally, so each early return inside the try also resets it.
        /// </summary>
        public async void CreateSecureLink()
        {
            if (SelectedEntry == null || string.IsNullOrWhiteSpace(SelectedEntry.Uuid))
            {
                SharePanelError = "No vault item is selected.";
                return;
            }

            SharePanelError = string.Empty;
            IsCreatingShare = true;
            try
            {
                // The share package is built from the server's item data, not from the locally
                // held SelectedEntry.
                var itemResponse = await VaultApiCalls.VaultGetItemAsync(SelectedEntry.Uuid);
                if (itemResponse?.Success != true || itemResponse.Data == null)
                {
                    // The server's message is shown when it is non-blank; otherwise a fixed
                    // fallback is used.
                    SharePanelError = string.IsNullOrWhiteSpace(itemResponse?.Message)
                        ? "Could not load item details for the secure link."
                        : itemResponse.Message;
                    return;
                }

                var package = VaultCrypto.CreatePublicSharePackage(itemResponse.Data);
                // Both parts are required. EncryptedSharedKeyJson goes into the request, but
                // LinkSecretBase64Url is never sent and only enters the URL built locally below.
                if (package == null || string.IsNullOrWhiteSpace(package.EncryptedSharedKeyJson) || string.IsNullOrWhiteSpace(package.LinkSecretBase64Url))
                {
                    SharePanelError = "Could not prepare the secure link.";
                    return;
                }

                // No password or view limit is set. Expiry alone bounds the link; download and
                // copy stay allowed, as the request's defaults have them.
                var request = VaultPublicShareRequestFactory.Build(
                    itemUuid: SelectedEntry.Uuid,
                    encryptedSharedKey: package.EncryptedSharedKeyJson,
                    password: null,
                    expirationMinutes: SharePanelExpiryMinutes,
                    expirationHours: null,
                    maxViews: null,
                    canDownload: true,
                    allowCopy: true);

                // A failed create shows FullErrorMessage, where the other calls in this file show
                // Message.
                var response = await VaultApiCalls.VaultCreatePublicShareAsync(request);
                if (response == null || response.Success != true)
                {
                    SharePanelError = string.IsNullOrWhiteSpace(response?.FullErrorMessage)
                        ? "Could not create the secure link."
                        : response.FullErrorMessage;
                    return;
                }

                // An empty path here means the share already exists on the server, but no link is
                // produced and nothing removes the share.
                var publicUrl = ExtractSecureSharePath(response);
                if (string.IsNullOrWhiteSpace(publicUrl))
                {
                    SharePanelError = "The secure link was created, but the server did not return a public URL.";
                    return;
                }

                // Joins the server path with the local link secret; a blank result stops before
                // the clipboard is touched.
                var completeUrl = BuildSecureShareUrl(publicUrl, package.LinkSecretBase64Url);
                if (string.IsNullOrWhiteSpace(completeUrl))
                {
                    SharePanelError = "Could not construct the secure link.";
                    return;
                }

                // The link is handed over only through the clipboard and is not added to
                // _secureShareLinks here. A clipboard exception falls into the catch below.
                Clipboard.SetText(completeUrl);
                SharePanelError = string.Empty;
            }
            catch (Exception)
            {
                // Any exception, from the API, the crypto or the clipboard, is replaced by this
                // generic text and its details are dropped.
                SharePanelError = "Unexpected error — try again.";
            }
            finally
            {
                IsCreatingShare = false;
            }
        }

        /// <summary>
        /// Copies an already created link; a missing link or a clipboard failure only sets
        /// SharePanelError.
        /// </summary>
        public void CopySecureShareLink(SecureShareLinkItem link)
        {
            if (link == null || string.IsNullOrWhiteSpace(link.PublicUrl))
            {
                SharePanelError = "No secure link is available to copy.";
                return;
            }

            try
            {
                Clipboard.SetText(link.PublicUrl);
                SharePanelError = string.Empty;
            }
            catch (Exception)
            {
                SharePanelError = "Could not copy the secure link.";
            }
        }

        /// <summary>
        /// Puts the share panel back to its defaults. The 30 minutes and the "30m" key describe the
        /// same expiry. Clearing _shareFolderUuid makes the next CreateShare share a single item
        /// again.
        /// </summary>
        public void CloseSharePanel()
        {
            IsSharePanelOpen = false;
            _activeShares.Clear();
            _secureShareLinks.Clear();
            SharePanelEmail = string.Empty;
            SharePanelExpiryMinutes = 30;
            SharePanelError = string.Empty;
            SelectedSecureLinkExpiryKey = "30m";
            IsSecureLinkComposerVisible = false;

            _shareFolderUuid = null;
            _shareFolderName = null;

            // Raised by hand because the lists and fields behind these values were changed
            // directly, not through setters.
            NotifyOfPropertyChange(() => HasActiveShares);
            NotifyOfPropertyChange(() => HasSecureShareLinks);
            NotifyOfPropertyChange(() => SharePanelTargetName);

            _homeViewModel?.CloseVaultSharePanel();
        }

        /// <summary>
        /// Shares one item, or every eligible item of a folder when _shareFolderUuid is set. The
        /// vault must be unlocked because the item keys are unwrapped with the session's private
        /// key.
        /// </summary>
        public async void CreateShare()
        {
            var email = (SharePanelEmail ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                SharePanelError = "Enter a recipient email.";
                return;
            }
            if (!VaultSession.IsUnlocked)
            {
                SharePanelError = "Vault is locked.";
                return;
            }

            SharePanelError = string.Empty;
            IsCreatingShare = true;
            try
            {
                // The recipient must exist and have a public key; otherwise there is nothing to
                // wrap keys for.
                var recipient = await VaultApiCalls.VaultGetUserByEmailAsync(email);
                if (recipient?.Success != true || recipient.Data == null || string.IsNullOrEmpty(recipient.Data.PublicKey))
                {
                    SharePanelError = "User not found or has no vault.";
                    return;
                }

                var recipientPublicKeyBytes = VaultCrypto.ParsePublicKey(recipient.Data.PublicKey);
                if (recipientPublicKeyBytes == null)
                {
                    SharePanelError = "Invalid recipient public key.";
                    return;
                }

                // Item keys are unwrapped with the owner's public key paired with the session's
                // private key.
                var ownerPublicKeyBytes = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);

                if (_shareFolderUuid != null)
                {
                    // Keeps only current-format entries with a wrapped key whose FolderId matches
                    // the target, ignoring case.
                    var folderItems = _allEntries
                        .Where(e => e != null && e.IsCurrentFormat && !string.IsNullOrEmpty(e.EncryptedItemKey)
                            && string.Equals(e.FolderId, _shareFolderUuid, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var itemKeys = new Dictionary<string, string>();
                    foreach (var item in folderItems)
                    {
                        var key = VaultCrypto.UnwrapItemKey(item.EncryptedItemKey, ownerPublicKeyBytes, VaultSession.PrivateKeyRaw);
                        // An item whose key cannot be unwrapped is skipped silently, so the share
                        // can carry fewer keys than the folder has items. Duplicate Uuids
                        // overwrite one another in the dictionary.
                        if (key == null) continue;
                        var wrapped = VaultCrypto.WrapItemKeyForRecipient(key, recipientPublicKeyBytes, VaultSession.PrivateKeyRaw, VaultSession.PublicKey);
                        itemKeys[item.Uuid] = wrapped;
                    }

                    // ExpiresInDays rounds the minutes up to whole days of 1440 minutes. For
                    // example, 30 minutes gives 1 and 2880 gives 2. Zero or less becomes null.
                    var folderReq = new VaultFolderShareCreateRequest
                    {
                        VaultFolderUuid = _shareFolderUuid,
                        RecipientEmail = email,
                        ItemKeys = itemKeys,
                        CanView = true,
                        CanEdit = false,
                        CanReshare = false,
                        CanDelete = false,
                        IncludeSubitems = true,
                        ExpiresInDays = SharePanelExpiryMinutes > 0 ? (int?)((SharePanelExpiryMinutes + 1439) / 1440) : null
                    };

                    // On failure the server's message is preferred, the same as in the item
                    // branch.
                    var folderResp = await VaultApiCalls.VaultCreateFolderShareAsync(folderReq);
                    if (folderResp?.Success != true)
                    {
                        SharePanelError = string.IsNullOrWhiteSpace(folderResp?.Message) ? "Share failed." : folderResp.Message;
                        return;
                    }

                    SharePanelEmail = string.Empty;
                    SharePanelError = string.Empty;

                    // Returns after refreshing so the single-item branch below never runs for a
                    // folder share.
                    await RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
                    return;
                }

                // From here on only the selected item is shared. It needs a Uuid and must be in
                // the current format with a wrapped key.
                if (SelectedEntry == null || string.IsNullOrEmpty(SelectedEntry.Uuid))
                {
                    SharePanelError = "No item selected.";
                    return;
                }
                if (!SelectedEntry.IsCurrentFormat || string.IsNullOrEmpty(SelectedEntry.EncryptedItemKey))
                {
                    SharePanelError = "Item must be saved in the current format before sharing.";
                    return;
                }

                // A null key means the owner's key pair could not open the item key.
                var itemKey = VaultCrypto.UnwrapItemKey(SelectedEntry.EncryptedItemKey, ownerPublicKeyBytes, VaultSession.PrivateKeyRaw);
                if (itemKey == null)
                {
                    SharePanelError = "Could not unlock item key — vault may need to be unlocked again.";
                    return;
                }

                var wrappedItemKey = VaultCrypto.WrapItemKeyForRecipient(itemKey, recipientPublicKeyBytes, VaultSession.PrivateKeyRaw, VaultSession.PublicKey);

                // Unlike the folder request, expiry is passed as raw minutes with no rounding to
                // days.
                var req = new VaultShareCreateRequest
                {
                    VaultItemUuid = SelectedEntry.Uuid,
                    RecipientEmail = email,
                    EncryptedItemKeyForRecipient = wrappedItemKey,
                    CanView = true,
                    CanEdit = false,
                    CanReshare = false,
                    CanDelete = false,
                    ExpiresInMinutes = SharePanelExpiryMinutes
                };

                var resp = await VaultApiCalls.VaultCreateShareAsync(req);
                if (resp?.Success != true)
                {
                    SharePanelError = string.IsNullOrWhiteSpace(resp?.Message) ? "Share failed." : resp.Message;
                    return;
                }

                SharePanelEmail = string.Empty;
                SharePanelError = string.Empty;

                // Reloads the item's share list after success. If that call fails, the list is
                // left empty rather than stale.
                var sharesResp = await VaultApiCalls.VaultGetSharesForItemAsync(SelectedEntry.Uuid);
                _activeShares.Clear();
                if (sharesResp?.Success == true && sharesResp.Data != null)
                    foreach (var s in sharesResp.Data.Where(s => s != null)) _activeShares.Add(s);
                NotifyOfPropertyChange(() => HasActiveShares);

                await RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                SharePanelError = "Unexpected error — try again.";
            }
            finally
            {
                IsCreatingShare = false;
            }
        }

        /// <summary>
        /// Does nothing for a null share or one without a Uuid. A failed revoke shows no error and
        /// leaves the list as it was. The share is removed from _activeShares by reference.
        /// </summary>
        public async void RevokeShare(VaultShareItem share)
        {
            if (share == null || string.IsNullOrEmpty(share.Uuid)) return;
            var resp = await VaultApiCalls.VaultRevokeShareAsync(share.Uuid);
            if (resp?.Success == true)
            {
                _activeShares.Remove(share);
                NotifyOfPropertyChange(() => HasActiveShares);
                await RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Marks the shared views for reload and reloads shared-with-me. It then refreshes entries
        /// only when a shared view (SharedByMe, SharedOnMe, SecureLinks) or a shared folder is
        /// showing; otherwise the key stays null and the refresh is skipped. The refresh runs
        /// without the loading indicator.
        /// </summary>
        public async Task RefreshSharedViewsAfterMutationAsync()
        {
            MarkSharedViewsForImmediateReload();

            await LoadSharedWithMeAsync().ConfigureAwait(false);

            var visibleSharedCacheKey = _currentSharedView == SharedViewMode.SharedByMe ||
                                        _currentSharedView == SharedViewMode.SharedOnMe ||
                                        _currentSharedView == SharedViewMode.SecureLinks ||
                                        SelectedSharedFolder != null
                ? GetEntryCacheKey()
                : null;

            if (!string.IsNullOrWhiteSpace(visibleSharedCacheKey))
                await RefreshEntriesFromServerAsync(visibleSharedCacheKey, showLoading: false).ConfigureAwait(false);
        }

        // ── Generic in-app rename popup ──

        public bool IsRenamePopupOpen { get => _isRenamePopupOpen; set { _isRenamePopupOpen = value; NotifyOfPropertyChange(() => IsRenamePopupOpen); } }
        public string RenamePopupTitle { get => _renamePopupTitle; set { _renamePopupTitle = value; NotifyOfPropertyChange(() => RenamePopupTitle); } }
        public string RenamePopupLabel { get => _renamePopupLabel; set { _renamePopupLabel = value; NotifyOfPropertyChange(() => RenamePopupLabel); } }
        /// <summary>
        /// Null is stored as an empty string, so ConfirmRename never sees null from the binding.
        /// </summary>
        public string RenamePopupValue { get => _renamePopupValue; set { _renamePopupValue = value ?? string.Empty; NotifyOfPropertyChange(() => RenamePopupValue); } }
        public bool IsRenameProcessing { get => _isRenameProcessing; set { _isRenameProcessing = value; NotifyOfPropertyChange(() => IsRenameProcessing); } }

        /// <summary>
        /// A blank name, for example "   ", returns and leaves the popup open. Otherwise the
        /// trimmed name (for example "  Work " becomes "Work") goes to the pending delegate. With
        /// no delegate the popup just closes. Exceptions from the delegate are swallowed, and the
        /// popup and item menu close whether or not the rename succeeded.
        /// </summary>
        public async void ConfirmRename()
        {
            var name = (RenamePopupValue ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            if (_pendingRenameConfirm == null) { IsRenamePopupOpen = false; CloseItemMenu(); return; }
            IsRenameProcessing = true;
            try { await _pendingRenameConfirm(name); }
            catch (Exception) { }
            finally { IsRenameProcessing = false; }
            IsRenamePopupOpen = false;
            CloseItemMenu();
        }

        public void CancelRename() { IsRenamePopupOpen = false; CloseItemMenu(); }

        /// <summary>
        /// Restores the default labels and drops the pending delegate, so an earlier rename cannot
        /// run again from a later popup.
        /// </summary>
        private void ResetRenamePopupUi()
        {
            RenamePopupTitle = "Rename";
            RenamePopupLabel = "Name";
            RenamePopupValue = string.Empty;
            IsRenameProcessing = false;
            _pendingRenameConfirm = null;
        }

        // ── Generic in-app delete confirmation ──

        public bool IsDeleteConfirmOpen { get => _isDeleteConfirmOpen; set { _isDeleteConfirmOpen = value; NotifyOfPropertyChange(() => IsDeleteConfirmOpen); } }
        public string DeleteConfirmTitle { get => _deleteConfirmTitle; set { _deleteConfirmTitle = value; NotifyOfPropertyChange(() => DeleteConfirmTitle); } }
        public string DeleteConfirmMessage { get => _deleteConfirmMessage; set { _deleteConfirmMessage = value; NotifyOfPropertyChange(() => DeleteConfirmMessage); } }
        /// <summary>
        /// The resolved button text depends on this flag, so both properties are raised.
        /// </summary>
        public bool IsDeleteProcessing { get => _isDeleteProcessing; set { _isDeleteProcessing = value; NotifyOfPropertyChange(() => IsDeleteProcessing); NotifyOfPropertyChange(() => DeleteConfirmResolvedButtonText); } }
        public bool ShowDeleteConfirmCancelButton { get => _showDeleteConfirmCancelButton; set { _showDeleteConfirmCancelButton = value; NotifyOfPropertyChange(() => ShowDeleteConfirmCancelButton); } }
        /// <summary>
        /// Also raises DeleteConfirmResolvedButtonText, which reads this value whenever nothing is
        /// processing.
        /// </summary>
        public string DeleteConfirmConfirmButtonText { get => _deleteConfirmConfirmButtonText; set { _deleteConfirmConfirmButtonText = value; NotifyOfPropertyChange(() => DeleteConfirmConfirmButtonText); NotifyOfPropertyChange(() => DeleteConfirmResolvedButtonText); } }
        public bool IsDeleteConfirmDestructive { get => _isDeleteConfirmDestructive; set { _isDeleteConfirmDestructive = value; NotifyOfPropertyChange(() => IsDeleteConfirmDestructive); } }
        public bool IsDeleteConfirmInformational { get => _isDeleteConfirmInformational; set { _isDeleteConfirmInformational = value; NotifyOfPropertyChange(() => IsDeleteConfirmInformational); } }
        public string DeleteConfirmProcessingButtonText { get => _deleteConfirmProcessingButtonText; set { _deleteConfirmProcessingButtonText = value; NotifyOfPropertyChange(() => DeleteConfirmProcessingButtonText); NotifyOfPropertyChange(() => DeleteConfirmResolvedButtonText); } }
        /// <summary>
        /// With the defaults from ResetDeleteConfirmUi this reads "Delete", and "Deleting..." while
        /// the delegate runs.
        /// </summary>
        public string DeleteConfirmResolvedButtonText => IsDeleteProcessing ? DeleteConfirmProcessingButtonText : DeleteConfirmConfirmButtonText;

        /// <summary>
        /// Closes both menus and drops the selection and add mode before a delete runs, then clears
        /// the edit fields.
        /// </summary>
        private void ClearDeleteBackgroundState()
        {
            CloseItemMenu();
            CloseFolderMenu();

            // Remove selection first. ClearEditFields is not enough, because SelectedEntry can
            // otherwise still keep the Entry drawer visible behind/near the confirm UI.
            _selectedEntry = null;
            _isAddMode = false;

            // The field was set directly, bypassing the SelectedEntry setter, so every dependent
            // property is raised here.
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            NotifyOfPropertyChange(() => IsAddMode);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);

            ClearEditFields();
        }

        /// <summary>
        /// True only when the message contains both "owner" and "delete", ignoring case. For
        /// example, "Only the owner can delete this" gives true, while "Permission denied" or a
        /// blank message gives false.
        /// </summary>
        private static bool IsOwnerDeleteRestrictionMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;

            return message.IndexOf("owner", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   message.IndexOf("delete", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns the confirm popup into a one-button notice. It first resets to the delete defaults
        /// and then overrides them. Setting _hasOpenedFollowupDeleteConfirm tells a running
        /// ConfirmDelete to leave this notice open. The no-op delegate lets the OK button close it
        /// through the normal ConfirmDelete path.
        /// </summary>
        private void ShowInformationalDeleteConfirm(string title, string message)
        {
            _homeViewModel?.HideOverlay();
            ResetDeleteConfirmUi();
            IsDeleteProcessing = false;
            _hasOpenedFollowupDeleteConfirm = true;
            DeleteConfirmTitle = string.IsNullOrWhiteSpace(title) ? "Info" : title;
            DeleteConfirmMessage = string.IsNullOrWhiteSpace(message) ? "This action is not available." : message;
            ShowDeleteConfirmCancelButton = false;
            DeleteConfirmConfirmButtonText = "OK";
            IsDeleteConfirmDestructive = false;
            IsDeleteConfirmInformational = true;
            _pendingDeleteConfirm = () => Task.CompletedTask;
            IsDeleteConfirmOpen = true;
        }

        /// <summary>
        /// With no pending delegate the popup just resets and closes. The follow-up flag is cleared
        /// before the delegate runs, so only a notice opened during this run keeps the popup open.
        /// </summary>
        public async void ConfirmDelete()
        {
            if (_pendingDeleteConfirm == null) { ResetDeleteConfirmUi(); IsDeleteConfirmOpen = false; CloseItemMenu(); return; }
            _hasOpenedFollowupDeleteConfirm = false;

            // An explicitly opened detail drawer outside add mode is closed through CloseDrawer;
            // otherwise the selection and menus are cleared directly.
            if (_isDetailDrawerExplicitlyOpen && !IsAddMode)
                CloseDrawer();
            else
                ClearDeleteBackgroundState();

            IsDeleteProcessing = true;
            // Exceptions from the delegate are swallowed; a delegate that wants to report a
            // problem has to open a follow-up notice itself.
            try { await _pendingDeleteConfirm(); }
            catch (Exception) { }
            finally { IsDeleteProcessing = false; }

            // A follow-up opened by the delegate now owns the popup, so it is not reset or closed
            // here.
            if (_hasOpenedFollowupDeleteConfirm)
            {
                _hasOpenedFollowupDeleteConfirm = false;
                return;
            }

            ResetDeleteConfirmUi();
            IsDeleteConfirmOpen = false;
            CloseItemMenu();
            CloseFolderMenu();
        }

        /// <summary>
        /// Closes without running the pending delegate and restores the default button setup.
        /// </summary>
        public void CancelDelete()
        {
            ResetDeleteConfirmUi();
            IsDeleteConfirmOpen = false;
            CloseItemMenu();
            CloseFolderMenu();
        }

        /// <summary>
        /// Restores the two-button destructive layout that ShowInformationalDeleteConfirm
        /// overrides.
        /// </summary>
        private void ResetDeleteConfirmUi()
        {
            ShowDeleteConfirmCancelButton = true;
            DeleteConfirmConfirmButtonText = "Delete";
            DeleteConfirmProcessingButtonText = "Deleting...";
            IsDeleteConfirmDestructive = true;
            IsDeleteConfirmInformational = false;
        }

        public bool IsMovePopupOpen
        {
            get => _isMovePopupOpen;
            set { _isMovePopupOpen = value; NotifyOfPropertyChange(() => IsMovePopupOpen); }
        }

        public string MovePopupSearch
        {
            get => _movePopupSearch;
            set
            {
                _movePopupSearch = value ?? string.Empty;
                NotifyOfPropertyChange(() => MovePopupSearch);
                NotifyOfPropertyChange(() => MoveFilteredFolders);
            }
        }

        /// <summary>
        /// Evaluated again on every read. An empty search returns every non-null folder; otherwise
        /// it matches a case-insensitive substring of the name, so "fin" matches "Finance". A null
        /// name is treated as empty.
        /// </summary>
        public IEnumerable<FolderDisplay> MoveFilteredFolders =>
            _folders.Where(f => f != null &&
                (string.IsNullOrEmpty(MovePopupSearch) ||
                 (f.Name ?? string.Empty).IndexOf(MovePopupSearch, StringComparison.OrdinalIgnoreCase) >= 0));

        public bool IsMoveProcessing
        {
            get => _isMoveProcessing;
            set { _isMoveProcessing = value; NotifyOfPropertyChange(() => IsMoveProcessing); }
        }

        /// <summary>
        /// With no folder or no pending delegate the popup simply closes. A folder without a Uuid
        /// is passed as an empty string. After the delegate, the popup closes and the search resets
        /// whether or not the move threw.
        /// </summary>
        public async void SelectMoveFolder(FolderDisplay folder)
        {
            if (folder == null || _pendingMoveConfirm == null)
            {
                IsMovePopupOpen = false;
                return;
            }
            IsMoveProcessing = true;
            try { await _pendingMoveConfirm(folder.Uuid ?? string.Empty); }
            catch (Exception) { }
            finally { IsMoveProcessing = false; }
            IsMovePopupOpen = false;
            MovePopupSearch = string.Empty;
        }

        public void CloseMovePopup()
        {
            IsMovePopupOpen = false;
            MovePopupSearch = string.Empty;
        }

        public bool IsItemMenuOpen
        {
            get => _isItemMenuOpen;
            set { _isItemMenuOpen = value; NotifyOfPropertyChange(() => IsItemMenuOpen); }
        }

        public string ActiveItemMenuAction
        {
            get => _activeItemMenuAction;
            set
            {
                // Null is stored as empty, so IsItemMenuLockedOpen only has to test for blank.
                _activeItemMenuAction = value ?? string.Empty;
                NotifyOfPropertyChange(() => ActiveItemMenuAction);
                NotifyOfPropertyChange(() => IsItemMenuLockedOpen);
            }
        }
        /// <summary>
        /// True while a menu action is in progress, for example after SecuredShareActive sets
        /// "SecuredShare".
        /// </summary>
        public bool IsItemMenuLockedOpen => !string.IsNullOrWhiteSpace(ActiveItemMenuAction);

        public PasswordEntry ActiveMenuEntry
        {
            get => _activeMenuEntry;
            set
            {
                // UpdateItemMenuStates runs on every assignment, including the null set by
                // CloseItemMenu, before the change is announced.
                _activeMenuEntry = value;
                UpdateItemMenuStates();
                NotifyOfPropertyChange(() => ActiveMenuEntry);
            }
        }

        public void OpenItemMenu(PasswordEntry entry)
        {
            if (entry == null) return;
            ActiveMenuEntry = entry;
            IsItemMenuOpen = true;
        }

        /// <summary>
        /// Closes both the list menu and the detail menu and clears the action and target entry.
        /// </summary>
        public void CloseItemMenu()
        {
            IsItemMenuOpen = false;
            IsDetailItemMenuOpen = false;
            ActiveItemMenuAction = string.Empty;
            ActiveMenuEntry = null;
        }

        public bool IsDetailItemMenuOpen
        {
            get => _isDetailItemMenuOpen;
            set { _isDetailItemMenuOpen = value; NotifyOfPropertyChange(() => IsDetailItemMenuOpen); }
        }

        public void OpenDetailItemMenu()
        {
            if (SelectedEntry == null) return;
            ActiveMenuEntry = SelectedEntry;
            IsDetailItemMenuOpen = true;
        }

        /// <summary>
        /// The Detail* handlers close the detail menu and then reuse the same action methods as the
        /// list menu, which fall back to SelectedEntry.
        /// </summary>
        public void DetailMove()
        {
            IsDetailItemMenuOpen = false;
            MoveActiveEntry();
        }

        public void DetailSecuredShare()
        {
            IsDetailItemMenuOpen = false;
            SecuredShareActive();
        }

        public void DetailEdit()
        {
            IsDetailItemMenuOpen = false;
            EditActiveEntry();
        }

        public void DetailPasswordHistory()
        {
            IsDetailItemMenuOpen = false;
            PasswordHistoryActive();
        }

        public void DetailDelete()
        {
            IsDetailItemMenuOpen = false;
            DeleteActiveEntry();
        }

        public void DetailRestore()
        {
            IsDetailItemMenuOpen = false;
            RestoreActiveEntry();
        }

        public void MoveActiveEntry()
        {
            // The entry is captured before CloseItemMenu sets ActiveMenuEntry to null.
            var entry = ActiveMenuEntry ?? SelectedEntry;
            CloseItemMenu();
            MoveEntry(entry);
        }

        /// <summary>
        /// The action is set before the entry check. With no entry to share the method returns
        /// early, so the action stays set and IsItemMenuLockedOpen stays true.
        /// </summary>
        public void SecuredShareActive()
        {
            ActiveItemMenuAction = "SecuredShare";
            var entryToShare = ActiveMenuEntry ?? SelectedEntry;
            if (entryToShare == null) return;

            // CloseItemMenu clears the action and ActiveMenuEntry, which is why the entry was
            // captured above.
            CloseItemMenu();

            // _isSettingSelectedEntry stays true while the selection is set directly and the
            // detail is loaded. The finally block resets it even if loading throws.
            _isSettingSelectedEntry = true;
            try
            {
                _selectedEntry = entryToShare;
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => DetailInitial);
                NotifyOfPropertyChange(() => IsEntrySelected);
                NotifyOfPropertyChange(() => ShowDetail);
                NotifyOfPropertyChange(() => DetailColumnWidth);
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowSecuredShareDrawer);

                PopulateDetailCollections(entryToShare);
                LoadEntryIntoEdit(entryToShare);

                IsAddMode = false;
                IsPasswordVisible = false;
                _homeViewModel?.OpenVaultAddPanel();
            }
            finally
            {
                _isSettingSelectedEntry = false;
            }

            // A new overlay is built each time. InitializeAsync is not awaited, so
            // IsSecuredShareOpen becomes true before it finishes.
            _securedShareContent = new VaultItemShareOverlayViewModel(_homeViewModel, this);
            NotifyOfPropertyChange(() => SecuredShareContent);
            _securedShareContent.InitializeAsync();

            IsSecuredShareOpen = true;
        }

        /// <summary>
        /// Captures the target before CloseItemMenu clears ActiveMenuEntry, the same as
        /// MoveActiveEntry.
        /// </summary>
        public void RenameActiveEntry()
        {
            var entry = ActiveMenuEntry ?? SelectedEntry;
            CloseItemMenu();
            RenameEntry(entry);
        }
    }
}
