/*
 * Drives the vault sidebar: the item-type list, personal and received shared folders, the
 * shared-view counters, the trash and password-generator toggles, and the selection state the
 * entry list depends on. Item types are fetched page by page, deduplicated and sorted, then pushed
 * into the bound collection on the UI dispatcher with "All items" first and selected. Folders and
 * shared data follow the same pattern: fetch off the UI thread, then apply on the dispatcher.
 * Choosing a type clears folder, shared-view and trash selection, resets the entry list and, when
 * the vault is unlocked, starts loading entries. Highlighting is recomputed by walking the bound
 * collections and setting each item's IsSelected flag.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        // Determines whether a vault template supports creating generated passwords.
        private bool TemplateSupportsGeneratedPassword(VaultTemplate template)
        {
            // A null template cannot offer generation, so later lookups never see null.
            if (template == null) return false;
            // Fields are checked in this order: the template's own fields, then the embedded item
            // type's fields, then a cached item type found by UUID.
            if (SupportsGeneratedPassword(template.Fields)) return true;
            if (template.VaultItemType != null && SupportsGeneratedPassword(template.VaultItemType.Fields)) return true;

            // The template's own VaultItemTypeUuid wins over the embedded type's Uuid; a blank
            // result ends the check with false.
            string itemTypeUuid = template.VaultItemTypeUuid ?? template.VaultItemType?.Uuid;
            if (string.IsNullOrWhiteSpace(itemTypeUuid)) return false;

            // _itemTypeDetailCache is filled by LoadItemTypesAsync, so before types have loaded
            // this lookup misses and the method returns false.
            return _itemTypeDetailCache.TryGetValue(itemTypeUuid, out VaultItemType itemType) &&
                   itemType != null &&
                   SupportsGeneratedPassword(itemType.Fields);
        }
        // ================================================================
        // 文件夹列表
        // ================================================================

        public ObservableCollection<FolderDisplay> Folders
        {
            get { return _folders; }
        }

        public bool HasFolders
        {
            get { return _folders.Count > 0; }
        }

        private SharedViewMode _currentSharedView = SharedViewMode.None;
        public SharedViewMode CurrentSharedView
        {
            get { return _currentSharedView; }
            // Raises notices for the three derived Is...Selected flags, which read the backing
            // field, so their bound highlights refresh together.
            private set
            {
                _currentSharedView = value;
                NotifyOfPropertyChange(() => IsSharedByMeSelected);
                NotifyOfPropertyChange(() => IsSharedOnMeSelected);
                NotifyOfPropertyChange(() => IsSecureLinksSelected);
            }
        }

        public bool IsSharedByMeSelected => _currentSharedView == SharedViewMode.SharedByMe;
        public bool IsSharedOnMeSelected => _currentSharedView == SharedViewMode.SharedOnMe;
        public bool IsSecureLinksSelected => _currentSharedView == SharedViewMode.SecureLinks;

        private bool _isTrashSelected;
        public bool IsTrashSelected
        {
            get { return _isTrashSelected; }
            // Trash mode feeds the empty-state texts and the action-bar visibility, so each of
            // those computed properties is re-announced when the flag changes.
            private set
            {
                _isTrashSelected = value;
                NotifyOfPropertyChange(() => IsTrashSelected);
                NotifyOfPropertyChange(() => EmptyStateTitle);
                NotifyOfPropertyChange(() => EmptyStateTitleBrush);
                NotifyOfPropertyChange(() => ShowEmptyStateDescription);
                NotifyOfPropertyChange(() => EmptyStateDescription);
                NotifyOfPropertyChange(() => ShowTrashActions);
                NotifyOfPropertyChange(() => ShowEmptyTrashAction);
                NotifyOfPropertyChange(() => ShowAddActions);
                NotifyOfPropertyChange(() => ShowRestoreCheckedEntriesAction);
            }
        }


        /// <summary>
        /// 显示恢复全部/清空回收站按钮，只显示在 Trash 菜单下。
        /// </summary>
        public bool ShowTrashActions
        {
            get { return IsTrashSelected; }
        }

        public bool ShowEmptyTrashAction
        {
            // Both conditions are needed: with trash selected but an owned trash count of 0, the
            // empty-trash button stays hidden.
            get { return IsTrashSelected && _ownedTrashItemCount > 0; }
        }

        /// <summary>
        /// 显示新增按钮，回收站菜单下隐藏新增入口。
        /// </summary>
        public bool ShowAddActions
        {
            get { return !IsTrashSelected; }
        }

        private bool _isPasswordGeneratorListOpen;
        public bool IsPasswordGeneratorListOpen
        {
            get { return _isPasswordGeneratorListOpen; }
            private set
            {
                // The equality guard skips redundant change notices when the open state does not
                // change.
                if (_isPasswordGeneratorListOpen == value) return;
                _isPasswordGeneratorListOpen = value;
                NotifyOfPropertyChange(() => IsPasswordGeneratorListOpen);
                NotifyOfPropertyChange(() => IsPasswordGeneratorSelected);
            }
        }

        public PasswordGeneratorViewModel PasswordGeneratorListContent
        {
            // Yields null when there is no home view model.
            get { return _homeViewModel?.PasswordGeneratorPage; }
        }

        public bool IsPasswordGeneratorSelected
        {
            // The generator entry is highlighted when the inline list is open or the home page
            // reports the generator page active; a missing home view model counts as inactive.
            get { return IsPasswordGeneratorListOpen || (_homeViewModel?.IsPasswordGeneratorPageActive ?? false); }
        }

        private int _sharedByMeCount;
        public int SharedByMeCount
        {
            get { return _sharedByMeCount; }
            // Each counter setter re-announces the count and its formatted label; HasSharedWithMe
            // is raised separately once all three counters are set.
            private set
            {
                _sharedByMeCount = value;
                NotifyOfPropertyChange(() => SharedByMeCount);
                NotifyOfPropertyChange(() => SharedByMeLabel);
            }
        }

        private int _sharedOnMeCount;
        public int SharedOnMeCount
        {
            get { return _sharedOnMeCount; }
            private set
            {
                _sharedOnMeCount = value;
                NotifyOfPropertyChange(() => SharedOnMeCount);
                NotifyOfPropertyChange(() => SharedOnMeLabel);
            }
        }

        private int _secureLinksCount;
        public int SecureLinksCount
        {
            get { return _secureLinksCount; }
            private set
            {
                _secureLinksCount = value;
                NotifyOfPropertyChange(() => SecureLinksCount);
                NotifyOfPropertyChange(() => SecureLinksLabel);
            }
        }

        /// <summary>
        /// 始终显示纯数字统计，不显示 Refreshing。
        /// </summary>
        public string SharedByMeLabel => FormatItemCountLabel(_sharedByMeCount);

        public string SharedOnMeLabel => FormatItemCountLabel(_sharedOnMeCount);

        public string SecureLinksLabel => FormatItemCountLabel(_secureLinksCount);

        private readonly ObservableCollection<FolderDisplay> _sharedWithMe = new ObservableCollection<FolderDisplay>();
        public ObservableCollection<FolderDisplay> SharedWithMe
        {
            get { return _sharedWithMe; }
        }

        public bool HasSharedWithMe
        {
            // Derived from the three counters, not from the SharedWithMe collection, so counts of
            // 0, 0 and 1 still make it true.
            get { return _sharedByMeCount > 0 || _sharedOnMeCount > 0 || _secureLinksCount > 0; }
        }

        private FolderDisplay _selectedFolder;
        public FolderDisplay SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                // The highlight refresh runs before the notice, so bound items already show the
                // new state when SelectedFolder changes.
                _selectedFolder = value;
                UpdateFolderSelectionStates();
                NotifyOfPropertyChange(() => SelectedFolder);
            }
        }

        private FolderDisplay _selectedSharedFolder;
        public FolderDisplay SelectedSharedFolder
        {
            get { return _selectedSharedFolder; }
            set
            {
                _selectedSharedFolder = value;
                UpdateFolderSelectionStates();
                NotifyOfPropertyChange(() => SelectedSharedFolder);
            }
        }

        private void ClearSidebarFolderSelections()
        {
            // Writes the backing fields directly so UpdateFolderSelectionStates runs once, rather
            // than once per property setter.
            _selectedFolder = null;
            _selectedSharedFolder = null;
            UpdateFolderSelectionStates();
            NotifyOfPropertyChange(() => SelectedFolder);
            NotifyOfPropertyChange(() => SelectedSharedFolder);
        }

        // ================================================================
        // 类型列表
        // ================================================================
        private VaultItemTypeDisplay _selectedType;
        public VaultItemTypeDisplay SelectedType
        {
            get { return _selectedType; }
            set
            {
                // Closing the generator list only flips its flag and leaves menus and the drawer
                // as they are.
                SetPasswordGeneratorListOpen(false);
                _selectedType = value;
                // Type selection replaces trash, folder and shared-view selection; the public
                // folder setters each refresh highlights.
                IsTrashSelected = false;
                UpdateTypeSelectionStates();
                NotifyOfPropertyChange(() => SelectedType);

                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                // A null value keeps the previous category title.
                if (value != null) CurrentCategoryTitle = value.Name;
                // The reset runs after every selection field is updated, so the sort state it
                // restores belongs to the new selection.
                ResetEntryListState();
                // The entry load is started without being awaited, so the setter returns before
                // entries arrive; a locked vault keeps the emptied list.
                if (IsVaultUnlocked) LoadEntriesAsync();
            }
        }

        private void UpdateTypeSelectionStates()
        {
            foreach (var type in _itemTypes)
            {
                // Matching is by reference, so a rebuilt display object with the same data is not
                // highlighted until _selectedType points to it.
                if (type != null) type.IsSelected = ReferenceEquals(type, _selectedType);
            }
        }

        /// <summary>
        /// Quick access 入口只更新状态，避免通过 NavigationManager 新建页面导致回到 All Items。
        /// </summary>
        public void OpenType(VaultItemTypeDisplay type)
        {
            if (type == null) return;
            SelectedType = type;
        }

        private void SetPasswordGeneratorListOpen(bool isOpen)
        {
            // Opening the generator list first closes the add, folder and item menus and
            // force-closes the drawer so only one overlay is visible.
            if (isOpen)
            {
                CloseAddMenu();
                CloseFolderMenu();
                CloseItemMenu();
                ForceCloseDrawer();
            }

            IsPasswordGeneratorListOpen = isOpen;
        }


        private void ResetEntryListState()
        {
            // Clears selection mode, both entry lists and the total before the next load fills
            // them again.
            IsSelectionMode = false;
            _allEntries.Clear();
            _filteredEntries.Clear();
            SetTotalCount(0);
            IsListEmpty = false;
            CloseSortMenu();
            RestoreSortStateForCurrentSelection();

            // The backing field is cleared directly, then every detail and drawer property derived
            // from the selected entry is re-announced.
            _selectedEntry = null;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowEntryDrawer);
            RefreshStats();
        }

        private bool _isLoadingTypes;
        public bool IsLoadingTypes
        {
            get { return _isLoadingTypes; }
            private set
            {
                _isLoadingTypes = value;
                NotifyOfPropertyChange(() => IsLoadingTypes);
            }
        }

        /// <summary>
        /// 右侧列表空态标题：sidebar 选择类型后更新。
        /// </summary>
        public string CurrentCategoryTitle
        {
            get { return _currentCategoryTitle; }
            private set
            {
                _currentCategoryTitle = value;
                NotifyOfPropertyChange(() => CurrentCategoryTitle);
            }
        }

        private async Task LoadItemTypesAsync()
        {
            IsLoadingTypes = true;
            try
            {
                // This first await does not use ConfigureAwait(false), but the retry does, so all
                // collection work below goes through the dispatcher.
                VaultItemTypesResponse resp = await LoadAllItemTypesAsync();
                // İlk açılış/Login sonrası API trafiği anlık takılmış olabilir.
                // Boş kalmaması için tek küçük gecikme ile bir kez daha dene.
                if (resp == null || !resp.Success)
                {
                    // Example: the first call fails, the method waits 400 ms, then calls once
                    // more; if that also fails, the fallback below runs.
                    await Task.Delay(400).ConfigureAwait(false);
                    resp = await LoadAllItemTypesAsync().ConfigureAwait(false);
                }
                if (resp == null || !resp.Success)
                {
                    // Önceden yüklenmiş liste varsa Sidebar asla silinmez.
                    // İlk kurulum: Login sonrası prefetch cache/response/DB fallback ile Sidebar'ı doldur.
                    await Application.Current.Dispatcher.InvokeAsync(EnsureSidebarItemTypesFromLoadedEntries);
                    return;
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Clearing and refilling happen inside one dispatcher call, so the UI thread
                    // renders only the finished list.
                    _itemTypes.Clear();

                    // 合成项 "All items"（对应 web 端 folder === "all"）
                    // 点击时不过滤任何 category，等同于 web 的 fetchData("all", null, null)
                    var allItem = VaultItemTypeDisplay.AllItems();
                    _itemTypes.Add(allItem);

                    // API 返回的真实类型
                    if (resp.Data != null)
                    {
                        // Nulls are dropped, types are deduplicated by UUID ignoring case, keeping
                        // the first, then sorted by display priority and normalized name; all
                        // types without a UUID share the empty key, so only the first of them
                        // survives.
                        var sortedTypes = resp.Data
                            .Where(t => t != null)
                            .GroupBy(t => t.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.First())
                            .OrderBy(t => VaultItemTypeDisplay.GetDisplayPriority(t?.Code, t?.Name))
                            .ThenBy(t => VaultItemTypeDisplay.NormalizeDisplayNameForSorting(t?.Code, t?.Name), StringComparer.OrdinalIgnoreCase);

                        foreach (var t in sortedTypes)
                        {
                            // Partner app için Template kategorisi Password Vault sidebar'ında gösterilmez.
                            if (string.Equals(t.Name, "Template", StringComparison.OrdinalIgnoreCase))
                                continue;

                            _itemTypes.Add(VaultItemTypeDisplay.FromApiType(t));
                            if (!string.IsNullOrWhiteSpace(t.Uuid))
                            {
                                // The cache is keyed by UUID and is not cleared here, so entries
                                // from earlier loads remain alongside the new ones.
                                _itemTypeDetailCache[t.Uuid] = t;
                            }
                        }
                    }

                    // 默认选中 "All items"
                    _selectedType = allItem;
                    IsTrashSelected = false;
                    UpdateTypeSelectionStates();
                    NotifyOfPropertyChange(() => SelectedType);

                    SelectedFolder = null;
                    SelectedSharedFolder = null;
                    CurrentSharedView = SharedViewMode.None;
                    CurrentCategoryTitle = allItem.Name;

                    // Dependent lists and quick-access counts are refreshed only after _itemTypes
                    // is rebuilt, and cache prewarming comes last.
                    NotifyOfPropertyChange(() => AddMenuItemTypes);
                    RefreshQuickAccessCounts();
                    NotifyOfPropertyChange(() => QuickAccessItemTypes);
                    NotifyOfPropertyChange(() => GeneratedPasswordAddMenuItemTypes);
                    NotifyOfPropertyChange(() => HasGeneratedPasswordAddMenuItems);

                    PrewarmSelectionCachesFromAll();
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block clears the loading flag on success, on early return and after
                // a swallowed exception.
                IsLoadingTypes = false;
            }
        }

        private async Task<VaultItemTypesResponse> LoadAllItemTypesAsync()
        {
            // A failed or null first page is returned as is, so the caller can see the failure and
            // retry.
            VaultItemTypesResponse firstPage = await VaultApiCalls.VaultGetItemTypesAsync(1);
            if (firstPage == null || !firstPage.Success)
                return firstPage;

            var combinedTypes = firstPage.Data != null
                ? new List<VaultItemType>(firstPage.Data.Where(type => type != null))
                : new List<VaultItemType>();

            // The page count comes from the first page's Meta and is at least 1, so a missing Meta
            // means one request only.
            int lastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 1
                ? firstPage.Meta.LastPage
                : 1;

            // Pages are fetched one after another; a failed page is skipped, so a successful
            // result can be partial: with LastPage 3 and page 2 failing, only pages 1 and 3 are
            // combined.
            for (int page = 2; page <= lastPage; page++)
            {
                VaultItemTypesResponse nextPage = await VaultApiCalls.VaultGetItemTypesAsync(page);
                if (nextPage == null || !nextPage.Success || nextPage.Data == null)
                    continue;

                combinedTypes.AddRange(nextPage.Data.Where(type => type != null));
            }

            // The first page object is reused with Data replaced, so its Meta and Success still
            // describe page 1.
            firstPage.Data = combinedTypes;
            return firstPage;
        }

        /// <summary>
        /// Declared async void, so the caller cannot await the reload or observe its completion.
        /// </summary>
        public async void RetryLoadTypes()
        {
            await LoadItemTypesAsync();
        }

        // ================================================================
        // 文件夹加载
        // ================================================================
        /// <summary>
        /// Highlight the currently selected personal folder and received shared folder.
        /// Both collections are rebuilt independently, so each visible folder must be refreshed.
        /// </summary>
        private void UpdateFolderSelectionStates()
        {
            // Matching by reference or by case-insensitive UUID keeps the highlight after a
            // reload: a selected "AB12" from an earlier load still marks a new "ab12" object. Two
            // blank UUIDs match only by reference.
            foreach (var folder in _folders)
            {
                if (folder != null)
                {
                    folder.IsSelected = ReferenceEquals(folder, _selectedFolder) ||
                                        (!string.IsNullOrWhiteSpace(folder.Uuid) &&
                                         !string.IsNullOrWhiteSpace(_selectedFolder?.Uuid) &&
                                         string.Equals(folder.Uuid, _selectedFolder.Uuid, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Shared folders also sit in _folders, so they are compared against _selectedFolder in
            // the first loop as well.
            foreach (var folder in _sharedWithMe)
            {
                if (folder != null)
                {
                    folder.IsSelected = ReferenceEquals(folder, _selectedSharedFolder) ||
                                        (!string.IsNullOrWhiteSpace(folder.Uuid) &&
                                         !string.IsNullOrWhiteSpace(_selectedSharedFolder?.Uuid) &&
                                         string.Equals(folder.Uuid, _selectedSharedFolder.Uuid, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        private async Task LoadFoldersAsync(bool includeReceivedSharedFolders = true)
        {
            try
            {
                // Read before the fetch and used to keep only shares addressed to the current
                // identity.
                var currentEmail = GetCurrentIdentityEmail();
                var resp = await VaultApiCalls.VaultGetFoldersAsync().ConfigureAwait(false);

                // On failure the method returns before touching the collections, so the folders
                // already shown stay.
                if (resp == null || !resp.Success)
                    return;

                var sharedFolderUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var sharedFolders = new List<FolderDisplay>();

                if (includeReceivedSharedFolders)
                {
                    var shares = await LoadFolderSharesAsync("received", true).ConfigureAwait(false);
                    if (shares != null)
                    {
                        foreach (var share in shares.Where(s =>
                            s != null &&
                            IsVisibleSharedFolder(s) &&
                            (string.IsNullOrEmpty(currentEmail) || string.Equals(s.RecipientEmail, currentEmail, StringComparison.OrdinalIgnoreCase))))
                        {
                            // The folder UUID is the first non-empty of three share fields; shares
                            // with none are skipped.
                            string sharedFolderUuid = FirstNonEmpty(
                                share.VaultFolderUuid,
                                share.FolderUuid,
                                share.VaultFolder?.Uuid);

                            if (string.IsNullOrWhiteSpace(sharedFolderUuid))
                                continue;

                            sharedFolderUuids.Add(sharedFolderUuid);
                            sharedFolders.Add(BuildSharedFolderDisplay(share, sharedFolderUuid));
                        }
                    }
                }

                // A personal folder is dropped when its UUID is also a received shared folder;
                // folders with a blank UUID are always kept. With includeReceivedSharedFolders
                // false, nothing is excluded and _sharedWithMe ends empty.
                var personalFolders = (resp.Data ?? new List<VaultFolder>())
                    .Where(f => f != null)
                    .Where(f => string.IsNullOrWhiteSpace(f.Uuid) || !sharedFolderUuids.Contains(f.Uuid))
                    .OrderBy(f => f.SortOrder.GetValueOrDefault(int.MaxValue))
                    .ThenBy(f => f.Name ?? string.Empty)
                    .Select(folder =>
                    {
                        // Unrecognised icon names fall back to the folder glyph; the stroke colour
                        // is the same for every personal folder.
                        var iconName = VaultItemTypeDisplay.ResolveIconName(folder.Icon) ?? MahApps.Metro.IconPacks.PackIconLucideKind.Folder;
                        var iconStroke = VaultItemTypeDisplay.ColorFromHex("#5D6679");

                        return new FolderDisplay
                        {
                            Uuid = folder.Uuid,
                            Name = folder.Name ?? string.Empty,
                            Icon = folder.Icon,
                            Color = folder.Color,
                            SortOrder = folder.SortOrder,
                            ParentFolderId = folder.ParentFolderId,
                            Status = folder.Status,
                            MemberCount = 0,
                            LucideIcon = iconName,
                            IconStroke = iconStroke
                        };
                    })
                    .ToList();

                // Several shares that resolve to the same folder UUID, ignoring case, collapse to
                // the first, then get the same ordering as personal folders.
                var orderedSharedFolders = sharedFolders
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Uuid))
                    .GroupBy(f => f.Uuid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(f => f.SortOrder.GetValueOrDefault(int.MaxValue))
                    .ThenBy(f => f.Name ?? string.Empty)
                    .ToList();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Both collections are cleared and refilled in one dispatcher call, so the UI
                    // thread renders only the finished lists.
                    _folders.Clear();
                    _sharedWithMe.Clear();

                    foreach (var folder in personalFolders)
                    {
                        _folders.Add(folder);
                    }

                    foreach (var folder in orderedSharedFolders)
                    {
                        _sharedWithMe.Add(folder);
                        // Each shared folder object goes into both collections, after all personal
                        // folders in _folders, so one instance carries one IsSelected flag.
                        _folders.Add(folder);
                    }

                    NotifyOfPropertyChange(() => Folders);
                    NotifyOfPropertyChange(() => SharedWithMe);
                    UpdateFolderSelectionStates();
                    PrewarmSelectionCachesFromAll();
                });
            }
            catch (Exception)
            {
                // Folder loading errors should not interrupt the main Password Vault flow.
            }
        }

        private async Task EnsureSharedSidebarDataLoadedAsync()
        {
            // Either flag ends the call at once, so concurrent or repeated calls do not start a
            // second load.
            if (_hasLoadedSharedSidebarData || _isLoadingSharedSidebarData)
                return;

            _isLoadingSharedSidebarData = true;
            try
            {
                await LoadSharedWithMeAsync().ConfigureAwait(false);
                // LoadSharedWithMeAsync catches its own exceptions, so this flag is set once it
                // returns and later calls return immediately.
                _hasLoadedSharedSidebarData = true;
            }
            finally
            {
                _isLoadingSharedSidebarData = false;
            }
        }

        private async Task LoadSharedWithMeAsync()
        {
            try
            {
                var currentEmail = GetCurrentIdentityEmail();

                // The four loads start together and are awaited as a group, so total wait is set
                // by the slowest one.
                var folderSharesTask = LoadFolderSharesAsync("received", true);
                var sharedByMeItemsTask = LoadSharedByMeItemsAsync();
                var sharedOnMeItemsTask = LoadSharedOnMeItemsAsync(null, null);
                var secureItemsTask = LoadSecureLinkedItemsAsync();

                await Task.WhenAll(folderSharesTask, sharedByMeItemsTask, sharedOnMeItemsTask, secureItemsTask);

                // Null results count as empty lists; the shared-on-me call returns a response
                // wrapper whose Data holds the items.
                var folderShares = folderSharesTask.Result ?? new List<VaultFolderShareItem>();
                var sharedByMeItems = sharedByMeItemsTask.Result ?? new List<VaultItem>();
                var sharedOnMeItems = sharedOnMeItemsTask.Result?.Data ?? new List<VaultItem>();

                // Only items with a non-blank UUID are counted: three items with one blank UUID
                // give a count of 2.
                var sharedByMeCount = sharedByMeItems.Count(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid));
                var sharedOnMeCount = sharedOnMeItems.Count(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid));
                var secureItems = secureItemsTask.Result ?? new List<VaultItem>();
                var secureLinksCount = secureItems.Count(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid));

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Counters are published before entries are built, so the badges appear
                    // without waiting for entry building.
                    SharedByMeCount = sharedByMeCount;
                    SharedOnMeCount = sharedOnMeCount;
                    SecureLinksCount = secureLinksCount;
                    NotifyOfPropertyChange(() => HasSharedWithMe);
                });

                // Shared tablarını açmadan önce sayaçlardan sonra item listelerini de cache'e hazırla.
                var sharedByMeEntries = await BuildEntriesAsync(sharedByMeItems).ConfigureAwait(false);
                var sharedOnMeEntries = await BuildEntriesAsync(sharedOnMeItems).ConfigureAwait(false);
                var secureLinkEntries = await BuildEntriesAsync(secureItems).ConfigureAwait(false);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Keys combine the vault scope with a fixed suffix, so each scope keeps its
                    // own three cached lists.
                    string scope = GetCurrentVaultCacheScope();
                    _entryCache[scope + "sharedbyme"] = sharedByMeEntries;
                    _entryCache[scope + "sharedonme"] = sharedOnMeEntries;
                    _entryCache[scope + "securelinks"] = secureLinkEntries;

                    // Folder shares are merged after the caches are written, then highlights are
                    // recomputed against the updated collections.
                    SyncSharedFoldersIntoCollections(folderShares, currentEmail);
                    NotifyOfPropertyChange(() => HasSharedWithMe);
                    UpdateFolderSelectionStates();
                });

                // Shared before me sayfasında folder kartlarını anlık gösterebilmek için
                // shared folder id'lerindeki itemları da login sonrası cache'e alalım.
                WarmupSharedFolderCachesAsync();
            }
            catch (Exception)
            {
                // Sidebar shared alanı açılışı etkilemesin.
            }
        }
    }
}
