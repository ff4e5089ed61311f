/*
 * Handles the per-entry commands of the password vault view (rename, delete, restore, share and
 * copy) and the pipeline that fills the entry list. Rename, delete and restore only set popup text
 * and store an async callback in _pendingRenameConfirm or _pendingDeleteConfirm, then open the
 * popup, so the server call runs only after the user confirms. LoadEntriesAsync shows cached
 * entries for the current cache key and refreshes in the background, or shows a spinner and calls
 * RefreshEntriesFromServerAsync. That method picks a source by folder, shared view mode, trash or
 * item type, then passes the result to FinalizeEntriesRefreshAsync. Repeated IsCurrentSelectionKey
 * checks after awaits and a refresh version counter keep results from a changed selection off the
 * screen. Static helpers normalise share status, dates, emails and display names.
 */
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.Properties;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Caliburn.Micro.Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Returns an empty string when either part is blank after trimming. An absolute http or
        /// https URL gets the secret appended after "#key=", which puts it in the fragment; HTTP
        /// clients do not send the fragment to the server.
        /// </summary>
        private static string BuildSecureShareUrl(string publicUrl, string linkSecretBase64Url)
        {
            var normalizedUrl = (publicUrl ?? string.Empty).Trim();
            var normalizedSecret = (linkSecretBase64Url ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedUrl) || string.IsNullOrWhiteSpace(normalizedSecret))
                return string.Empty;

            if (normalizedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || normalizedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return normalizedUrl + "#key=" + normalizedSecret;

            // A relative path gets a leading slash and a fixed host prefix, so "s/abc" with secret
            // "XYZ" becomes the host, then "/s/abc#key=XYZ".
            if (!normalizedUrl.StartsWith("/", StringComparison.Ordinal))
                normalizedUrl = "/" + normalizedUrl;
            return "https://vault.example" + normalizedUrl + "#key=" + normalizedSecret;
        }

        /// <summary>
        /// Uses CreatedAt, then ExpiresAt if CreatedAt won't parse. An item with neither date
        /// returns MinValue, so it sorts before every dated item in ascending order.
        /// </summary>
        private static DateTimeOffset ResolveSecureShareSortTime(VaultPublicShareListItem item)
        {
            if (TryParseSecureShareDate(item?.CreatedAt, out var createdAt)) return createdAt;
            if (TryParseSecureShareDate(item?.ExpiresAt, out var expiresAt)) return expiresAt;
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Expiry and view limits are checked before status, so an expired link stays inactive even
        /// when its status says "active". A MaxViews of null or 0 means no limit; MaxViews 5 with
        /// ViewCount 5 is used up. After the blocked statuses, only a blank status or "active"
        /// passes, so any other status value returns false.
        /// </summary>
        private static bool IsActiveSecureShareLink(VaultPublicShareListItem item)
        {
            if (item == null) return false;

            var normalized = (item.Status ?? string.Empty).Trim();
            var isExpired = item.IsExpired
                || string.Equals(normalized, "expired", StringComparison.OrdinalIgnoreCase)
                || IsPastSecureShareExpiry(item.ExpiresAt);
            var isViewOut = item.MaxViews.HasValue && item.MaxViews.Value > 0 && item.ViewCount >= item.MaxViews.Value;
            if (isExpired || isViewOut) return false;

            if (string.Equals(normalized, "revoked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "inactive", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "pending", StringComparison.OrdinalIgnoreCase))
                return false;

            return string.IsNullOrWhiteSpace(normalized)
                || string.Equals(normalized, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank or unparsable expiry counts as not expired. DateTimeOffset comparison compares
        /// instants, so stored offsets and the local offset of Now don't skew the result.
        /// </summary>
        private static bool IsPastSecureShareExpiry(string raw)
        {
            if (!TryParseSecureShareDate(raw, out var parsed)) return false;
            return parsed <= DateTimeOffset.Now;
        }

        /// <summary>
        /// Formats in local time with the current culture: day without a leading zero, short month
        /// name, four-digit year, then 12-hour time with its AM/PM marker.
        /// </summary>
        private static string FormatSecureShareExpiry(string raw)
        {
            if (!TryParseSecureShareDate(raw, out var parsed)) return "No expiry";
            return "Expires: " + parsed.ToLocalTime().ToString("d MMM yyyy, h:mm tt");
        }

        /// <summary>
        /// Tries DateTimeOffset parsing first so strings with an explicit offset keep it. The
        /// DateTime fallback wraps the value with the local offset unless its Kind is Utc. Both
        /// parses use the current culture, and parsed is default on failure.
        /// </summary>
        private static bool TryParseSecureShareDate(string raw, out DateTimeOffset parsed)
        {
            parsed = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            if (DateTimeOffset.TryParse(raw.Trim(), out parsed)) return true;
            if (DateTime.TryParse(raw.Trim(), out var local))
            {
                parsed = new DateTimeOffset(local);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trimmed and lowercased, so " 6H " matches "6h". Each value is minutes: 60 per hour, 1440
        /// per day, so "3d" is 3 × 1440 = 4320. Null or unknown keys fall back to 24 hours (1440).
        /// </summary>
        private int ResolveSecureLinkExpiryMinutes()
        {
            switch ((SelectedSecureLinkExpiryKey ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1h": return 60;
                case "6h": return 360;
                case "24h": return 1440;
                case "3d": return 4320;
                case "7d": return 10080;
                case "30d": return 43200;
                default: return 1440;
            }
        }

        /// <summary>
        /// Needs a selected entry with a UUID and a home view model. The overlay is shown first and
        /// InitializeAsync is started without awaiting, so the overlay appears at once and fills in
        /// its data afterwards.
        /// </summary>
        public void OpenShareOverlay()
        {
            if (SelectedEntry == null || string.IsNullOrWhiteSpace(SelectedEntry.Uuid) || _homeViewModel == null) return;
            var overlay = new OverLayStack.VaultItemShareOverlayViewModel(_homeViewModel, this, true);
            _homeViewModel.ShowOverlay(overlay);
            _ = overlay.InitializeAsync();
        }

        public void RenameEntry(PasswordEntry entry)
        {
            if (entry == null) return;
            SelectedEntry = entry;
            RenamePopupTitle = "Rename Item";
            RenamePopupLabel = "Item name";
            RenamePopupValue = entry.SiteName ?? string.Empty;
            // Runs only when the user confirms the rename popup, and gets the entered name. It
            // requires an unlocked vault and at least one of the owned or shared item keys.
            // Exceptions are swallowed, so a failed rename leaves the old name with no message.
            _pendingRenameConfirm = async newName =>
            {
                if (!VaultSession.IsUnlocked
                    || (string.IsNullOrEmpty(entry.EncryptedItemKey) && string.IsNullOrEmpty(entry.SharedEncryptedItemKey)))
                    return;

                try
                {
                    // Fetches the item fresh from the server so the update can resend its current
                    // fields, folder, favourite flag and metadata unchanged.
                    var itemResp = await VaultApiCalls.VaultGetItemAsync(entry.Uuid);
                    if (itemResp?.Success != true || itemResp.Data == null)
                        return;

                    var item = itemResp.Data;
                    // For shared items the key may not resolve; the user is warned instead of
                    // sending a name encrypted with no key.
                    var itemKey = ResolveEntryItemKey(entry);
                    if (itemKey == null)
                    {
                        MessageBox.Show("This shared item could not be decrypted for renaming.", "Rename Item",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Only EncryptedName is newly encrypted. Field values are copied still
                    // encrypted and keyed by their field UUID, and a missing favourite flag is
                    // sent as "no".
                    var updateReq = new VaultItemUpdateRequest
                    {
                        EncryptedName = VaultCrypto.EncryptItemField(newName, itemKey),
                        EncryptedFields = item.EncryptedFields?
                            .Select(f => new VaultEncryptedField { ServiceFieldUuid = f.Uuid, EncryptedValue = f.EncryptedValue })
                            .ToList(),
                        FolderId = item.FolderId,
                        IsFavorite = item.IsFavorite ?? "no",
                        CustomFieldsMetadata = item.CustomFieldsMetadata,
                    };

                    var resp = await VaultApiCalls.VaultUpdateItemAsync(entry.Uuid, updateReq);
                    // The local name changes only after the server reports success, so the list
                    // never shows a name the server rejected.
                    if (resp?.Success == true)
                        entry.SiteName = newName;
                }
                catch (Exception) { }
            };
            IsRenamePopupOpen = true;
        }
        /// <summary>
        /// Sets the backing field and raises the three notifications itself rather than assigning
        /// SelectedEntry. The popup is shared with RestoreEntry, which changes its button text and
        /// destructive flag; ResetDeleteConfirmUi runs before this prompt's title and message are
        /// set.
        /// </summary>
        public void DeleteEntry(PasswordEntry entry)
        {
            if (entry == null) return;
            _homeViewModel?.HideOverlay();
            _selectedEntry = entry;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => DetailInitial);
            NotifyOfPropertyChange(() => IsEntrySelected);
            ResetDeleteConfirmUi();
            DeleteConfirmTitle = "Delete this item";
            DeleteConfirmMessage = IsTrashSelected
                ? "Are you sure you want to delete this post? This action cannot be undone."
                : "Are you sure you want to delete this post? This action cannot be undone.";
            // IsTrashSelected is read when the user confirms, not when the popup opened. In the
            // trash view the item is deleted permanently; in any other view DeleteItemAsync
            // handles it.
            _pendingDeleteConfirm = async () =>
            {
                var uuid = entry.Uuid;
                if (IsTrashSelected)
                {
                    try
                    {
                        var resp = await VaultApiCalls.VaultDeleteItemPermanentAsync(uuid);
                        if (resp == null || !resp.Success)
                        {
                            var msg = !string.IsNullOrWhiteSpace(resp?.Message)
                                ? resp.Message
                                : "Failed to permanently delete item.";
                            // Uses the UI dispatcher for message boxes and popup state. Messages
                            // recognised as owner delete restrictions open the informational popup
                            // instead of a warning box.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (IsOwnerDeleteRestrictionMessage(msg))
                                    ShowInformationalDeleteConfirm("Can't delete item", msg);
                                else
                                    MessageBox.Show(msg, "Delete Item", MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                        }
                        else if (!entry.IsShared)
                        {
                            // The owned trash count drops only on success and only for items the
                            // user owns; shared items are not counted there.
                            AdjustOwnedTrashItemCount(-1);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs after success, failure or an exception, so the list is always
                        // reloaded from the server and not served from the stale cache.
                        InvalidateEntryCache();
                        await LoadEntriesAsync();
                    }
                }
                else
                {
                    await DeleteItemAsync(uuid);
                }
            };
            IsDeleteConfirmOpen = true;
        }

        public void RestoreEntry(PasswordEntry entry)
        {
            // Restore is offered only in the trash view and needs a UUID. The same confirm popup
            // is reused with restore wording, its own button labels and a non-destructive style.
            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid) || !IsTrashSelected) return;

            _homeViewModel?.HideOverlay();
            _selectedEntry = entry;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => DetailInitial);
            NotifyOfPropertyChange(() => IsEntrySelected);
            ResetDeleteConfirmUi();
            DeleteConfirmTitle = "Restore this item";
            DeleteConfirmMessage = "Are you sure you want to restore this item? This action cannot be undone.";
            DeleteConfirmConfirmButtonText = "Restore";
            DeleteConfirmProcessingButtonText = "Restoring...";
            IsDeleteConfirmDestructive = false;
            _pendingDeleteConfirm = async () =>
            {
                try
                {
                    var resp = await VaultApiCalls.VaultRestoreItemAsync(entry.Uuid);
                    if (resp == null || !resp.Success)
                    {
                        var msg = !string.IsNullOrWhiteSpace(resp?.Message)
                            ? resp.Message
                            : "Failed to restore item.";
                        // Failures show the server message when it has one, else a generic text,
                        // on the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                            MessageBox.Show(msg, "Restore Item", MessageBoxButton.OK, MessageBoxImage.Warning));
                    }
                    else if (!entry.IsShared)
                    {
                        // A successful restore of an owned item moves one from the trash count to
                        // the active count, keeping both totals consistent without a refetch.
                        AdjustOwnedTrashItemCount(-1);
                        AdjustOwnedActiveItemCount(1);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // As with delete, the cache is cleared and the list reloaded whatever the
                    // outcome.
                    InvalidateEntryCache();
                    await LoadEntriesAsync();
                }
            };
            IsDeleteConfirmOpen = true;
        }

        /// <summary>
        /// Leaves add mode and clears validation errors. With an entry selected its saved values
        /// are reloaded into the edit fields, which discards edits; with none, the fields are
        /// cleared and the layout properties re-notified so the detail pane can collapse.
        /// </summary>
        public void CancelEdit()
        {
            IsAddMode = false;
            ResetEntrySaveValidationState();
            if (_selectedEntry != null)
                LoadEntryIntoEdit(_selectedEntry);
            else
            {
                ClearEditFields();
                NotifyOfPropertyChange(() => IsEntrySelected);
                NotifyOfPropertyChange(() => ShowDetail);
                NotifyOfPropertyChange(() => DetailColumnWidth);
            }
        }
        /// <summary>
        /// Flips the backing field and assigns through the property so its setter runs.
        /// </summary>
        public void TogglePasswordVisibility() { IsPasswordVisible = !_isPasswordVisible; }
        /// <summary>
        /// Each copy command skips null or empty values, because Clipboard.SetText rejects null and
        /// an empty copy would give nothing useful. CopyNote copies the entry's saved Notes, not
        /// the edit field.
        /// </summary>
        public void CopyPassword() { if (!string.IsNullOrEmpty(_editPassword)) Clipboard.SetText(_editPassword); }
        public void CopyUsername() { if (!string.IsNullOrEmpty(_editUsername)) Clipboard.SetText(_editUsername); }
        public void CopyUrl() { if (!string.IsNullOrEmpty(_editUrl)) Clipboard.SetText(_editUrl); }
        public void CopyNote() { if (!string.IsNullOrEmpty(_selectedEntry?.Notes)) Clipboard.SetText(_selectedEntry.Notes); }
        /// <summary>
        /// Clears the field and saves at once; UpdateItemAsync is not awaited, so the method
        /// returns before the save finishes.
        /// </summary>
        public void ClearNotes()
        {
            EditNotes = string.Empty;
            if (_selectedEntry != null) UpdateItemAsync(_selectedEntry.Uuid);
        }


        /// <summary>
        /// HasFolders is derived from the collection, so it must be re-raised on every change for
        /// bindings to update.
        /// </summary>
        private void OnFoldersChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => HasFolders);
        }

        private void OnSharedWithMeChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => HasSharedWithMe);
        }

        /// <summary>
        /// 1 gives "1 item"; 0 and 3 give "0 items" and "3 items".
        /// </summary>
        private static string FormatItemCountLabel(int count)
        {
            return count == 1 ? "1 item" : $"{count} items";
        }

        /// <summary>
        /// Prefers the session identity, falls back to the stored settings username, and returns an
        /// empty string when both are blank.
        /// </summary>
        private static string GetCurrentIdentityEmail()
        {
            var identityEmail = (VaultSession.IdentityUsername ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(identityEmail))
                return identityEmail;

            return (Settings.Default.Username ?? string.Empty).Trim();
        }

        /// <summary>
        /// Both sides must be non-blank, so two blank emails never match. Comparison trims and
        /// ignores case.
        /// </summary>
        private static bool EmailsMatch(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && !string.IsNullOrWhiteSpace(right)
                && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsShareOwnedByCurrentUser(VaultShareItem share, string currentEmail)
        {
            return share != null
                && IsShareOwnedByCurrentUser(share.SharedByEmail, share.OwnerEmail, currentEmail);
        }

        private static bool IsShareOwnedByCurrentUser(VaultFolderShareItem share, string currentEmail)
        {
            return share != null
                && IsShareOwnedByCurrentUser(share.SharedByEmail, share.OwnerEmail, currentEmail);
        }

        /// <summary>
        /// Lenient: when the current email is unknown, or the share carries neither a sharer nor an
        /// owner email, it counts as owned. Otherwise either email must match the current one.
        /// </summary>
        private static bool IsShareOwnedByCurrentUser(string sharedByEmail, string ownerEmail, string currentEmail)
        {
            if (string.IsNullOrWhiteSpace(currentEmail))
                return true;

            if (string.IsNullOrWhiteSpace(sharedByEmail) && string.IsNullOrWhiteSpace(ownerEmail))
                return true;

            return EmailsMatch(sharedByEmail, currentEmail) || EmailsMatch(ownerEmail, currentEmail);
        }

        private static bool IsShareReceivedByCurrentUser(VaultFolderShareItem share, string currentEmail)
        {
            return share != null && IsShareReceivedByCurrentUser(share.RecipientEmail, currentEmail);
        }

        /// <summary>
        /// An unknown current email counts as a match; otherwise the recipient must equal it.
        /// </summary>
        private static bool IsShareReceivedByCurrentUser(string recipientEmail, string currentEmail)
        {
            if (string.IsNullOrWhiteSpace(currentEmail))
                return true;

            return EmailsMatch(recipientEmail, currentEmail);
        }

        /// <summary>
        /// Allow-list: a blank status, "accepted" or "active" is visible, so a "pending" folder
        /// share is hidden.
        /// </summary>
        private static bool IsVisibleSharedFolder(VaultFolderShareItem share)
        {
            if (share == null) return false;

            var status = (share.Status ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(status))
                return true;

            return status.Equals("accepted", StringComparison.OrdinalIgnoreCase)
                || status.Equals("active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deny-list, unlike folder shares: an expired flag or a revoked, expired or rejected
        /// status hides the share, and any other status, such as "pending", counts as active.
        /// </summary>
        private static bool IsActiveDirectShare(VaultShareItem share)
        {
            if (share == null) return false;
            if (share.IsExpired) return false;

            var status = (share.Status ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(status))
                return true;

            return !status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("rejected", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the share's own order, then the folder's, else int.MaxValue so folders without an
        /// order sort last.
        /// </summary>
        private static int ResolveSharedFolderSortOrder(VaultFolderShareItem share)
        {
            if (share == null) return int.MaxValue;
            if (share.SortOrder.HasValue) return share.SortOrder.Value;
            if (share.VaultFolder != null && share.VaultFolder.SortOrder.HasValue) return share.VaultFolder.SortOrder.Value;
            return int.MaxValue;
        }

        /// <summary>
        /// Falls through names, then emails; the final literal means the result is never empty.
        /// </summary>
        private static string ResolveSharedFolderName(VaultFolderShareItem share)
        {
            return FirstNonEmpty(
                share?.FolderName,
                share?.Name,
                share?.VaultFolder?.Name,
                share?.RecipientName,
                share?.SharedByEmail,
                share?.RecipientEmail,
                "Shared Folder");
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string when all are blank or the
        /// array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        public bool IsLoadingEntries
        {
            get { return _isLoadingEntries; }
            // The setter is private so only the loading pipeline drives the spinner; each set
            // raises change notification.
            private set { _isLoadingEntries = value; NotifyOfPropertyChange(() => IsLoadingEntries); }
        }

        /// <summary>
        /// Premium subscribers are marked resolved with no family creation access, without a
        /// network call. For others the result is cached for FamilyVaultCreationAccessCacheLifetime
        /// unless force is true. A failed call or an exception stores false yet still marks the
        /// result resolved and timestamped, so it is not retried until the lifetime passes.
        /// </summary>
        internal async Task RefreshFamilyVaultCreationAccessAsync(bool force = false)
        {
            if (HasPasswordVaultPremiumSubscription())
            {
                _hasFamilyVaultCreationAccess = false;
                _hasResolvedFamilyVaultCreationAccess = true;
                _familyVaultCreationAccessCheckedAt = DateTime.UtcNow;
                return;
            }

            if (!force
                && _hasResolvedFamilyVaultCreationAccess
                && DateTime.UtcNow - _familyVaultCreationAccessCheckedAt < FamilyVaultCreationAccessCacheLifetime)
            {
                return;
            }

            var hasFamilyAccess = false;
            try
            {
                var response = await VaultApiCalls.VaultGetFamilyVaultAsync().ConfigureAwait(false);
                var data = response?.Success == true ? response.Data : null;
                hasFamilyAccess = IsAcceptedFamilyVaultMember(data);
            }
            catch (Exception)
            {
            }

            _hasFamilyVaultCreationAccess = hasFamilyAccess;
            _hasResolvedFamilyVaultCreationAccess = true;
            _familyVaultCreationAccessCheckedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Matches the settings username against six member identity fields, ignoring case. The
        /// result is true only for a matched member whose status is blank, accepted or active, in a
        /// vault whose admin username is known and differs from the user, so the admin gets false.
        /// </summary>
        private static bool IsAcceptedFamilyVaultMember(VaultFamilyVaultData data)
        {
            var currentUsername = (Settings.Default.Username ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(currentUsername) || data == null)
                return false;

            var matchedMember = data.Members?.FirstOrDefault(member =>
                member != null &&
                (string.Equals((member.Username ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((member.Email ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((member.RecipientEmail ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((member.VaultUser?.Username ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((member.Subscriber?.Username ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((member.Subscriber?.Email ?? string.Empty).Trim(), currentUsername, StringComparison.OrdinalIgnoreCase)));

            var adminUsername = (data.AdminVaultUser?.Username ?? string.Empty).Trim();
            var status = (matchedMember?.Status ?? string.Empty).Trim();
            return matchedMember != null
                   && (string.IsNullOrWhiteSpace(status)
                       || string.Equals(status, "accepted", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
                   && !string.IsNullOrWhiteSpace(adminUsername)
                   && !string.Equals(adminUsername, currentUsername, StringComparison.OrdinalIgnoreCase);
        }

        private async Task LoadEntriesAsync()
        {
            if (!IsVaultUnlocked) return;
            var currentUsername = (Settings.Default.Username ?? string.Empty).Trim();
            // When the settings username differs from the one whose vault was loaded, sensitive
            // state is reset and nothing is loaded, so one account's entries are never shown to
            // another.
            if (!string.IsNullOrWhiteSpace(_loadedVaultUsername)
                && !string.Equals(currentUsername, _loadedVaultUsername, StringComparison.OrdinalIgnoreCase))
            {
                ResetVaultSensitiveState();
                return;
            }

            var cacheKey = GetEntryCacheKey();
            // Remove both tests and consumes the one-shot force flag, so only the next load for
            // this key skips the cache.
            var shouldForceLoading = _forceLoadingEntryKeys.Remove(cacheKey);
            if (!IsCurrentSelectionKey(cacheKey)) return;
            // A cache hit shows cached entries right away, then refreshes from the server without
            // a spinner.
            if (!shouldForceLoading && _entryCache.TryGetValue(cacheKey, out var cachedEntries))
            {
                if (!IsCurrentSelectionKey(cacheKey)) return;
                IsLoadingEntries = false;
                UpdateSharedCountFromEntries(cacheKey, cachedEntries);
                // The dashboard list is updated only for the scope's "all" key, so a filtered view
                // never replaces it.
                if (string.Equals(cacheKey, GetCurrentVaultCacheScope() + "all", StringComparison.OrdinalIgnoreCase))
                    UpdateDashboardAllEntries(cachedEntries);
                ShowEntries(cachedEntries);
                _ = RefreshEntriesFromServerAsync(cacheKey, showLoading: false);
                return;
            }

            // Use InvokeAsync to avoid blocking threadpool thread
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread since the selection may have changed while
                // waiting. The list state is reset only when nothing is shown yet, so visible
                // entries stay during reload.
                if (!IsCurrentSelectionKey(cacheKey)) return;
                if (_filteredEntries.Count == 0) ResetEntryListState();
                IsLoadingEntries = true;
            });
            // Started without awaiting; the entry load does not wait for the family access check.
            _ = RefreshFamilyVaultCreationAccessAsync(force: false);
            if (!IsCurrentSelectionKey(cacheKey)) return;
            await RefreshEntriesFromServerAsync(cacheKey, showLoading: true);
        }

        public async Task RefreshAfterImportAsync()
        {
            InvalidateEntryCache();
            await LoadEntriesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each call takes a new refresh version and passes it to TryShowInitialEntriesAsync and
        /// FinalizeEntriesRefreshAsync. Sources are tried in order: selected own or shared folder,
        /// shared by me, shared with me, secure links, trash, then own items filtered by type.
        /// </summary>
        private async Task RefreshEntriesFromServerAsync(string cacheKey, bool showLoading)
        {
            if (!IsVaultUnlocked) return;
            var refreshVersion = ++_entriesRefreshVersion;
            if (showLoading) await Application.Current.Dispatcher.InvokeAsync(() => IsLoadingEntries = true);
            try
            {
                List<PasswordEntry> prebuiltFreshEntries = null;
                var completedEarly = false;
                var activeFolderUuid = !string.IsNullOrWhiteSpace(SelectedFolder?.Uuid)
                    ? SelectedFolder.Uuid
                    : SelectedSharedFolder?.Uuid;
                VaultItemListResponse response;
                if (!string.IsNullOrWhiteSpace(activeFolderUuid))
                {
                    var firstFolderPage = await VaultApiCalls.VaultGetFolderItemsAsync(activeFolderUuid, page: 1).ConfigureAwait(false);
                    // In a shared folder each item goes through
                    // EnsureSharedItemHasRecipientKeyAsync in parallel, and items that come back
                    // null are dropped. This runs on the first page before it is shown and again
                    // on the full paged response.
                    if (SelectedSharedFolder != null && firstFolderPage?.Success == true && firstFolderPage.Data != null)
                    {
                        var resolvedItems = await Task.WhenAll(firstFolderPage.Data
                            .Where(i => i != null)
                            .Select(item => EnsureSharedItemHasRecipientKeyAsync(item, fetchLatest: true))).ConfigureAwait(false);
                        firstFolderPage.Data = resolvedItems.Where(item => item != null).ToList();
                    }

                    // With the spinner on, the first page may be shown before the remaining pages
                    // load.
                    if (showLoading)
                    {
                        completedEarly = await TryShowInitialEntriesAsync(firstFolderPage, cacheKey, refreshVersion).ConfigureAwait(false);
                    }

                    response = await LoadRemainingPagedItemsAsync(
                        firstFolderPage,
                        page => VaultApiCalls.VaultGetFolderItemsAsync(activeFolderUuid, page)).ConfigureAwait(false);

                    if (SelectedSharedFolder != null && response?.Success == true && response.Data != null)
                    {
                        var resolvedItems = await Task.WhenAll(response.Data
                            .Where(i => i != null)
                            .Select(item => EnsureSharedItemHasRecipientKeyAsync(item, fetchLatest: true))).ConfigureAwait(false);
                        response.Data = resolvedItems.Where(item => item != null).ToList();
                    }
                }
                else if (_currentSharedView == SharedViewMode.SharedByMe)
                {
                    response = new VaultItemListResponse
                    {
                        Success = true,
                        Data = await LoadSharedByMeItemsAsync().ConfigureAwait(false)
                    };
                }
                else if (_currentSharedView == SharedViewMode.SharedOnMe)
                {
                    response = await LoadSharedOnMeItemsAsync().ConfigureAwait(false);
                }
                else if (_currentSharedView == SharedViewMode.SecureLinks)
                {
                    var secureItems = await LoadSecureLinkedItemsAsync().ConfigureAwait(false);
                    response = new VaultItemListResponse
                    {
                        Success = true,
                        Data = secureItems
                    };
                }
                else if (IsTrashSelected)
                {
                    response = await VaultApiCalls.VaultGetTrashAsync().ConfigureAwait(false);
                }
                else
                {
                    // The "All" type sends no type filter.
                    var selectedTypeUuid = SelectedType != null && !SelectedType.IsAll ? SelectedType.Uuid : null;
                    var firstOwnPage = await VaultApiCalls.VaultGetItemsAsync(
                        page: 1,
                        folderId: null,
                        vaultItemTypeId: selectedTypeUuid).ConfigureAwait(false);

                    if (showLoading)
                    {
                        completedEarly = await TryShowInitialEntriesAsync(firstOwnPage, cacheKey, refreshVersion).ConfigureAwait(false);
                    }

                    // When the first own page was already shown, later pages load in the
                    // background and this method returns. The finally block still runs, so the
                    // spinner turns off while that background load continues.
                    if (showLoading && completedEarly)
                    {
                        _ = ContinueOwnItemsRefreshInBackgroundAsync(cacheKey, refreshVersion, selectedTypeUuid, firstOwnPage);
                        return;
                    }

                    response = await LoadFullOwnItemsResponseAsync(selectedTypeUuid, firstOwnPage).ConfigureAwait(false);
                }

                    // Caching, display and counts for every source are left to
                    // FinalizeEntriesRefreshAsync, which is told whether entries were already
                    // shown early.
                    await FinalizeEntriesRefreshAsync(
                        cacheKey,
                        refreshVersion,
                        response,
                        prebuiltFreshEntries,
                        showLoading,
                        completedEarly).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On a foreground failure for the still-current selection the list is emptied
                // rather than left showing entries from before. A failed background refresh leaves
                // the shown list as it was.
                if (showLoading && IsCurrentSelectionKey(cacheKey))
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _allEntries.Clear();
                        ApplyFilter();
                    });
                }
            }
            finally
            {
                // Turns the spinner off only if this selection is still current, so a newer load
                // keeps its spinner.
                if (showLoading && IsCurrentSelectionKey(cacheKey))
                    await Application.Current.Dispatcher.InvokeAsync(() => IsLoadingEntries = false);
            }
        }

        /// <summary>
        /// Fetches every page of own items with no folder filter, optionally limited to one item
        /// type.
        /// </summary>
        private async Task<VaultItemListResponse> LoadAllItemsAsync(string vaultItemTypeId = null)
        {
            return await LoadPagedItemsAsync(
                page => VaultApiCalls.VaultGetItemsAsync(page, folderId: null, vaultItemTypeId: vaultItemTypeId)).ConfigureAwait(false);
        }
    }
}
