/*
 * Shared-folder loading, the shared views, dashboard counts and plan-limit checks for the password
 * vault screen. WarmupSharedFolderCachesAsync takes a snapshot of `_sharedWithMe` on the
 * dispatcher and fetches and builds each folder's entries in the background. It then writes them
 * into `_entryCache` back on the dispatcher. LoadFolderSharesAsync and LoadDirectSharesAsync merge
 * API share lists and drop duplicates by an identity key, and SyncSharedFoldersIntoCollections
 * turns folder shares into `_sharedWithMe` and the shared part of `_folders`. The owned active and
 * trash counts kept here make up the password usage that TryShowVaultLimitOverlay compares with a
 * limit read from the subscription plan, or with free-plan defaults.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Services;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

using VaultUpdateRequest = Obdavex.ApiManager.VaultItemUpdateRequest;
using VaultCollectionResponse = Obdavex.ApiManager.VaultItemListResponse;
using VaultCollectionRecord = Obdavex.ApiManager.VaultItem;

using VaultFolderRecord = Obdavex.ApiManager.VaultFolder;
using VaultFolderListResponse = Obdavex.ApiManager.VaultFolderListResponse;

using VaultShareCreateRequest = Obdavex.ApiManager.VaultShareCreateRequest;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        #region === Properties ===

        /// <summary>
        /// Fills `_entryCache` for every folder in `_sharedWithMe`. A folder whose fetch fails or
        /// throws is cached as an empty list rather than skipped. Any other exception is swallowed,
        /// so callers never see a failure.
        /// </summary>
        private async Task WarmupSharedFolderCachesAsync()
        {
            try
            {
                List<string> sharedFolderUuids = null;
                // The snapshot is read on the dispatcher because `_sharedWithMe` is the UI-bound
                // collection that SyncSharedFoldersIntoCollections clears and refills.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Case-insensitive Distinct means "ab" and "AB" are fetched once, under the
                    // casing seen first.
                    sharedFolderUuids = _sharedWithMe
                        .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Uuid))
                        .Select(f => f.Uuid)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                });

                if (sharedFolderUuids == null || sharedFolderUuids.Count == 0)
                {
                    return;
                }

                // The scope is read once, before any await, so every result of this run is stored
                // under the same scope even if it changes while the fetches run.
                var scope = GetCurrentVaultCacheScope();
                // ToArray starts one task per folder at once, so all folders are fetched
                // concurrently and not one after another.
                var tasks = sharedFolderUuids
                    .Select(async folderUuid =>
                    {
                        try
                        {
                            // ConfigureAwait(false) lets the rest run off the UI thread, which is
                            // why no UI collection is touched until the second dispatcher call.
                            var resp = await LoadAllFolderItemsAsync(folderUuid).ConfigureAwait(false);
                            if (resp == null || !resp.Success || resp.Data == null)
                                return Tuple.Create(folderUuid, new List<PasswordEntry>());

                            // Every item is passed through EnsureSharedItemHasRecipientKeyAsync
                            // with fetchLatest set, all concurrently. Items for which it returns
                            // null are dropped before the entries are built.
                            var resolvedItems = await Task.WhenAll(
                                    resp.Data
                                        .Where(i => i != null)
                                        .Select(item => EnsureSharedItemHasRecipientKeyAsync(item, fetchLatest: true)))
                                .ConfigureAwait(false);
                            var items = resolvedItems
                                .Where(i => i != null)
                                .ToList();
                            var entries = await BuildEntriesAsync(items).ConfigureAwait(false);
                            return Tuple.Create(folderUuid, entries);
                        }
                        catch (Exception)
                        {
                            // Catching here keeps one failing folder from faulting Task.WhenAll
                            // and losing the results of the others.
                            return Tuple.Create(folderUuid, new List<PasswordEntry>());
                        }
                    })
                    .ToArray();

                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var result in results)
                    {
                        if (result == null)
                            continue;

                        // The key is the scope followed by "shared:" and the folder UUID. Existing
                        // values for the same key are overwritten, not merged.
                        _entryCache[scope + "shared:" + result.Item1] = result.Item2;
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Requests the folder shares of the given type and, when includePending is set, the
        /// pending folder shares as well, concurrently. Responses that failed or have no data are
        /// skipped. Task.WhenAll keeps request order, so regular shares are read first and a
        /// pending share with the same identity is dropped.
        /// </summary>
        private async Task<List<VaultFolderShareItem>> LoadFolderSharesAsync(string type, bool includePending = false)
        {
            var results = new List<VaultFolderShareItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var requests = new List<Task<VaultFolderShareListResponse>>
            {
                VaultApiCalls.VaultGetFolderSharesAsync(type, null)
            };

            if (includePending)
            {
                requests.Add(VaultApiCalls.VaultGetPendingFolderSharesAsync());
            }

            var responses = await Task.WhenAll(requests).ConfigureAwait(false);

            foreach (var response in responses)
            {
                if (response == null || !response.Success || response.Data == null)
                {
                    continue;
                }

                foreach (var share in response.Data.Where(s => s != null))
                {
                    // FirstNonEmpty chooses between the share Uuid and a key joined from vault
                    // folder, folder, recipient and sharer. For example, two shares with no Uuid
                    // and the same four values collapse into one.
                    var identity = FirstNonEmpty(share.Uuid, (share.VaultFolderUuid ?? string.Empty) + "|" + (share.FolderUuid ?? string.Empty) + "|" + (share.RecipientEmail ?? string.Empty) + "|" + (share.SharedByEmail ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(identity) || !seen.Add(identity))
                    {
                        continue;
                    }

                    results.Add(share);
                }
            }

            return results;
        }

        /// <summary>
        /// Requests every direct share of the given type. It keeps only shares that
        /// IsActiveDirectShare accepts and drops repeats by identity.
        /// </summary>
        private async Task<List<VaultShareItem>> LoadDirectSharesAsync(string type)
        {
            var results = new List<VaultShareItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var response = await VaultApiCalls.VaultGetAllSharesAsync(type, null).ConfigureAwait(false);
            var responses = new[] { response };

            foreach (var responsive in responses)
            {
                if (responsive == null || !responsive.Success || responsive.Data == null)
                {
                    continue;
                }

                foreach (var share in responsive.Data.Where(s => s != null && IsActiveDirectShare(s)))
                {
                    // The identity falls back from share Uuid to item UUID, then to the nested
                    // item's Uuid, then to recipient, sharer and creation time joined with "|".
                    var identity = FirstNonEmpty(share.Uuid, share.VaultItemUuid, share.VaultItem?.Uuid, (share.RecipientEmail ?? string.Empty) + "|" + (share.SharedByEmail ?? string.Empty) + "|" + (share.CreatedAt ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(identity) || !seen.Add(identity))
                    {
                        continue;
                    }

                    results.Add(share);
                }
            }

            return results;
        }

        /// <summary>
        /// Rebuilds the shared-folder lists from folder shares. Only shares that are visible and
        /// received by currentEmail are kept, and each needs a folder UUID from one of three
        /// fields. Repeats of a UUID keep the first share. The result is sorted by SortOrder, with
        /// null last through int.MaxValue, then by Name; sort orders 2, null, 1 give 1, 2, null.
        /// </summary>
        private void SyncSharedFoldersIntoCollections(IEnumerable<VaultFolderShareItem> shares, string currentEmail)
        {
            // The selected UUID is captured before the rebuild so the selection can be pointed at
            // the new FolderDisplay instance afterwards.
            string selectedSharedFolderUuid = _selectedSharedFolder?.Uuid;
            var visibleSharedFolders = (shares ?? Enumerable.Empty<VaultFolderShareItem>())
                .Where(s => s != null && IsVisibleSharedFolder(s) && IsShareReceivedByCurrentUser(s, currentEmail))
                .Select(s =>
                {
                    var sharedFolderUuid = FirstNonEmpty(s.VaultFolderUuid, s.FolderUuid, s.VaultFolder?.Uuid);
                    return string.IsNullOrWhiteSpace(sharedFolderUuid)
                        ? null
                        : BuildSharedFolderDisplay(s, sharedFolderUuid);
                })
                .Where(f => f != null)
                .GroupBy(f => f.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.SortOrder ?? int.MaxValue)
                .ThenBy(f => f.Name ?? string.Empty)
                .ToList();

            _sharedWithMe.Clear();
            foreach (var folder in visibleSharedFolders)
                _sharedWithMe.Add(folder);

            // Owned folders keep their order and shared folders are appended after them. Any
            // shared folders from an earlier sync are removed, so repeated calls don't pile up
            // duplicates.
            var ownedFolders = _folders.Where(f => f != null && !f.IsSharedFolder).ToList();
            _folders.Clear();
            foreach (var f in ownedFolders) _folders.Add(f);
            foreach (var folder in visibleSharedFolders)
                _folders.Add(folder);

            // If the selected folder is no longer among the visible ones, the selection becomes
            // null.
            if (!string.IsNullOrWhiteSpace(selectedSharedFolderUuid))
            {
                _selectedSharedFolder = visibleSharedFolders.FirstOrDefault(folder => folder != null && string.Equals(folder.Uuid, selectedSharedFolderUuid, StringComparison.OrdinalIgnoreCase));
            }

            NotifyOfPropertyChange(() => Folders);
            NotifyOfPropertyChange(() => SharedWithMe);
            NotifyOfPropertyChange(() => HasFolders);
        }

        /// <summary>
        /// Builds the sidebar display for one shared folder, taking icon and color from the share
        /// or else from its nested folder. The raw icon name is kept, while LucideIcon falls back
        /// to the plain folder icon when the name doesn't resolve. MemberCount is always 0. For
        /// shares coming from SyncSharedFoldersIntoCollections, which already filtered on
        /// IsVisibleSharedFolder, IsPendingShare is false.
        /// </summary>
        private static FolderDisplay BuildSharedFolderDisplay(VaultFolderShareItem share, string sharedFolderUuid)
        {
            string iconName = FirstNonEmpty(share?.Icon, share?.VaultFolder?.Icon);
            var resolvedIcon = VaultItemTypeDisplay.ResolveIconName(iconName) ?? PackIconLucideKind.Folder;
            return new FolderDisplay
            {
                Uuid = sharedFolderUuid,
                Name = ResolveSharedFolderName(share),
                Icon = iconName,
                Color = FirstNonEmpty(share?.Color, share?.VaultFolder?.Color),
                SortOrder = ResolveSharedFolderSortOrder(share),
                ParentFolderId = share?.VaultFolder?.ParentFolderId,
                Status = share?.Status,
                MemberCount = 0,
                SharedByEmail = share?.SharedByEmail ?? string.Empty,
                IsSharedFolder = true,
                IsPendingShare = !IsVisibleSharedFolder(share),
                LucideIcon = resolvedIcon,
                IconStroke = VaultItemTypeDisplay.ColorFromHex("#5D6679")
            };
        }

        #endregion

        /// <summary>
        /// Switches to the shared-by-me view. CurrentSharedView and the title are set, and the list
        /// and edit state are reset, before the sidebar and entry loads start. The two async calls
        /// are started without being awaited, so the method returns at once.
        /// </summary>
        public void OpenSharedByMe()
        {
            SetPasswordGeneratorListOpen(false);
            IsTrashSelected = false;
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            ClearSidebarFolderSelections();
            CurrentSharedView = SharedViewMode.SharedByMe;
            CurrentCategoryTitle = "Shared by me";
            ResetEntryListState();
            IsAddMode = false;
            ClearEditFields();
            EnsureSharedSidebarDataLoadedAsync();
            LoadEntriesAsync();
        }

        /// <summary>
        /// Same sequence as OpenSharedByMe, but for items shared to the user.
        /// </summary>
        public void OpenSharedOnMe()
        {
            SetPasswordGeneratorListOpen(false);
            IsTrashSelected = false;
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            ClearSidebarFolderSelections();
            CurrentSharedView = SharedViewMode.SharedOnMe;
            CurrentCategoryTitle = "Shared to me";
            ResetEntryListState();
            IsAddMode = false;
            ClearEditFields();
            EnsureSharedSidebarDataLoadedAsync();
            LoadEntriesAsync();
        }

        /// <summary>
        /// Same sequence as OpenSharedByMe, but for secure links.
        /// </summary>
        public void OpenSecureLinks()
        {
            SetPasswordGeneratorListOpen(false);
            IsTrashSelected = false;
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            ClearSidebarFolderSelections();
            CurrentSharedView = SharedViewMode.SecureLinks;
            CurrentCategoryTitle = "Secure links";
            ResetEntryListState();
            IsAddMode = false;
            ClearEditFields();
            EnsureSharedSidebarDataLoadedAsync();
            LoadEntriesAsync();
        }

        public System.Collections.ObjectModel.ObservableCollection<PasswordEntry> DashboardAllEntries => _dashboardAllEntries;
        /// <summary>
        /// Computed from the collection with no notification of its own, so
        /// UpdateDashboardAllEntries raises it after changing the collection.
        /// </summary>
        public int DashboardAllItemsCount => _dashboardAllEntries.Count;

        public ObservableCollection<PasswordEntry> FilteredEntries
        {
            get => _filteredEntries;
            private set
            {
                _filteredEntries = value;
                NotifyOfPropertyChange(() => FilteredEntries);
            }
        }

        /// <summary>
        /// Replaces the contents of the same collection instance, so existing bindings keep
        /// working, and skips null entries. It then recomputes the owned active count and the
        /// per-type counts, raises the dependent properties and asks the dashboard tab to refresh
        /// its snapshot.
        /// </summary>
        private void UpdateDashboardAllEntries(IEnumerable<PasswordEntry> entries)
        {
            _dashboardAllEntries.Clear();
            foreach (var e in entries ?? Enumerable.Empty<PasswordEntry>())
            {
                if (e == null) continue;
                _dashboardAllEntries.Add(e);
            }
            _ownedActiveItemCount = CountOwnedVaultEntries(_dashboardAllEntries);
            RefreshQuickAccessCounts();
            NotifyOfPropertyChange(() => DashboardAllItemsCount);
            NotifyOfPropertyChange(() => QuickAccessItemTypes);
            _homeViewModel?.DashboardTab?.RefreshPasswordVaultSnapshot();
        }

        /// <summary>
        /// Sets each type's ItemCount to the number of dashboard entries whose TypeUuid matches it,
        /// ignoring case. The "All" type is skipped, and a type with a blank Uuid gets 0.
        /// </summary>
        private void RefreshQuickAccessCounts()
        {
            foreach (var type in _itemTypes.Where(candidate => candidate != null && !candidate.IsAll))
            {
                type.ItemCount = _dashboardAllEntries.Count(entry =>
                    entry != null &&
                    !string.IsNullOrWhiteSpace(type.Uuid) &&
                    string.Equals(entry.TypeUuid, type.Uuid, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Counts distinct non-shared UUIDs, ignoring case, and leaves out entries with a blank
        /// UUID. UUIDs "A", "a" and "B" plus a shared "C" count as 2.
        /// </summary>
        private static int CountOwnedVaultEntries(IEnumerable<PasswordEntry> entries)
        {
            return (entries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null && !entry.IsShared && !string.IsNullOrWhiteSpace(entry.Uuid))
                .Select(entry => entry.Uuid)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        private void SetOwnedTrashItemCount(IEnumerable<PasswordEntry> entries)
        {
            _ownedTrashItemCount = CountOwnedVaultEntries(entries);
            NotifyOfPropertyChange(() => ShowEmptyTrashAction);
        }

        /// <summary>
        /// Clamped at zero: a count of 1 with delta -3 becomes 0, not -2.
        /// </summary>
        private void AdjustOwnedActiveItemCount(int delta)
        {
            _ownedActiveItemCount = Math.Max(0, _ownedActiveItemCount + delta);
        }

        private void AdjustOwnedTrashItemCount(int delta)
        {
            _ownedTrashItemCount = Math.Max(0, _ownedTrashItemCount + delta);
            NotifyOfPropertyChange(() => ShowEmptyTrashAction);
        }

        /// <summary>
        /// Every add type is checked against the same password limit.
        /// </summary>
        private bool TryShowCreateLimitOverlayForAddType(string addTypeCode)
        {
            return TryShowPasswordLimitOverlay();
        }

        public bool TryHandleFolderCreationLimitReached()
        {
            return TryShowFolderLimitOverlay();
        }

        private bool TryShowPasswordLimitOverlay()
        {
            return TryShowVaultLimitOverlay(
                "max_passwords",
                GetCurrentPasswordUsageCount(),
                "Upgrade for More Passwords",
                "Store unlimited passwords in your encrypted vault and never run out of space.",
                "Unlimited passwords");
        }

        private bool TryShowFolderLimitOverlay()
        {
            return TryShowVaultLimitOverlay(
                "max_folders",
                GetCurrentFolderUsageCount(),
                "Upgrade for More Folders",
                "Create more folders to organize your encrypted vault without limits.",
                "Unlimited folders");
        }

        /// <summary>
        /// Returns false when family vault access is granted, when no limit resolves, when the
        /// limit is negative, or when usage is still below it. Otherwise it returns true, and it
        /// shows the overlay when `_homeViewModel` is set. With a limit of 2, usage 2 shows "2 / 2"
        /// and returns true, and usage 1 returns false. A limit of 0 blocks from the start.
        /// </summary>
        private bool TryShowVaultLimitOverlay(string limitFieldName, int currentUsage, string title, string subtitle, string featureDescription)
        {
            if (HasFamilyVaultCreationAccess())
            {
                return false;
            }

            var limit = ResolveVaultPlanLimit(limitFieldName);
            if (!limit.HasValue || limit.Value < 0 || currentUsage < limit.Value)
            {
                return false;
            }

            _homeViewModel?.ShowOverlay(new UserLimitViewModel(
                _homeViewModel,
                title,
                subtitle,
                $"{currentUsage.ToString(CultureInfo.InvariantCulture)} / {limit.Value.ToString(CultureInfo.InvariantCulture)}",
                featureDescription));
            return true;
        }

        /// <summary>
        /// Resolves a numeric plan limit, where null means unlimited. Subscriptions whose domain
        /// slug contains "vault" or "password" are preferred; if none match, all are used. From
        /// these it takes the first active, unexpired one, or else one on the "free" plan, and
        /// reads the named field. A paid plan without the field is unlimited. No match, or a free
        /// plan without the field, falls back to the built-in free defaults.
        /// </summary>
        private int? ResolveVaultPlanLimit(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }

            if (HasFamilyVaultCreationAccess())
            {
                return null;
            }

            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;
            if (subscriptions == null || subscriptions.Count == 0)
            {
                return null;
            }

            var relevantSubscriptions = subscriptions
                .Where(s => s != null && s.BusinessDomain != null && !string.IsNullOrWhiteSpace(s.BusinessDomain.Slug) &&
                    (s.BusinessDomain.Slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     s.BusinessDomain.Slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            var candidateSubscriptions = relevantSubscriptions.Count > 0 ? relevantSubscriptions : subscriptions;
            // The plan Slug is used whenever it is non-null, even if empty; Name is compared only
            // when Slug is null.
            var matchedSubscription = candidateSubscriptions.FirstOrDefault(s => s.IsActive && !s.IsExpired) ??
                candidateSubscriptions.FirstOrDefault(s => string.Equals((s?.SubscriptionPlan?.Slug ?? s?.SubscriptionPlan?.Name), "free", StringComparison.OrdinalIgnoreCase));

            var limit = ResolveSubscriptionPlanFieldInt(matchedSubscription, fieldName);
            if (limit.HasValue)
                return limit;

            if (matchedSubscription != null && !IsFreePlan(matchedSubscription))
                return null;

            return ResolveDefaultFreeVaultLimit(fieldName);
        }

        /// <summary>
        /// Built-in free-plan limits: 2 passwords and 0 folders. Any other field has no limit.
        /// </summary>
        private static int? ResolveDefaultFreeVaultLimit(string fieldName)
        {
            if (string.Equals(fieldName, "max_passwords", StringComparison.OrdinalIgnoreCase))
                return 2;

            if (string.Equals(fieldName, "max_folders", StringComparison.OrdinalIgnoreCase))
                return 0;

            return null;
        }

        /// <summary>
        /// Matches the field name ignoring case and parses the trimmed value as an invariant
        /// integer. " 10 " gives 10, while a non-numeric value gives null, which callers treat as
        /// no limit found.
        /// </summary>
        private static int? ResolveSubscriptionPlanFieldInt(NewSubscription subscription, string fieldName)
        {
            var field = subscription?.SubscriptionPlan?.ServiceFieldValues?.FirstOrDefault(v =>
                v != null && string.Equals(v.Name, fieldName, StringComparison.OrdinalIgnoreCase));

            if (field == null || string.IsNullOrWhiteSpace(field.Value))
                return null;

            return int.TryParse(field.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : (int?)null;
        }

        private static bool IsFreePlan(NewSubscription subscription)
        {
            return AuthSession.IsFreeSubscription(subscription);
        }

        /// <summary>
        /// Both flags must be set, so access counts as absent until it has been resolved.
        /// </summary>
        private bool HasFamilyVaultCreationAccess()
        {
            return _hasResolvedFamilyVaultCreationAccess && _hasFamilyVaultCreationAccess;
        }

        /// <summary>
        /// True when any candidate subscription is active, unexpired and not free. It narrows to
        /// vault or password domains the same way ResolveVaultPlanLimit does.
        /// </summary>
        private static bool HasPasswordVaultPremiumSubscription()
        {
            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;
            if (subscriptions == null || subscriptions.Count == 0)
            {
                return false;
            }

            var relevantSubscriptions = subscriptions
                .Where(s => s != null && s.BusinessDomain != null && !string.IsNullOrWhiteSpace(s.BusinessDomain.Slug) &&
                    (s.BusinessDomain.Slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     s.BusinessDomain.Slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            var candidateSubscriptions = relevantSubscriptions.Count > 0 ? relevantSubscriptions : subscriptions;
            return candidateSubscriptions.Any(subscription =>
            {
                if (subscription == null || !subscription.IsActive || subscription.IsExpired)
                {
                    return false;
                }

                return !AuthSession.IsFreeSubscription(subscription);
            });
        }

        /// <summary>
        /// Trashed items count toward the limit: 1 active plus 1 trashed item reaches the free
        /// limit of 2.
        /// </summary>
        private int GetCurrentPasswordUsageCount()
        {
            return _ownedActiveItemCount + _ownedTrashItemCount;
        }

        /// <summary>
        /// Only owned folders count; folders shared with the user don't use up the folder limit.
        /// </summary>
        private int GetCurrentFolderUsageCount()
        {
            return _folders.Count(folder => folder != null && !folder.IsSharedFolder);
        }

        /// <summary>
        /// Looks first in the decrypted cache, then in `_allEntries`, then in `_filteredEntries`,
        /// and returns null when none holds the UUID.
        /// </summary>
        public PasswordEntry TryGetCachedEntryByUuid(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
                return null;

            PasswordEntry cached;
            if (_decryptedEntryCache.TryGetValue(uuid, out cached) && cached != null)
                return cached;

            cached = _allEntries.FirstOrDefault(entry => entry != null && string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (cached != null)
                return cached;

            return _filteredEntries.FirstOrDefault(entry => entry != null && string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        }
    }
}
