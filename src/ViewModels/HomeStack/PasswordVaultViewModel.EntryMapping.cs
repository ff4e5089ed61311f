/*
 * Turns vault items from the API into PasswordEntry rows for the vault list, and keeps that list
 * and its detail cache up to date. MapEntry works out a display title, credentials, times and
 * secondary text by matching each item's encrypted fields against candidate field names and
 * decrypting them through DecryptFieldValue. ShowEntriesResponsiveAsync reads the filter state and
 * replaces the bound collection on the dispatcher, filters and counts on the thread pool, then
 * applies the result back on the dispatcher. The warmup methods wait out a short burst of calls,
 * then fetch full item details under _detailWarmupSemaphore and merge each mapped result into the
 * shown list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Properties;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Ranks duplicate copies of one item by how much usable data each carries. Name and
        /// encrypted fields add 4 each, a type adds 2, type fields add 2 more, an item key adds 3,
        /// a recipient key adds 5 and IsShared adds 1. A complete shared item scores 4+4+2+2+3+5+1
        /// = 21. A null item returns int.MinValue, so it ranks below any real item, whose lowest
        /// score is 0.
        /// </summary>
        private static int GetVaultItemCompletenessScore(VaultItem item)
        {
            if (item == null)
            {
                return int.MinValue;
            }

            var score = 0;

            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                score += 4;
            }

            if (item.EncryptedFields != null && item.EncryptedFields.Count > 0)
            {
                score += 4;
            }

            if (item.VaultItemType != null)
            {
                score += 2;
            }

            // This bonus needs a type, so a type with fields is worth 4 in all against 2 for a
            // bare type.
            if (item.VaultItemType != null && item.VaultItemType.Fields != null && item.VaultItemType.Fields.Count > 0)
            {
                score += 2;
            }

            if (!string.IsNullOrWhiteSpace(item.EncryptedItemKey))
            {
                score += 3;
            }

            if (item.ShareData != null && !string.IsNullOrWhiteSpace(item.ShareData.EncryptedItemKeyForRecipient))
            {
                score += 5;
            }

            if (item.IsShared)
            {
                score++;
            }

            return score;
        }

        /// <summary>
        /// Returns the caller's own items that have at least one public share passing
        /// IsActiveSecureShareLink. If the item load fails or has no data, the result is an empty
        /// list and no share requests are made.
        /// </summary>
        private async Task<List<VaultItem>> LoadSecureLinkedItemsAsync()
        {
            var ownItemsResponse = await LoadAllItemsAsync(vaultItemTypeId: null).ConfigureAwait(false);
            // Copies are grouped by Uuid without regard to case, and SelectBestVaultItem keeps one
            // item per group, so each distinct item is queried once. Items with a null or blank
            // Uuid are dropped.
            var ownItems = ownItemsResponse != null && ownItemsResponse.Success && ownItemsResponse.Data != null
                ? ownItemsResponse.Data
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Uuid))
                    .GroupBy(item => item.Uuid, StringComparer.OrdinalIgnoreCase)
                    .Select(group => SelectBestVaultItem(group))
                    .ToList()
                : new List<VaultItem>();

            if (ownItems.Count == 0)
            {
                return new List<VaultItem>();
            }

            // All share lookups start together, with no limit on how many run at once.
            // Task.WhenAll keeps the results in the same order as ownItems.
            var shareTasks = ownItems
                .Select(async item => new
                {
                    Item = item,
                    Response = await VaultApiCalls.VaultGetPublicSharesAsync(item.Uuid).ConfigureAwait(false)
                })
                .ToArray();

            var shareResults = await Task.WhenAll(shareTasks).ConfigureAwait(false);
            // An item whose share response failed or came back empty is left out without raising
            // an error. An exception thrown by any lookup still surfaces through WhenAll.
            return shareResults
                .Where(result => result.Item != null &&
                    result.Response != null &&
                    result.Response.Success &&
                    result.Response.Data != null &&
                    result.Response.Data.Any(IsActiveSecureShareLink))
                .Select(result => result.Item)
                .ToList();
        }

        /// <summary>
        /// Shows a new set of entries without blocking the UI. It reads the filter and sort state
        /// and swaps the bound collection on the dispatcher, then filters, sorts and counts on the
        /// thread pool. The final dispatcher step applies the snapshot, restores the earlier
        /// selection by Uuid, and passes on the total, weak and risky counts.
        /// </summary>
        private async Task ShowEntriesResponsiveAsync(IEnumerable<PasswordEntry> entries)
        {
            // A null sequence is treated as empty and null entries are dropped. Building the list
            // once means the same entries are read on both the dispatcher and the pool threads,
            // with no second enumeration.
            var materializedEntries = (entries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null)
                .ToList();

            string previouslySelectedEntryUuid = null;
            string searchText = null;
            string typeUuid = null;
            VaultSortColumn sortColumn = VaultSortColumn.None;
            bool isSortAscending = true;

            // Snapshot the UI-state properties on the UI thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                previouslySelectedEntryUuid = _selectedEntry?.Uuid;
                searchText = _searchText;
                // With no type selected, or the "All" type selected, a null type uuid is passed
                // rather than a uuid.
                typeUuid = _selectedType != null && !_selectedType.IsAll
                    ? _selectedType.Uuid
                    : null;
                sortColumn = _activeSortColumn;
                isSortAscending = _isSortAscending;
            });

            // Replace the backing collection on the UI thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The collection is cleared and refilled inside one dispatcher callback, so its
                // bound views are only changed on the UI thread. ApplyCheckedState runs on each
                // entry before it is added.
                _allEntries.Clear();
                foreach (var entry in materializedEntries)
                {
                    ApplyCheckedState(entry);
                    _allEntries.Add(entry);
                }
            }, DispatcherPriority.Background);

            // Filter + sort the snapshot on a background thread so the UI stays responsive.
            var filteredEntries = await Task.Run(() =>
                BuildFilteredEntriesSnapshot(materializedEntries, searchText, typeUuid, sortColumn, isSortAscending)
            ).ConfigureAwait(false);

            var weakCount = await Task.Run(() =>
                materializedEntries.Count(entry => GetStrength(entry.Password) == "Weak")
            ).ConfigureAwait(false);

            // Risky counts both "Weak" and "Fair", so it is never below weakCount. For strengths
            // Weak, Fair and Strong, weakCount is 1 and riskyCount is 2.
            var riskyCount = await Task.Run(() =>
                materializedEntries.Count(entry =>
                {
                    var strength = GetStrength(entry.Password);
                    return strength == "Weak" || strength == "Fair";
                })
            ).ConfigureAwait(false);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => ApplyFilteredEntriesSnapshot(filteredEntries, previouslySelectedEntryUuid, materializedEntries.Count, weakCount, riskyCount),
                DispatcherPriority.Background
            );
        }

        /// <summary>
        /// Keeps one entry per Uuid, compared without regard to case, with the first occurrence
        /// winning. Entries without a Uuid are dropped. All per-entry warmups start together, and
        /// the semaphore in WarmDetailedEntryCacheForEntryAsync limits how many fetch at once.
        /// </summary>
        private async Task WarmDetailedEntryCacheForEntriesAsync(IEnumerable<PasswordEntry> entries)
        {
            var snapshot = (entries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid))
                .GroupBy(entry => entry.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            if (snapshot.Count == 0)
            {
                return;
            }

            var warmupTasks = snapshot
                .Select(WarmDetailedEntryCacheForEntryAsync)
                .ToArray();

            await Task.WhenAll(warmupTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits out bursts of requests before warming. Each call bumps
        /// _detailWarmupScheduleVersion and waits 120 ms, and a run continues only if no newer call
        /// came in meanwhile. With calls at 0 ms and 50 ms, the first wakes at 120 ms, sees version
        /// 2 against its own 1, and stops, so only the second warms, at about 170 ms.
        /// </summary>
        private void ScheduleDetailedEntryWarmup(IEnumerable<PasswordEntry> entries)
        {
            var snapshot = (entries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null)
                .ToList();
            if (snapshot.Count == 0)
            {
                return;
            }

            // The version is captured before the task starts, so the comparison after the delay
            // sees any call made during the wait.
            var scheduleVersion = ++_detailWarmupScheduleVersion;
            // The task is not awaited, and any exception from the warmup is caught and discarded
            // inside it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(120).ConfigureAwait(false);
                    if (scheduleVersion != _detailWarmupScheduleVersion)
                    {
                        return;
                    }

                    await WarmDetailedEntryCacheForEntriesAsync(snapshot).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Fetches the full detail of one entry and swaps the mapped result into the list.
        /// TryBeginDetailFetch gates the fetch, and the finally block always calls
        /// CompleteDetailFetch for the same Uuid, including after the early returns inside try.
        /// </summary>
        private async Task WarmDetailedEntryCacheForEntryAsync(PasswordEntry entry)
        {

            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid))
            {
                return;
            }

            if (!TryBeginDetailFetch(entry.Uuid, entry.SourceUpdatedAt, false))
            {
                return;
            }

            await _detailWarmupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // A failed or empty response, or a null result from MapEntry, ends the warmup with
                // the list left unchanged.
                var detailResp = await VaultApiCalls.VaultGetItemAsync(entry.Uuid).ConfigureAwait(false);
                if (detailResp == null || !detailResp.Success || detailResp.Data == null)
                {
                    return;
                }

                // The list entry may hold a recipient key that the detail response lacks. This
                // copies it onto the fetched item before MapEntry reads that item.
                PreserveRecipientItemKey(detailResp.Data, entry);

                var refreshedEntry = MapEntry(detailResp.Data);
                if (refreshedEntry == null)
                {
                    return;
                }

                // The existing entry's timestamps, check state and menu state are carried over, so
                // a refresh does not reorder the row or reset what the user has toggled.
                refreshedEntry.CreatedAt = entry.CreatedAt;
                refreshedEntry.UpdatedAt = entry.UpdatedAt;
                refreshedEntry.IsChecked = entry.IsChecked;
                refreshedEntry.IsMenuOpen = entry.IsMenuOpen;

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => ApplyRefreshedEntry(entry.Uuid, refreshedEntry),
                    DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The 35 ms pause before releasing the semaphore spaces out detail requests even
                // when they finish quickly.
                await Task.Delay(35).ConfigureAwait(false);
                _detailWarmupSemaphore.Release();
                CompleteDetailFetch(entry.Uuid);
            }

        }

        /// <summary>
        /// Builds a PasswordEntry from a vault item. Passing includeDetailFields as false leaves
        /// Fields and CustomFields empty, which skips building the detail rows.
        /// </summary>
        private PasswordEntry MapEntry(VaultItem item, bool includeDetailFields = true, bool startTotpTimers = false, string sharedByDisplayOverride = null)
        {
            var itemKey = VaultCrypto.GetItemKey(item);
            // DecryptFieldValue returns empty for a plain-text Name when a key exists. The raw
            // trimmed Name is then used instead, but only if it does not look like an encrypted
            // payload.
            var siteName = DecryptFieldValue(item?.Name, itemKey);
            if (string.IsNullOrWhiteSpace(siteName))
            {
                var decodedTitle = (item?.Name ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(decodedTitle) && !LooksEncryptedPayload(decodedTitle))
                {
                    siteName = decodedTitle;
                }
            }

            // The title falls back in order: decrypted Name, plain Name, then a title-like field,
            // then the type name, then "Untitled Item".
            siteName = string.IsNullOrWhiteSpace(siteName)
                ? ResolveFieldValue(item, itemKey, "title", "name", "site_name", "website_name", "label")
                : siteName;

            siteName = !string.IsNullOrWhiteSpace(siteName)
                ? siteName
                : item?.VaultItemType?.Name ?? "Untitled Item";

            var username = ResolveFieldValue(item, itemKey, "email", "username", "email_or_username", "user_name", "login", "account", "sign_in", "signin", "user id");
            var password = ResolveFieldValue(item, itemKey, "password", "passcode", "pin", "secret", "pass phrase", "passphrase");
            // When no field is named like a password, the first non-blank value among the hidden
            // or password-typed template fields is used.
            if (string.IsNullOrWhiteSpace(password))
            {
                password = ResolveHiddenFieldValue(item, itemKey);
            }
            var website = ResolveFieldValue(item, itemKey, "website", "website_address", "url", "web_address", "site", "domain", "link");
            var note = ResolveFieldValue(item, itemKey, "note", "notes", "memo", "description");
            var folderName = ResolveFolderName(item?.FolderId);
            var isTrashView = IsTrashSelected;
            var deletedAt = ParseApiDate(item?.DeletedAt);
            var lastUsedAt = ParseApiDate(item?.LastUsedAt);
            var lastAccessedAt = ParseApiDate(item?.LastAccessedAt);
            var updatedAt = ParseApiDate(item?.UpdatedAt);
            var createdAt = ParseApiDate(item?.CreatedAt);
            // usedField only feeds the diagnostic line. It is chosen from whichever raw date
            // string is non-blank, while usedTime below is chosen from the parsed values. In the
            // trash view, deletion time comes first.
            var usedField = isTrashView
                ? (!string.IsNullOrWhiteSpace(item?.DeletedAt) ? "deleted_at"
                    : !string.IsNullOrWhiteSpace(item?.LastAccessedAt) ? "last_accessed_at"
                    : !string.IsNullOrWhiteSpace(item?.LastUsedAt) ? "last_used_at"
                    : !string.IsNullOrWhiteSpace(item?.UpdatedAt) ? "updated_at"
                    : "created_at")
                : (!string.IsNullOrWhiteSpace(item?.LastAccessedAt) ? "last_accessed_at"
                    : !string.IsNullOrWhiteSpace(item?.LastUsedAt) ? "last_used_at"
                    : !string.IsNullOrWhiteSpace(item?.UpdatedAt) ? "updated_at"
                    : "created_at");
            // In the normal view with no last-accessed time but a parsable last-used time,
            // usedTime is the last-used time. If no date parses, it is the current local time.
            var usedTime = isTrashView
                ? deletedAt ?? lastAccessedAt ?? lastUsedAt ?? updatedAt ?? createdAt ?? DateTime.Now
                : lastAccessedAt ?? lastUsedAt ?? updatedAt ?? createdAt ?? DateTime.Now;
            // In the trash view, the first argument is the deletion time, and the second is the
            // first non-null of last accessed, last used and updated. Otherwise the first is last
            // accessed, and the second is last used or else updated.
            var displayTime = FormatRelativeTime(
                isTrashView ? item?.DeletedAt : item?.LastAccessedAt,
                isTrashView ? item?.LastAccessedAt ?? item?.LastUsedAt ?? item?.UpdatedAt : item?.LastUsedAt ?? item?.UpdatedAt);

            WriteVaultLastUsedDiagnostic(
                "[PasswordVaultVM.MapEntry] uuid=" + (item?.Uuid ?? "(null)") +
                " title=" + (siteName ?? "(null)") +
                " last_used_at=" + (item?.LastUsedAt ?? "(null)") +
                " last_accessed_at=" + (item?.LastAccessedAt ?? "(null)") +
                " updated_at=" + (item?.UpdatedAt ?? "(null)") +
                " deleted_at=" + (item?.DeletedAt ?? "(null)") +
                " chosen_source=" + usedField +
                $" chosen_time={usedTime:O} " +
                "display=" + displayTime);


            return new PasswordEntry
            {
                Id = item != null ? item.Uuid : Guid.NewGuid().ToString(),
                Uuid = item?.Uuid ?? string.Empty,
                SiteName = siteName,
                Username = username,
                Password = password,
                Url = website,
                Notes = note,
                // Template category (e.g. Login / Bank / Gateway); falls back to the literal "Item".
                Category = item?.VaultItemType?.Name ?? "Item",
                TypeUuid = item?.VaultItemType?.Uuid ?? string.Empty,
                TypeName = item?.VaultItemType?.Name ?? "Item",
                // The item's own template code (e.g. login, gateway, bank), from `vault_item_type.code`.
                TypeCode = item?.VaultItemType?.Code ?? string.Empty,
                TemplateId = item?.TemplateId ?? string.Empty,
                LucideIcon = PasswordEntry.ResolveBadgeLucideIcon(
                    item?.VaultItemType?.Icon,
                    item?.VaultItemType?.Code,
                    item?.VaultItemType?.Name,
                    siteName),
                FolderName = folderName,
                FolderId = item?.FolderId,
                LastUsedDisplay = displayTime,
                LastUsedAt = usedTime,
                IconImageUrl = !string.IsNullOrWhiteSpace(item?.ImageUrl)
                    ? item.ImageUrl
                    : ResolveTemplateIconUrl(item?.TemplateId),
                SecondaryText = ResolveSecondaryText(item, username, website, note, folderName, sharedByDisplayOverride),
                CreatedAt = createdAt ?? DateTime.Now,
                UpdatedAt = isTrashView ? deletedAt ?? updatedAt ?? createdAt ?? DateTime.Now : updatedAt ?? createdAt ?? DateTime.Now,
                EncryptedItemKey = item?.EncryptedItemKey ?? string.Empty,
                SharedEncryptedItemKey = item?.ShareData?.EncryptedItemKeyForRecipient ?? string.Empty,
                IsCurrentFormat = item?.IsCurrentFormat ?? false,
                IsShared = item?.IsShared ?? item?.ShareData != null,
                SupportsFileAttachments = SupportsFileAttachments(item?.VaultItemType),
                SourceUpdatedAt = item?.UpdatedAt ?? string.Empty,
                SourceLastUsedAt = item?.LastUsedAt ?? string.Empty,
                SourceLastAccessedAt = item?.LastAccessedAt ?? string.Empty,
                SourceDeletedAt = item?.DeletedAt ?? string.Empty,
                StoredEditorFields = BuildStoredEditorFields(item),
                Fields = includeDetailFields ? BuildDetailFieldRows(item, itemKey, startTotpTimers) : new System.Collections.Generic.List<PasswordVaultDetailFieldRow>(),
                CustomFields = includeDetailFields ? BuildDetailCustomFieldRows(item, itemKey) : new System.Collections.Generic.List<PasswordVaultFieldRow>()
            };
        }

        /// <summary>
        /// Returns a fuller copy of the item when one is needed. Without fetchLatest, an item
        /// already in current format with a type and encrypted fields is returned as is. Otherwise
        /// the detail is fetched. On a failed response or an exception, the original item is
        /// returned unchanged.
        /// </summary>
        private async Task<VaultItem> EnsureSharedItemHasRecipientKeyAsync(VaultItem item, bool fetchLatest = false)
        {
            if (item == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(item.Uuid))
            {
                return item;
            }

            if (!fetchLatest && item.IsCurrentFormat && item.VaultItemType != null && item.EncryptedFields != null && item.EncryptedFields.Count > 0)
            {
                return item;
            }

            try
            {
                var detailResp = await VaultApiCalls.VaultGetItemAsync(item.Uuid).ConfigureAwait(false);
                if (detailResp != null && detailResp.Success && detailResp.Data != null)
                {
                    var latest = detailResp.Data;
                    // The fetched copy keeps the original share data when it has none of its own.
                    // It is also marked as shared if either copy was shared or share data is
                    // present.
                    if (latest.ShareData == null)
                    {
                        latest.ShareData = item.ShareData;
                    }

                    latest.IsShared = latest.IsShared || item.IsShared || latest.ShareData != null;
                    return latest;
                }
            }
            catch (Exception)
            {
            }

            return item;
        }

        /// <summary>
        /// Changes the fetched item in place, and only when the entry holds a recipient key. A
        /// recipient key already on the item is kept, and the entry's key only fills a blank one.
        /// Once the key is set, the item is always marked as shared.
        /// </summary>
        private static void PreserveRecipientItemKey(
            Obdavex.ApiManager.VaultItem item,
            PasswordEntry entry)
        {
            if (item == null || entry == null || string.IsNullOrWhiteSpace(entry.SharedEncryptedItemKey))
            {
                return;
            }

            if (item.ShareData == null)
            {
                item.ShareData = new Obdavex.ApiManager.VaultItemShareData();
            }

            if (string.IsNullOrWhiteSpace(item.ShareData.EncryptedItemKeyForRecipient))
            {
                item.ShareData.EncryptedItemKeyForRecipient = entry.SharedEncryptedItemKey;
            }

            item.IsShared = true;
        }

        /// <summary>
        /// Picks the row's second line in this order: username, website, note, a shared label,
        /// folder name, empty. Only the username branch adds the shared suffix. A shared item with
        /// username "user1" and override "Team" gives "user1 • Shared by Team". A shared item with
        /// no username but a website shows just the website.
        /// </summary>
        private static string ResolveSecondaryText(VaultItem item, string username, string website, string note, string folderName, string sharedByDisplayOverride)
        {
            if (!string.IsNullOrWhiteSpace(username))
            {
                return item != null && (item.IsShared || item.ShareData != null)
                    ? !string.IsNullOrWhiteSpace(sharedByDisplayOverride)
                        ? $"{username} • Shared by {sharedByDisplayOverride}"
                        : $"{username} • Shared with you"
                    : username;
            }

            if (!string.IsNullOrWhiteSpace(website))
            {
                return website;
            }

            if (!string.IsNullOrWhiteSpace(note))
            {
                return note;
            }

            if (item != null && (item.IsShared || item.ShareData != null))
            {
                return !string.IsNullOrWhiteSpace(sharedByDisplayOverride)
                    ? $"Shared by {sharedByDisplayOverride}"
                    : "Shared with you";
            }

            return folderName ?? string.Empty;
        }

        /// <summary>
        /// Returns the first non-blank decrypted value among fields that match any candidate.
        /// Fields are scanned in stored order, so the first matching field wins, not the first
        /// candidate. The first pass needs an exact match of the normalized name or label, ignoring
        /// case. The second pass accepts containment either way with a case-sensitive comparison.
        /// Null fields or null candidates give an empty string.
        /// </summary>
        private string ResolveFieldValue(VaultItem item, byte[] itemKey, params string[] candidateNames)
        {
            if (item?.EncryptedFields == null || candidateNames == null)
            {
                return string.Empty;
            }

            var normalizedCandidates = candidateNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(NormalizeFieldLookupKey)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (normalizedCandidates.Count == 0)
            {
                return string.Empty;
            }

            // Title-like lookups skip the containment pass. There, candidate "name" could match
            // any field whose normalized name contains "name", such as a username field.
            var prioritizeTitleFallback = normalizedCandidates.Any(candidate => string.Equals(candidate, "title", StringComparison.OrdinalIgnoreCase) ||
                candidate.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                candidate.Equals("sitename", StringComparison.OrdinalIgnoreCase) ||
                candidate.Equals("websitename", StringComparison.OrdinalIgnoreCase) ||
                candidate.Equals("label", StringComparison.OrdinalIgnoreCase));

            foreach (var field in item.EncryptedFields)
            {
                if (field == null)
                {
                    continue;
                }

                var normalizedFieldName = NormalizeFieldLookupKey(field.FieldName);
                var normalizedFieldLabel = NormalizeFieldLookupKey(field.FieldLabel);

                if (!normalizedCandidates.Any(candidate =>
                        string.Equals(normalizedFieldName, candidate, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalizedFieldLabel, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var value = DecryptFieldValue(field.EncryptedValue, itemKey);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            if (prioritizeTitleFallback)
            {
                return string.Empty;
            }

            foreach (var field in item.EncryptedFields)
            {
                if (field == null)
                {
                    continue;
                }

                var normalizedFieldName = NormalizeFieldLookupKey(field.FieldName);
                var normalizedFieldLabel = NormalizeFieldLookupKey(field.FieldLabel);

                if (!normalizedCandidates.Any(candidate =>
                        (!string.IsNullOrWhiteSpace(normalizedFieldName) &&
                         (normalizedFieldName.IndexOf(candidate, StringComparison.Ordinal) >= 0 ||
                          candidate.IndexOf(normalizedFieldName, StringComparison.Ordinal) >= 0)) ||
                        (!string.IsNullOrWhiteSpace(normalizedFieldLabel) &&
                         (normalizedFieldLabel.IndexOf(candidate, StringComparison.Ordinal) >= 0 ||
                          candidate.IndexOf(normalizedFieldLabel, StringComparison.Ordinal) >= 0))))
                {
                    continue;
                }

                var value = DecryptFieldValue(field.EncryptedValue, itemKey);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks for a secret through the item's template. A template field counts as sensitive if
        /// Hidden is "yes" or its type, name or label contains "password". It is then matched to
        /// the first encrypted field with the same name or label, ignoring case, and the first
        /// non-blank decrypted value is returned.
        /// </summary>
        private string ResolveHiddenFieldValue(VaultItem item, byte[] itemKey)
        {
            if (item?.EncryptedFields == null || item.VaultItemType == null || item.VaultItemType.Fields == null)
            {
                return string.Empty;
            }

            foreach (var typeField in item.VaultItemType.Fields)
            {
                if (typeField == null)
                {
                    continue;
                }

                var isSensitive =
                    string.Equals(typeField.Hidden, "yes", StringComparison.OrdinalIgnoreCase) ||
                    (typeField.Type ?? string.Empty).IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (typeField.Name ?? string.Empty).IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (typeField.Label ?? string.Empty).IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isSensitive)
                {
                    continue;
                }

                var matchedField = item.EncryptedFields.FirstOrDefault(field =>
                    field != null &&
                    (string.Equals(field.FieldName, typeField.Name, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(field.FieldLabel, typeField.Label, StringComparison.OrdinalIgnoreCase)));
                if (matchedField == null)
                {
                    continue;
                }

                var value = DecryptFieldValue(matchedField.EncryptedValue, itemKey);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A blank value gives empty. A value that looks encrypted is decrypted with the key, or
        /// gives empty when there is no key. A plain value is returned trimmed only when there is
        /// no key, so with a key, a plain " abc " gives empty, and without one it gives "abc".
        /// </summary>
        private static string DecryptFieldValue(string rawValue, byte[] itemKey)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return string.Empty;
            }

            var normalized = rawValue.Trim();
            if (!LooksEncryptedPayload(normalized))
            {
                return itemKey != null ? string.Empty : normalized;
            }

            return itemKey == null ? string.Empty : VaultCrypto.DecryptItemField(normalized, itemKey);
        }
    }
}
