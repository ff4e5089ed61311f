/*
 * Turns vault API item lists into PasswordEntry lists and keeps the per-selection entry caches and
 * shared counters in step with them. Paged loads fetch page one first, then request every
 * remaining page at once, and items repeated under one Uuid are collapsed to the most complete
 * copy by SelectBestVaultItem. BuildEntriesAsync maps items to entries on a worker thread, reusing
 * decrypted entries from _decryptedEntryCache when the item's source timestamps have not changed,
 * and in shared views attaches an owner display resolved from the family vault and the received
 * shares. Keys in _entryCache start with the current vault cache scope, so each scope's lists stay
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Caliburn.Micro;
using Obdavex.Interfaces;
using Obdavex.ApiManager;
using ReactiveUI;
using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using System.Windows.Controls;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// ViewModel buat tab Password Vault.
    /// Ini jadi otak utama halaman Password Vault.
    /// </summary>
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Builds the folder and type caches by filtering the scope's "all" list, so those
        /// selections can be served without another load. Nothing happens until that "all" list is
        /// cached. A key that already exists is left as it is, so a list loaded earlier is never
        /// overwritten. For example, with scope "s" and folder "F1", the entries whose FolderId
        /// equals "F1" (ignoring case) are stored under "sfolder:F1".
        /// </summary>
        private void PrewarmSelectionCachesFromAll()
        {
            var cacheScope = GetCurrentVaultCacheScope();
            if (!_entryCache.TryGetValue(cacheScope + "all", out var cachedAll) || cachedAll == null)
                return;

            // Prewarm folder caches
            var folderList = _folders.ToList();
            var typeList = _itemTypes.ToList();
            // Folders that also appear in the shared-with-me list are skipped below, so no folder
            // cache is built for them here; the match ignores case.
            var sharedFolderUuids = new HashSet<string>(_sharedWithMe.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Uuid)).Select(f => f.Uuid), StringComparer.OrdinalIgnoreCase);

            foreach (var folder in folderList)
            {
                if (folder == null || string.IsNullOrWhiteSpace(folder.Uuid))
                    continue;

                if (sharedFolderUuids.Contains(folder.Uuid))
                    continue;

                var folderKey = cacheScope + "folder:" + folder.Uuid;
                if (_entryCache.ContainsKey(folderKey))
                    continue;

                _entryCache[folderKey] = cachedAll
                    .Where(e => e != null &&
                                !string.IsNullOrWhiteSpace(e.FolderId) &&
                                string.Equals(e.FolderId, folder.Uuid, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Prewarm type caches
            foreach (var type in typeList)
            {
                // The IsAll type is skipped because the full list is already cached under the
                // "all" key.
                if (type == null || type.IsAll || string.IsNullOrWhiteSpace(type.Uuid))
                    continue;

                var typeKey = cacheScope + "type:" + type.Uuid;
                if (_entryCache.ContainsKey(typeKey))
                    continue;

                _entryCache[typeKey] = cachedAll
                    .Where(e => e != null &&
                                !string.IsNullOrWhiteSpace(e.TypeUuid) &&
                                string.Equals(e.TypeUuid, type.Uuid, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// Counts only non-null entries with a non-blank Uuid, and a null list counts as zero. The
        /// key's suffix, compared without case, decides which counter gets the value; any other
        /// key, or a null key, changes no counter.
        /// </summary>
        private void UpdateSharedCountFromEntries(string cacheKey, List<PasswordEntry> entries)
        {
            var count = (entries ?? new List<PasswordEntry>()).Count(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid));

            if (cacheKey?.EndsWith("sharedbyme", StringComparison.OrdinalIgnoreCase) == true)
                SharedByMeCount = count;
            else if (cacheKey?.EndsWith("sharedonme", StringComparison.OrdinalIgnoreCase) == true)
                SharedOnMeCount = count;
            else if (cacheKey?.EndsWith("securelinks", StringComparison.OrdinalIgnoreCase) == true)
                SecureLinksCount = count;
        }

        /// <summary>
        /// When neither response is a success, the first non-null one is handed back unchanged, or
        /// a new failed, empty response if both are null. Otherwise the Data of both is combined,
        /// even from a response that reports failure, and items are grouped by Uuid. A null Uuid
        /// groups as an empty string, so all items without a Uuid collapse into one. Meta always
        /// comes from primary. Message comes from primary unless that is blank.
        /// </summary>
        private static VaultItemListResponse MergeItemResponses(VaultItemListResponse primary, VaultItemListResponse secondary)
        {
            if ((primary == null || !primary.Success) && (secondary == null || !secondary.Success))
                return primary ?? secondary ?? new VaultItemListResponse { Success = false, Data = new List<VaultItem>() };

            var combinedItems = new List<VaultItem>();

            if (primary?.Data != null)
                combinedItems.AddRange(primary.Data.Where(item => item != null));

            if (secondary?.Data != null)
                combinedItems.AddRange(secondary.Data.Where(item => item != null));

            var mergedData = combinedItems
                .GroupBy(item => item.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(group => SelectBestVaultItem(group))
                .ToList();

            return new VaultItemListResponse
            {
                Success = true,
                Data = mergedData,
                Meta = primary?.Meta,
                Message = !string.IsNullOrWhiteSpace(primary?.Message) ? primary.Message : secondary?.Message
            };
        }

        /// <summary>
        /// Page numbering starts at 1. Later pages are only requested when page one succeeds and
        /// its Meta reports more pages.
        /// </summary>
        private static async Task<VaultItemListResponse> LoadPagedItemsAsync(Func<int, Task<VaultItemListResponse>> fetchPageAsync)
        {
            var firstResponse = await fetchPageAsync(1).ConfigureAwait(false);
            return await LoadRemainingPagedItemsAsync(firstResponse, fetchPageAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps the first entry seen for each Uuid, comparing without case, and primary entries
        /// come first. A primary "A1" therefore beats a secondary "a1". Entries with a blank Uuid
        /// are dropped. The output keeps the input order.
        /// </summary>
        private static List<PasswordEntry> MergeEntries(IEnumerable<PasswordEntry> primaryEntries, IEnumerable<PasswordEntry> secondaryEntries)
        {
            var mergedEntries = new List<PasswordEntry>();
            var seenUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in (primaryEntries ?? Enumerable.Empty<PasswordEntry>()).Concat(secondaryEntries ?? Enumerable.Empty<PasswordEntry>()))
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid) || !seenUuids.Add(entry.Uuid))
                    continue;

                mergedEntries.Add(entry);
            }

            return mergedEntries;
        }

        private static async Task<VaultItemListResponse> LoadRemainingPagedItemsAsync(VaultItemListResponse firstResponse, Func<int, Task<VaultItemListResponse>> fetchPageAsync)
        {
            // A null or failed first page is returned as it is, without fetching more.
            if (firstResponse == null || !firstResponse.Success)
                return firstResponse;

            var combinedItems = firstResponse.Data != null
                ? new List<VaultItem>(firstResponse.Data.Where(item => item != null))
                : new List<VaultItem>();

            // A missing Meta, or a LastPage of 1 or less, means only the first page is used.
            var lastPage = firstResponse.Meta != null && firstResponse.Meta.LastPage > 1
                ? firstResponse.Meta.LastPage
                : 1;

            if (lastPage > 1)
            {
                // All remaining page requests start together. For example, a LastPage of 4 gives
                // Range(2, 3), which is pages 2, 3 and 4. If any of these tasks throws,
                // Task.WhenAll rethrows and the whole load fails.
                var remainingPageTasks = Enumerable.Range(2, lastPage - 1)
                    .Select(fetchPageAsync)
                    .ToArray();

                var remainingResponses = await Task.WhenAll(remainingPageTasks).ConfigureAwait(false);
                foreach (var nextResponse in remainingResponses)
                {
                    // A page that is null, unsuccessful or has no Data is skipped, so the result
                    // can hold fewer items than the server reported.
                    if (nextResponse == null || !nextResponse.Success || nextResponse.Data == null)
                        continue;

                    combinedItems.AddRange(nextResponse.Data.Where(item => item != null));
                }
            }

            // The first response object is changed in place. Its Data becomes the deduplicated
            // union of all pages, while its Meta still describes the paging.
            firstResponse.Data = combinedItems
                .GroupBy(item => item.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(group => SelectBestVaultItem(group))
                .ToList();

            return firstResponse;
        }

        private async Task<List<PasswordEntry>> BuildEntriesAsync(List<VaultItem> items)
        {
            // Reading or writing the decrypted cache is turned off in the trash, in the
            // shared-on-me view and while a shared folder is selected, so entries built there
            // never replace the normal cached ones.
            var canReuseCache = !IsTrashSelected &&
                                _currentSharedView != SharedViewMode.SharedOnMe &&
                                SelectedSharedFolder == null;
            var sourceItems = items ?? new List<VaultItem>();
            var shouldResolveSharedOwnerDisplay = _currentSharedView == SharedViewMode.SharedByMe ||
                                                  _currentSharedView == SharedViewMode.SharedOnMe ||
                                                  SelectedSharedFolder != null;
            // Owner names cost extra API calls, so they are only looked up in the shared views or
            // inside a shared folder; elsewhere an empty map is used.
            var sharedOwnerDisplayByItemUuid = shouldResolveSharedOwnerDisplay
                ? await BuildReceivedShareOwnerDisplayByItemUuidAsync(sourceItems).ConfigureAwait(false)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The mapping runs on the thread pool. Every access to _decryptedEntryCache is done
            // under a lock on the dictionary itself, because it is shared with other callers.
            return await Task.Run(() =>
            {
                var entries = new List<PasswordEntry>(sourceItems.Count);
                foreach (var item in sourceItems)
                {
                    if (item == null)
                        continue;

                    PasswordEntry freshEntry = null;
                    if (canReuseCache && !string.IsNullOrWhiteSpace(item.Uuid))
                    {
                        lock (_decryptedEntryCache)
                        {
                            _decryptedEntryCache.TryGetValue(item.Uuid, out freshEntry);
                        }
                    }

                    // A cached entry is reused only when all four source timestamps match the item
                    // exactly, with null counted as empty. Any change on the server forces a fresh
                    // MapEntry.
                    if (freshEntry != null &&
                        string.Equals(freshEntry.SourceUpdatedAt ?? string.Empty, item.UpdatedAt ?? string.Empty, StringComparison.Ordinal) &&
                        string.Equals(freshEntry.SourceLastUsedAt ?? string.Empty, item.LastUsedAt ?? string.Empty, StringComparison.Ordinal) &&
                        string.Equals(freshEntry.SourceLastAccessedAt ?? string.Empty, item.LastAccessedAt ?? string.Empty, StringComparison.Ordinal) &&
                        string.Equals(freshEntry.SourceDeletedAt ?? string.Empty, item.DeletedAt ?? string.Empty, StringComparison.Ordinal))
                    {
                        entries.Add(freshEntry);
                        continue;
                    }

                    string sharedOwnerDisplay = null;
                    if (!string.IsNullOrWhiteSpace(item.Uuid))
                        sharedOwnerDisplayByItemUuid.TryGetValue(item.Uuid, out sharedOwnerDisplay);

                    var entry = MapEntry(item, IsTrashSelected || CanBuildDetailFieldsFromItem(item), false, sharedOwnerDisplay);
                    // The newly mapped entry replaces any stale cached entry for the same Uuid.
                    if (canReuseCache && !string.IsNullOrWhiteSpace(entry.Uuid))
                    {
                        lock (_decryptedEntryCache)
                        {
                            _decryptedEntryCache[entry.Uuid] = entry;
                        }
                    }

                    entries.Add(entry);
                }

                return entries;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps item Uuid to a display of who shared it with the user. Only items flagged IsShared,
        /// or carrying ShareData, are considered. The family vault and the received shares are
        /// loaded at the same time. Any exception is swallowed, and the owners resolved up to that
        /// point are returned. When several shares point to one item, the last one wins.
        /// </summary>
        private async Task<Dictionary<string, string>> BuildReceivedShareOwnerDisplayByItemUuidAsync(List<VaultItem> items)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sourceItems = items ?? new List<VaultItem>();
            if (sourceItems.Count == 0)
                return result;

            var sharedItemUuids = new HashSet<string>(sourceItems.Where(item =>
                    item != null &&
                    !string.IsNullOrWhiteSpace(item.Uuid) &&
                    (item.IsShared || item.ShareData != null))
                .Select(item => item.Uuid),
                StringComparer.OrdinalIgnoreCase);

            if (sharedItemUuids.Count == 0)
                return result;

            try
            {
                var familyVaultTask = VaultApiCalls.VaultGetFamilyVaultAsync();
                var sharesTask = LoadDirectSharesAsync("received");

                await Task.WhenAll(familyVaultTask, sharesTask).ConfigureAwait(false);

                var familyVault = familyVaultTask.Result;
                var ownerLookup = BuildFamilyShareOwnerLookup(familyVault);

                var shares = sharesTask.Result ?? new List<VaultShareItem>();
                foreach (var share in shares.Where(item => item != null))
                {
                    // A share can name its item either directly or through the nested VaultItem,
                    // so both are tried in that order.
                    var itemUuid = FirstNonEmpty(share.VaultItemUuid, share.VaultItem?.Uuid);
                    if (string.IsNullOrWhiteSpace(itemUuid) || !sharedItemUuids.Contains(itemUuid))
                        continue;

                    var ownerDisplay = ResolveSharedByDisplay(share.OwnerId, ownerLookup);
                    if (string.IsNullOrWhiteSpace(ownerDisplay))
                        continue;

                    result[itemUuid] = ownerDisplay;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Builds a case-insensitive Uuid-to-item map of the user's own items, keeping the most
        /// complete copy of each. A failed load yields an empty map.
        /// </summary>
        private async Task<Dictionary<string, VaultItem>> BuildOwnItemsLookupAsync()
        {
            var ownItemsResp = await LoadAllItemsAsync(null).ConfigureAwait(false);
            return ownItemsResp != null && ownItemsResp.Success && ownItemsResp.Data != null
                ? ownItemsResp.Data
                    .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid))
                    .GroupBy(i => i.Uuid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => SelectBestVaultItem(g), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, VaultItem>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers each family user under every id it has, so a share's OwnerId can match any one
        /// of them. The admin is added before the members, so on a clashing key the admin wins.
        /// VaultUserId and UserId both hold the same number, and the admin's Email is filled from
        /// its Username.
        /// </summary>
        private static Dictionary<string, FamilyShareOwnerLookup> BuildFamilyShareOwnerLookup(VaultFamilyVaultResponse response)
        {
            var result = new Dictionary<string, FamilyShareOwnerLookup>(StringComparer.OrdinalIgnoreCase);

            var data = response != null && response.Success ? response.Data : null;
            if (data == null)
                return result;

            var adminLookup = new FamilyShareOwnerLookup
            {
                VaultUserId = data.AdminVaultUserId?.ToString(CultureInfo.InvariantCulture),
                UserId = data.AdminVaultUserId?.ToString(CultureInfo.InvariantCulture),
                SubscriberId = data.AdminVaultUser?.SubscriberId?.ToString(CultureInfo.InvariantCulture),
                Uuid = data.AdminVaultUser?.Uuid,
                Username = data.AdminVaultUser?.Username,
                Email = data.AdminVaultUser?.Username
            };
            AddFamilyShareOwnerLookup(result, adminLookup);

            foreach (var member in data.Members ?? new List<VaultFamilyMember>())
            {
                if (member == null)
                    continue;

                var lookup = new FamilyShareOwnerLookup
                {
                    VaultUserId = member.VaultUserId?.ToString(CultureInfo.InvariantCulture),
                    UserId = member.VaultUserId?.ToString(CultureInfo.InvariantCulture),
                    SubscriberId = member.VaultUser?.SubscriberId?.ToString(CultureInfo.InvariantCulture),
                    Uuid = member.VaultUser?.Uuid,
                    Username = FirstNonEmpty(member.VaultUser?.Username, member.Username, member.RecipientEmail, member.Subscriber?.Username),
                    Email = FirstNonEmpty(member.Email, member.RecipientEmail, member.Subscriber?.Email, member.VaultUser?.Username)
                };

                AddFamilyShareOwnerLookup(result, lookup);
            }

            return result;
        }

        private static void AddFamilyShareOwnerLookup(Dictionary<string, FamilyShareOwnerLookup> lookup, FamilyShareOwnerLookup owner)
        {
            if (lookup == null || owner == null)
                return;

            // Each id is trimmed. A key that is already taken keeps its first owner. For example,
            // if the admin's VaultUserId and a member's SubscriberId are both "7", key "7"
            // resolves to the admin.
            foreach (var id in new[] { owner.VaultUserId, owner.UserId, owner.SubscriberId, owner.Uuid })
            {
                var key = (id ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key) || lookup.ContainsKey(key))
                    continue;

                lookup[key] = owner;
            }
        }

        /// <summary>
        /// The owner id is trimmed to match the trimmed keys. Email is preferred over Username, and
        /// null is returned when the id is unknown.
        /// </summary>
        private static string ResolveSharedByDisplay(string ownerId, Dictionary<string, FamilyShareOwnerLookup> familyUsers)
        {
            if (string.IsNullOrWhiteSpace(ownerId) || familyUsers == null || familyUsers.Count == 0)
                return null;

            if (!familyUsers.TryGetValue(ownerId.Trim(), out var familyUser) || familyUser == null)
                return null;

            return FirstNonEmpty(familyUser.Email, familyUser.Username);
        }

        /// <summary>
        /// Reports true when any entry that was marked shared in the previous list no longer has
        /// its Uuid in the fresh list. A fresh entry counts as present even if it is no longer
        /// marked shared. For example, previously shared {A, B} and fresh {A} gives true.
        /// </summary>
        private bool HasRemovedSharedEntries(List<PasswordEntry> previousEntries, List<PasswordEntry> freshEntries)
        {
            if (previousEntries == null || previousEntries.Count == 0)
                return false;

            var previousSharedUuids = new HashSet<string>(previousEntries
                .Where(entry => entry != null && entry.IsShared && !string.IsNullOrWhiteSpace(entry.Uuid))
                .Select(entry => entry.Uuid), StringComparer.OrdinalIgnoreCase);

            if (previousSharedUuids.Count == 0)
                return false;

            var freshUuids = new HashSet<string>((freshEntries ?? new List<PasswordEntry>())
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid))
                .Select(entry => entry.Uuid), StringComparer.OrdinalIgnoreCase);

            return previousSharedUuids.Any(uuid => !freshUuids.Contains(uuid));
        }

        /// <summary>
        /// Reports true when a shared item points to a FolderId that matches neither the user's
        /// folders nor the shared-with-me folders, which means the folder lists are behind the
        /// items.
        /// </summary>
        private bool HasUnresolvedSharedFolderReferences(List<VaultItem> items)
        {
            if (items == null || items.Count == 0)
                return false;

            var knownFolderIds = new HashSet<string>(_folders
                .Concat(_sharedWithMe)
                .Where(folder => folder != null && !string.IsNullOrWhiteSpace(folder.Uuid))
                .Select(folder => folder.Uuid), StringComparer.OrdinalIgnoreCase);

            return items.Any(item =>
                item != null &&
                (item.IsShared || item.ShareData != null) &&
                !string.IsNullOrWhiteSpace(item.FolderId) &&
                !knownFolderIds.Contains(item.FolderId));
        }

        /// <summary>
        /// The reload runs on the UI dispatcher, loading folders first and then the shared-with-me
        /// list. Any failure, including a missing Application.Current, is swallowed.
        /// </summary>
        private async Task RefreshSharedFolderCollectionsAsync()
        {
            try
            {
                // InvokeAsync with an async lambda yields an operation that wraps a Task. The
                // first await gets that Task, and the second waits for both loads to finish.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await LoadFoldersAsync(true);
                    await LoadSharedWithMeAsync();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the item with the highest completeness score, or null when there is none.
        /// OrderByDescending is stable, so on a tie the item that came first wins, which in the
        /// merges above is the primary or earlier page's copy.
        /// </summary>
        private static VaultItem SelectBestVaultItem(IEnumerable<VaultItem> items)
        {
            return (items ?? Enumerable.Empty<VaultItem>())
                .Where(item => item != null)
                .OrderByDescending(GetVaultItemCompletenessScore)
                .FirstOrDefault();
        }
    }
}
