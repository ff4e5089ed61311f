/*
 * Loads Vault items for the password list and turns them into cached, displayed entries. A refresh
 * can show the first page of own items at once through TryShowInitialEntriesAsync, then page
 * through the rest in the background and hand the full result to FinalizeEntriesRefreshAsync. That
 * method updates the dashboard, the visible list, the selected entry's details and the selection
 * caches. The refresh methods share _entryCache, _entriesRefreshVersion and _selectedEntry, and
 * they drop results whose captured refresh version or selection key is no longer current. Separate
 * loaders gather items shared with the user or by the user, from direct shares and shared folders,
 * and remove duplicates by uuid without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using NLog;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Views;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// ViewModel for Password Vault tab.
    /// Uses Vault API for storing password entries.
    /// </summary>
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Loads all paged items inside a specific Vault folder.
        /// </summary>
        private async Task<VaultItemListResponse> LoadAllFolderItemsAsync(string folderUuid)
        {
            // Wraps the folder request in the shared paging helper, which requests each page
            // number in turn and gathers the results into one response.
            return await LoadPagedItemsAsync(page => VaultApiCalls.VaultGetFolderItemsAsync(folderUuid, page)).ConfigureAwait(false);
        }

        private async Task<bool> TryShowInitialEntriesAsync(VaultItemListResponse response, string cacheKey, int refreshVersion)
        {
            // Returns false without touching the cache when the response is unusable or the user
            // has already moved to another selection, so nothing is shown.
            if (response == null || !response.Success || response.Data == null || !IsCurrentSelectionKey(cacheKey))
                return false;

            var initialItems = response.Data.Where(i => i != null).ToList();
            // Maps on the thread pool so that building entries from a large first page does not
            // block the UI thread.
            var initialEntries = await Task.Run(() => initialItems
                .Where(item => item != null)
                .Select(item => MapEntry(item, false, false))
                .ToList()).ConfigureAwait(false);

            // The cache is filled before the display checks, so the first page stays cached for
            // this key even when it is not shown.
            _entryCache[cacheKey] = initialEntries;
            UpdateSharedCountFromEntries(cacheKey, initialEntries);

            // A refresh shows its results only while _entriesRefreshVersion still equals the
            // version it captured and its key is still selected.
            if (IsCurrentSelectionKey(cacheKey) && refreshVersion == _entriesRefreshVersion)
            {
                await ShowEntriesResponsiveAsync(initialEntries).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Checked again after the await, because the selection or refresh version may
                    // have changed while the entries were being shown.
                    if (IsCurrentSelectionKey(cacheKey) && refreshVersion == _entriesRefreshVersion)
                        IsLoadingEntries = false;
                });
            }

            // Returns true whenever the first page was cached, even if the display step was
            // skipped.
            return true;
        }

        private async Task ContinueOwnItemsRefreshInBackgroundAsync(
            string cacheKey,
            int refreshVersion,
            string selectedTypeUuid,
            VaultItemListResponse firstOwnPage)
        {
            try
            {
                // Continues paging from the first page already fetched, so that page is not
                // requested again.
                var response = await LoadFullOwnItemsResponseAsync(selectedTypeUuid, firstOwnPage)
                    .ConfigureAwait(false);

                // Passes no prebuilt entries and marks the load as not showing a spinner and
                // completed early. The list is therefore redrawn only if the full set differs from
                // the cached first page, or if nothing was cached before.
                await FinalizeEntriesRefreshAsync(
                    cacheKey,
                    refreshVersion,
                    response,
                    null,
                    false,
                    true).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private async Task<VaultItemListResponse> LoadFullOwnItemsResponseAsync(
            string selectedTypeUuid,
            VaultItemListResponse firstOwnPage)
        {
            var ownItemsResponse = await LoadRemainingPagedItemsAsync(firstOwnPage,
                page => VaultApiCalls.VaultGetItemsAsync(page, null, selectedTypeUuid, null, null)).ConfigureAwait(false);

            // Falls back when the paged request fails or returns no items. With a type selected it
            // reloads that type, and otherwise it merges the items of every type.
            if (ownItemsResponse == null || !ownItemsResponse.Success || ownItemsResponse.Data == null || ownItemsResponse.Data.Count == 0)
            {
                ownItemsResponse = !string.IsNullOrWhiteSpace(selectedTypeUuid)
                    ? await LoadAllItemsAsync(selectedTypeUuid).ConfigureAwait(false)
                    : await LoadAllItemsFromTypesAsync().ConfigureAwait(false);
            }

            return ownItemsResponse;
        }

        private async Task FinalizeEntriesRefreshAsync(
            string cacheKey,
            int refreshVersion,
            VaultItemListResponse response,
            List<PasswordEntry> prebuiltFreshEntries,
            bool showLoading,
            bool completedEarly)
        {
            // The previous entries are read before the cache is overwritten so the change check
            // can compare them. The value is null when the key has never been cached.
            _entryCache.TryGetValue(cacheKey, out var previousEntries);

            // A failed or missing response counts as an empty item list, so the cache for this key
            // is replaced by whatever BuildEntriesAsync makes from no items.
            var items = response != null && response.Success && response.Data != null
                ? response.Data.Where(i => i != null).ToList()
                : new List<VaultItem>();

            // Shared folder collections are reloaded before entries are built when some items
            // point to shared folders that are not yet resolved.
            if (HasUnresolvedSharedFolderReferences(items))
                await RefreshSharedFolderCollectionsAsync().ConfigureAwait(false);

            // Uses the caller's prebuilt entries when given, so the mapping work is not done
            // twice.
            var freshEntries = prebuiltFreshEntries ?? await BuildEntriesAsync(items).ConfigureAwait(false);
            var hasChanged = AreEntriesDifferent(previousEntries, freshEntries);

            _entryCache[cacheKey] = freshEntries;
            UpdateSharedCountFromEntries(cacheKey, freshEntries);

            // Only the "all" key for the current vault scope feeds the dashboard, which is updated
            // on the UI dispatcher.
            if (string.Equals(cacheKey, GetCurrentVaultCacheScope() + "all", StringComparison.OrdinalIgnoreCase))
                await Application.Current.Dispatcher.InvokeAsync(() => UpdateDashboardAllEntries(freshEntries));

            // Example: a background completion passes showLoading false and completedEarly true,
            // so the first clause is false. The list is then redrawn only when hasChanged is true
            // or previousEntries was null.
            if (refreshVersion == _entriesRefreshVersion && IsCurrentSelectionKey(cacheKey) && ((showLoading && !completedEarly) || hasChanged || previousEntries == null))
                await ShowEntriesResponsiveAsync(freshEntries).ConfigureAwait(false);

            // When the selected entry is still among the fresh entries, its uuid is marked as
            // stale and its details are reloaded.
            if (_selectedEntry != null && !string.IsNullOrWhiteSpace(_selectedEntry.Uuid) &&
                freshEntries.Any(entry => entry != null && string.Equals(entry.Uuid, _selectedEntry.Uuid, StringComparison.OrdinalIgnoreCase)))
            {
                // The stale set is locked because refreshes run on thread pool continuations and
                // can touch it at the same time.
                lock (_staleDetailEntryUuids)
                {
                    _staleDetailEntryUuids.Add(_selectedEntry.Uuid);
                }

                // Details are reloaded only while this key is still selected. The stale mark stays
                // in place for later loads either way.
                if (IsCurrentSelectionKey(cacheKey))
                    await RefreshSelectedEntryDetailsAsync(_selectedEntry, true).ConfigureAwait(false);
            }

            // The scope is read again because the vault scope may have changed during the awaits
            // above.
            var scope = GetCurrentVaultCacheScope();
            if (string.Equals(cacheKey, scope + "all", StringComparison.OrdinalIgnoreCase))
                await Application.Current.Dispatcher.InvokeAsync(() => PrewarmSelectionCachesFromAll());

            // Shared folder collections are reloaded again when shared entries present before this
            // refresh are gone from it.
            if (HasRemovedSharedEntries(previousEntries, freshEntries))
                RefreshSharedFolderCollectionsAsync();
        }

        /// <summary>
        /// Loads Vault items that other users shared directly or through shared folders.
        /// </summary>
        private async Task<VaultItemListResponse> LoadSharedOnMeItemsAsync(string selectedTypeUuid = null, Dictionary<string, VaultItem> knownOwnItemsByUuid = null)
        {
            // Received direct shares, received folder shares and the own-item lookup are started
            // together and awaited as a group.
            var directSharesTask = LoadDirectSharesAsync("received");
            var folderSharesTask = LoadFolderSharesAsync("received", true);
            // A lookup passed in by the caller is reused instead of being built again.
            var ownItemsByUuidTask = knownOwnItemsByUuid != null
                ? Task.FromResult(knownOwnItemsByUuid)
                : BuildOwnItemsLookupAsync();

            await Task.WhenAll(directSharesTask, folderSharesTask, ownItemsByUuidTask).ConfigureAwait(false);

            var directShares = directSharesTask.Result ?? new List<VaultShareItem>();
            var folderShares = folderSharesTask.Result ?? new List<VaultFolderShareItem>();
            var ownItemsByUuid = ownItemsByUuidTask.Result;

            var allItems = new List<VaultItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var directItemTasks = directShares
                .Where(s => s != null)
                .Select(async share =>
                {
                    // The item uuid comes from the share's own field first, then from its embedded
                    // item. Shares with neither are dropped.
                    var itemUuid = FirstNonEmpty(share.VaultItemUuid, share.VaultItem?.Uuid);
                    if (string.IsNullOrWhiteSpace(itemUuid))
                        return null;

                    // Item lookup order: the item embedded in the share, then the own-items
                    // lookup, then a single-item API request.
                    var item = share.VaultItem;
                    if (item == null)
                        ownItemsByUuid.TryGetValue(itemUuid, out item);

                    if (item == null)
                    {
                        var itemResp = await VaultApiCalls.VaultGetItemAsync(itemUuid).ConfigureAwait(false);
                        if (itemResp != null && itemResp.Success && itemResp.Data != null)
                            item = itemResp.Data;
                    }

                    if (item == null)
                        return null;

                    // Every resolved item goes through the recipient-key step with fetchLatest. A
                    // null result removes the item.
                    return await EnsureSharedItemHasRecipientKeyAsync(item, fetchLatest: true).ConfigureAwait(false);
                })
                .ToArray();

            var directItems = await Task.WhenAll(directItemTasks).ConfigureAwait(false);
            foreach (var resolvedItem in directItems.Where(item => item != null))
            {
                // Direct shares are added before folder items, so an item reachable both ways is
                // kept in its direct-share form. The uuid is marked as seen even when the type
                // filter below then skips it.
                if (string.IsNullOrWhiteSpace(resolvedItem.Uuid) || !seen.Add(resolvedItem.Uuid))
                    continue;

                if (!string.IsNullOrWhiteSpace(selectedTypeUuid) &&
                    !string.Equals(resolvedItem.VaultItemType?.Uuid, selectedTypeUuid, StringComparison.OrdinalIgnoreCase))
                    continue;

                allItems.Add(resolvedItem);
            }

            // A folder uuid is taken from whichever of the three share fields is filled first.
            // Duplicate folders are loaded only once.
            var visibleFolderUuids = folderShares
                .Where(s => s != null && IsVisibleSharedFolder(s))
                .Select(s => FirstNonEmpty(s.VaultFolderUuid, s.FolderUuid, s.VaultFolder?.Uuid))
                .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Each visible folder is paged fully and at the same time as the others. A failed
            // folder contributes an empty list.
            var folderItemTasks = visibleFolderUuids
                .Select(async folderUuid =>
                {
                    var itemsResp = await LoadAllFolderItemsAsync(folderUuid).ConfigureAwait(false);
                    return itemsResp != null && itemsResp.Success && itemsResp.Data != null
                        ? itemsResp.Data.Where(i => i != null).ToList()
                        : new List<VaultItem>();
                })
                .ToArray();

            var folderItemGroups = await Task.WhenAll(folderItemTasks).ConfigureAwait(false);
            var sharedFolderItems = folderItemGroups.SelectMany(items => items).ToList();
            // Folder items also get the recipient-key step before they are checked against the
            // seen set and the type filter.
            var resolvedFolderTasks = sharedFolderItems
                .Select(item => EnsureSharedItemHasRecipientKeyAsync(item, fetchLatest: true))
                .ToArray();
            var resolvedFolderItems = await Task.WhenAll(resolvedFolderTasks).ConfigureAwait(false);
            foreach (var resolvedItem in resolvedFolderItems.Where(item => item != null))
            {
                if (string.IsNullOrWhiteSpace(resolvedItem.Uuid) || !seen.Add(resolvedItem.Uuid))
                    continue;

                if (!string.IsNullOrWhiteSpace(selectedTypeUuid) &&
                    !string.Equals(resolvedItem.VaultItemType?.Uuid, selectedTypeUuid, StringComparison.OrdinalIgnoreCase))
                    continue;

                allItems.Add(resolvedItem);
            }

            // Reports success even when single shares or folders failed to load. Those items are
            // simply missing from the list.
            return new VaultItemListResponse { Success = true, Data = allItems };
        }

        /// <summary>
        /// Loads Vault items that the current user shared directly or through shared folders.
        /// </summary>
        private async Task<List<VaultItem>> LoadSharedByMeItemsAsync()
        {
            // The current user's email is used to keep only shares this user created.
            var currentEmail = GetCurrentIdentityEmail();
            var directSharesTask = LoadDirectSharesAsync("sent");
            var folderSharesTask = LoadFolderSharesAsync("sent", false);
            var allItemsTask = LoadAllItemsAsync();

            await Task.WhenAll(directSharesTask, folderSharesTask, allItemsTask).ConfigureAwait(false);

            var directShares = directSharesTask.Result ?? new List<VaultShareItem>();
            var folderShares = folderSharesTask.Result ?? new List<VaultFolderShareItem>();
            var allResp = allItemsTask.Result;
            // All items are indexed by uuid. Where the same uuid appears more than once,
            // SelectBestVaultItem picks the copy to keep.
            var allItemsByUuid = allResp != null && allResp.Success && allResp.Data != null
                ? allResp.Data
                    .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid))
                    .GroupBy(i => i.Uuid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => SelectBestVaultItem(g), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, VaultItem>(StringComparer.OrdinalIgnoreCase);

            var sharedItems = new List<VaultItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Item lookup order matches the received case: embedded item, then the index, then a
            // single-item request. No recipient-key step is run here.
            var directItemTasks = directShares
                .Where(s => s != null && IsShareOwnedByCurrentUser(s, currentEmail))
                .Select(async share =>
                {
                    var itemUuid = FirstNonEmpty(share.VaultItemUuid, share.VaultItem?.Uuid);
                    if (string.IsNullOrWhiteSpace(itemUuid))
                        return null;

                    var item = share.VaultItem;
                    if (item == null)
                        allItemsByUuid.TryGetValue(itemUuid, out item);

                    if (item == null)
                    {
                        var itemResp = await VaultApiCalls.VaultGetItemAsync(itemUuid).ConfigureAwait(false);
                        if (itemResp != null && itemResp.Success && itemResp.Data != null)
                            item = itemResp.Data;
                    }

                    return item;
                })
                .ToArray();

            var directItems = await Task.WhenAll(directItemTasks).ConfigureAwait(false);
            foreach (var item in directItems.Where(i => i != null))
            {
                if (string.IsNullOrWhiteSpace(item.Uuid) || !seen.Add(item.Uuid))
                    continue;

                sharedItems.Add(item);
            }

            // Folder shares must be both visible and owned by the current user before their items
            // are loaded.
            var visibleFolderUuids = folderShares
                .Where(s => s != null && IsVisibleSharedFolder(s) && IsShareOwnedByCurrentUser(s, currentEmail))
                .Select(s => FirstNonEmpty(s.VaultFolderUuid, s.FolderUuid, s.VaultFolder?.Uuid))
                .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var folderItemTasks = visibleFolderUuids
                .Select(folderUuid => LoadAllFolderItemsAsync(folderUuid))
                .ToArray();

            var folderItemResponses = await Task.WhenAll(folderItemTasks).ConfigureAwait(false);
            // Failed folder responses are skipped. Items already added from direct shares are not
            // added again.
            foreach (var item in folderItemResponses
                .Where(resp => resp != null && resp.Success && resp.Data != null)
                .SelectMany(resp => resp.Data.Where(i => i != null)))
            {
                if (string.IsNullOrWhiteSpace(item.Uuid) || !seen.Add(item.Uuid))
                    continue;

                sharedItems.Add(item);
            }

            return sharedItems;
        }

        /// <summary>
        /// Loads all Vault item types and merges items returned for each type.
        /// </summary>
        private async Task<VaultItemListResponse> LoadAllItemsFromTypesAsync()
        {
            // When the type list cannot be loaded, the result is marked unsuccessful with an empty
            // list, which callers can tell apart from an empty vault.
            var typesResponse = await LoadAllItemTypesAsync().ConfigureAwait(false);
            if (typesResponse == null || !typesResponse.Success || typesResponse.Data == null)
                return new VaultItemListResponse { Success = false, Data = new List<VaultItem>() };

            // Sends one request per item type, all running at once. Types without a uuid are
            // skipped.
            var itemTasks = typesResponse.Data
                .Where(type => type != null && !string.IsNullOrWhiteSpace(type.Uuid))
                .Select(type => VaultApiCalls.VaultGetItemsByTypeUuidAsync(type.Uuid))
                .ToArray();

            var itemResponses = await Task.WhenAll(itemTasks).ConfigureAwait(false);
            var allItems = itemResponses
                .Where(itemsResponse => itemsResponse != null && itemsResponse.Success && itemsResponse.Data != null)
                .SelectMany(itemsResponse => itemsResponse.Data.Where(item => item != null))
                .ToList();

            // Items are grouped by uuid across all types. Example: the same uuid returned under
            // two types yields one item chosen by SelectBestVaultItem. Items with no uuid share
            // the empty-string key and collapse into one group.
            return new VaultItemListResponse
            {
                Success = true,
                Data = allItems
                    .GroupBy(item => item.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(group => SelectBestVaultItem(group))
                    .ToList()
            };
        }
    }
}
