/*
 * Holds the vault screen's state and the logic that filters and sorts its entry list. The
 * constructor wires the unlock view model, subscribes to collection and host property changes, and
 * starts a 15-second background timer that re-raises each entry's LastUsed so relative times stay
 * current. ApplyFilter rebuilds _filteredEntries from _allEntries by type and search text, then
 * restores the sort saved for the current selection, re-sorts, re-syncs the selection and updates
 * the counts. BuildFilteredEntriesSnapshot computes the same kind of list from its arguments
 * alone, and ApplyFilteredEntriesSnapshot installs such a list along with caller-supplied counts.
 * Sort changes go through ToggleSort or SetSort, which save the sort for the current selection
 * before re-sorting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// These dictionaries and sets use OrdinalIgnoreCase keys, so uuids that differ only in
        /// letter case share one slot.
        /// </summary>
        private readonly Dictionary<string, VaultItemType> _itemTypeDetailCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<PasswordEntry>> _entryCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PasswordEntry> _decryptedEntryCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// RefreshRelativeLastUsedDisplays enumerates this dictionary while holding a lock on the
        /// dictionary object itself.
        /// </summary>
        private readonly Dictionary<string, PasswordEntry> _detailedEntryCache = new(StringComparer.OrdinalIgnoreCase);
        private string _pendingGeneratedPassword = string.Empty;
        private string _pendingPostUnlockGeneratedPassword = string.Empty;
        private readonly HashSet<string> _forceLoadingEntryKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _entryDetailRefreshInFlight = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _staleDetailEntryUuids = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts with three free slots and allows at most three, so no more than three callers can
        /// hold it at once.
        /// </summary>
        private readonly SemaphoreSlim _detailWarmupSemaphore = new(3, 3);
        /// <summary>
        /// Keyed by selection, so each category or folder can keep its own checked entries
        /// independently.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _checkedEntryUuidsBySelection = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by RememberSortStateForCurrentSelection and read back by
        /// RestoreSortStateForCurrentSelection, so each selection restores its own column and
        /// direction.
        /// </summary>
        private readonly Dictionary<string, VaultSortState> _sortStateBySelection = new(StringComparer.OrdinalIgnoreCase);

        public Uri IconPath { get; } = new("pack://application:,,,/Resources/Icons/vault.svg");
        public Uri IconPathSelected { get; } = new("pack://application:,,,/Resources/Icons/vault_active.svg");

        /// <summary>
        /// Seeded with the All Items pseudo-type so the type list has an entry before any type data
        /// is loaded.
        /// </summary>
        private ObservableCollection<VaultItemTypeDisplay> _itemTypes = new() { VaultItemTypeDisplay.AllItems() };
        private ObservableCollection<FolderDisplay> _folders = new();
        private string _loadedVaultUsername = string.Empty;
        /// <summary>
        /// Default title matches the All Items type seeded above.
        /// </summary>
        private string _currentCategoryTitle = "All Items";
        private readonly ObservableCollection<PasswordEntry> _allEntries = new();
        private readonly ObservableCollection<PasswordEntry> _dashboardAllEntries = new();
        /// <summary>
        /// DateTime.MinValue is earlier than any real check time, so the first comparison against
        /// it sees the longest possible age.
        /// </summary>
        private DateTime _familyVaultCreationAccessCheckedAt = DateTime.MinValue;
        private ObservableCollection<PasswordEntry> _filteredEntries = new();
        /// <summary>
        /// No column and ascending is the unsorted default; ToggleSort and SetSort overwrite both
        /// fields together.
        /// </summary>
        private VaultSortColumn _activeSortColumn = VaultSortColumn.None;
        private bool _isSortAscending = true;
        private string _searchText = string.Empty;
        private ObservableCollection<VaultShareItem> _activeShares = new();
        private readonly ObservableCollection<SecureShareLinkItem> _secureShareLinks = new();
        private string? _shareFolderUuid = null;
        private string? _shareFolderName = null;
        private string _sharePanelEmail = string.Empty;
        /// <summary>
        /// Thirty minutes is also the value restored when the host closes the share panel.
        /// </summary>
        private int _sharePanelExpiryMinutes = 30;
        private string _sharePanelError = string.Empty;
        private string _selectedSecureLinkExpiryKey = "30m";
        private string _renamePopupTitle = "Rename";
        private string _renamePopupLabel = "Name";
        private string _renamePopupValue = string.Empty;
        private string _deleteConfirmTitle = "Delete this item";
        private string _deleteConfirmMessage = "Are you sure you want to delete this? This action cannot be undone.";
        private bool _showDeleteConfirmCancelButton = true;
        private string _deleteConfirmConfirmButtonText = "Delete";
        private bool _isDeleteConfirmDestructive = true;
        private string _deleteConfirmProcessingButtonText = "Deleting...";
        private string _movePopupSearch = string.Empty;
        private string _activeItemMenuAction = string.Empty;
        private string _activeFolderMenuAction = string.Empty;
        private Thickness _folderMenuPanelMargin = new(4, 100, 0, 0);
        private string _editSiteName = string.Empty;
        private string _editUsername = string.Empty;
        private string _editPassword = string.Empty;
        private string _editUrl = string.Empty;
        private string _editNotes = string.Empty;
        private bool _isListEmpty = true;
        private string _activeAddTypeName = "Passwords";
        private string _activeAddTypeCode = "password";
        private string _activeAddTypeUuid = string.Empty;
        private string _selectedAttachmentImagePath = string.Empty;
        private string _detailActivityEntryUuid = string.Empty;
        /// <summary>
        /// Activity history is cached per entry uuid, along with the current page, the last page
        /// and the set of pages already loaded for that entry.
        /// </summary>
        private readonly Dictionary<string, List<PasswordVaultActivityRow>> _detailHistoryCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _detailHistoryCurrentPageByEntry = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _detailHistoryLastPageByEntry = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<int>> _detailHistoryLoadedPagesByEntry = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the activity-log cache fields, which may be touched from more than one thread.
        /// </summary>
        private readonly object _activityLogsCacheLock = new();
        private DateTime _activityLogsCacheFetchedAt = DateTime.MinValue;

        public ObservableCollection<PasswordVaultWebsiteRow> EditorWebsiteRows { get; } = new();
        public ObservableCollection<PasswordVaultFieldRow> EditorCustomFields { get; } = new();
        public ObservableCollection<PasswordVaultDetailFieldRow> DetailCustomFields { get; } = new();
        public ObservableCollection<PasswordVaultDetailFieldRow> DetailDisplayFields { get; } = new();
        public ObservableCollection<PasswordVaultDynamicFieldRow> EditorUserCustomFields { get; } = new();
        public ObservableCollection<PasswordVaultActivityRow> DetailActivityLines { get; } = new();
        public ObservableCollection<PasswordVaultActivityRow> DetailHistoryLines { get; } = new();
        public ObservableCollection<PasswordVaultDynamicFieldRow> DynamicEditorFields { get; } = new();

        private string _editTwoFactorSecret = string.Empty;
        private string _editSecondaryValue = string.Empty;
        private string _editTertiaryValue = string.Empty;
        private string _editQuaternaryValue = string.Empty;
        private string _editQuinaryValue = string.Empty;
        private string _editReminderDate = string.Empty;
        private string _templatePickerSearchText = string.Empty;
        private string _activeAddTemplateId = string.Empty;
        private readonly Dictionary<string, string> _templateIconUrlByTemplateId = new(StringComparer.OrdinalIgnoreCase);
        private readonly ObservableCollection<VaultTemplateCategoryGroup> _templatePickerCategories = new();

        /// <summary>
        /// The unlock view model gets a back-reference and an onboarding save callback, and its
        /// events are subscribed before the first state refresh.
        /// </summary>
        public PasswordVaultViewModel(HomeViewModel? homeViewModel = null)
        {
            _homeViewModel = homeViewModel;
            _unlockVm = new VaultUnlockViewModel();
            _unlockVm.HostPasswordVaultVm = this;
            _unlockVm.OnboardingSaveRequested = SaveOnboardingItemFromUnlockAsync;
            _unlockVm.VaultUnlocked += OnVaultUnlocked;
            _unlockVm.BackToVpnRequested += OnBackToVpnRequested;
            _unlockVm.PropertyChanged += UnlockVm_PropertyChanged;
            _folders.CollectionChanged += OnFoldersChanged;
            _sharedWithMe.CollectionChanged += OnSharedWithMeChanged;
            if (_homeViewModel != null)
                _homeViewModel.PropertyChanged += HomeViewModel_PropertyChanged;
            // Uses the application dispatcher when a WPF Application exists and otherwise the
            // constructing thread's dispatcher; Background priority lets ticks wait behind input
            // and rendering.
            _lastUsedRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // Every 15 seconds the tick re-raises LastUsed so relative labels such as minutes-ago
            // text advance without a reload.
            _lastUsedRefreshTimer.Tick += LastUsedRefreshTimer_Tick;
            _lastUsedRefreshTimer.Start();
            RefreshVaultState();
            // Runs after the state refresh so _filteredEntries is built from whatever _allEntries
            // holds afterwards.
            ApplyFilter();
        }

        private void LastUsedRefreshTimer_Tick(object? sender, EventArgs e)
        {
            RefreshRelativeLastUsedDisplays();
        }

        /// <summary>
        /// The same entry object can sit in several collections at once, so the uuid set makes sure
        /// each uuid is notified only once per tick. For example, an entry present in _allEntries,
        /// _filteredEntries and _entryCache raises one notification, not three. Entries with a null
        /// or blank uuid are skipped. If two distinct objects share a uuid, only the first one
        /// reached is notified.
        /// </summary>
        private void RefreshRelativeLastUsedDisplays()
        {
            var refreshedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void RefreshEntry(PasswordEntry? entry)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid) || !refreshedEntries.Add(entry.Uuid))
                    return;

                entry.NotifyOfPropertyChange(() => entry.LastUsed);
            }

            foreach (var entry in _allEntries)
                RefreshEntry(entry);

            foreach (var entry in _filteredEntries)
                RefreshEntry(entry);

            foreach (var entry in _dashboardAllEntries)
                RefreshEntry(entry);

            // Null cache lists are filtered out before their entries are enumerated.
            foreach (var cachedEntries in _entryCache.Values.Where(list => list != null))
            {
                foreach (var entry in cachedEntries)
                    RefreshEntry(entry);
            }

            lock (_detailedEntryCache)
            {
                foreach (var entry in _detailedEntryCache.Values)
                    RefreshEntry(entry);
            }

            // The selected entry is notified directly, whether or not the set above already
            // covered it, and its detail collections are rebuilt unless Trash is selected.
            if (_selectedEntry != null)
            {
                _selectedEntry.NotifyOfPropertyChange(() => _selectedEntry.LastUsed);
                if (!IsTrashSelected)
                    PopulateDetailCollections(_selectedEntry);
                NotifyOfPropertyChange(() => SelectedEntry);
            }
        }

        /// <summary>
        /// Routes host changes by property name; only the generator flag, the main content, the
        /// overlay, the add panel and the share panel are handled.
        /// </summary>
        private void HomeViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HomeViewModel.IsPasswordGeneratorPageActive)
                || e.PropertyName == nameof(HomeViewModel.MainContent))
            {
                NotifyOfPropertyChange(() => IsPasswordGeneratorSelected);
            }
            else if (e.PropertyName == nameof(HomeViewModel.IsOverlayVisible))
            {
                // When the host overlay hides, any open item or folder menu closes along with it.
                if (_homeViewModel is { IsOverlayVisible: false })
                {
                    CloseItemMenu();
                    CloseFolderMenu();
                }
            }
            else if (e.PropertyName == nameof(HomeViewModel.IsVaultAddPanelOpen))
            {
                // Closing the add panel clears the selection, except while a selection is being
                // set, so the handler doesn't undo an assignment in progress.
                if (_homeViewModel is { IsVaultAddPanelOpen: false } && _selectedEntry != null && !_isSettingSelectedEntry)
                    SelectedEntry = null;
            }
            else if (e.PropertyName == nameof(HomeViewModel.IsVaultSharePanelOpen))
            {
                // When the host closes the share panel, the local share state is reset. The
                // backing field is written directly, and then its dependent properties are
                // notified.
                if (_homeViewModel is { IsVaultSharePanelOpen: false } && _isSharePanelOpen)
                {
                    _isSharePanelOpen = false;
                    _shareFolderUuid = null;
                    _shareFolderName = null;
                    _activeShares.Clear();
                    SharePanelEmail = string.Empty;
                    // Restores the same 30-minute default that the field starts with.
                    SharePanelExpiryMinutes = 30;
                    SharePanelError = string.Empty;
                    NotifyOfPropertyChange(() => IsSharePanelOpen);
                    NotifyOfPropertyChange(() => HasActiveShares);
                    NotifyOfPropertyChange(() => SharePanelTargetName);
                    CloseItemMenu();
                    CloseFolderMenu();
                }
            }
        }

        private void UnlockVm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores everything except State changes; the comparison is ordinal and
            // case-sensitive.
            if (e == null || !string.Equals(e.PropertyName, nameof(VaultUnlockViewModel.State), StringComparison.Ordinal))
                return;

            if (UnlockVm == null)
                return;

            NotifyOfPropertyChange(() => ShowUnlockScreen);
            NotifyOfPropertyChange(() => ShowMainVault);
            NotifyOfPropertyChange(() => ShowHeaderVaultActions);
            // Entering either onboarding state cancels the pending request to open the dashboard
            // add menu after unlock.
            if (UnlockVm.State == VaultUnlockViewModel.DialogState.OnboardingWelcome
                || UnlockVm.State == VaultUnlockViewModel.DialogState.OnboardingTemplates)
            {
                _pendingDashboardAddMenuAfterUnlock = false;
            }
        }

        /// <summary>
        /// Vault state is refreshed on every activation, not only the first.
        /// </summary>
        protected override Task OnActivatedAsync(CancellationToken cancellationToken)
        {
            RefreshVaultState();
            return base.OnActivatedAsync(cancellationToken);
        }

        private void ApplyFilter()
        {
            var previouslySelectedEntryUuid = _selectedEntry?.Uuid;
            // Stays true from the clear through the selection sync, and is reset before the counts
            // and stats update.
            _isRefreshingEntryCollections = true;
            _filteredEntries.Clear();
            // Both sides are lower-cased and then compared ordinally; an empty query matches every
            // entry. For example, a search of " GitHub " becomes "github" and matches a SiteName
            // of "My GitHub Login".
            var q = (_searchText ?? string.Empty).Trim().ToLower();
            // A null selected type or the All Items type yields null, which turns off the type
            // filter.
            var typeUuid = _selectedType is { IsAll: false } ? _selectedType.Uuid : null;
            foreach (var e in _allEntries)
            {
                if (typeUuid != null && !string.Equals(e.TypeUuid, typeUuid, StringComparison.OrdinalIgnoreCase))
                    continue;
                bool matchesSiteName = (e.SiteName ?? string.Empty).ToLower().IndexOf(q, StringComparison.Ordinal) >= 0;
                bool matchesSecondaryText = (e.SecondaryText ?? string.Empty).ToLower().IndexOf(q, StringComparison.Ordinal) >= 0;
                if (string.IsNullOrEmpty(q) || matchesSiteName || matchesSecondaryText)
                    _filteredEntries.Add(e);
            }
            // The sort saved for this selection is restored before it is applied, so switching
            // categories brings back each category's own order.
            RestoreSortStateForCurrentSelection();
            ApplyActiveSort();
            // Given the uuid captured before the clear, it can re-select the matching entry in the
            // rebuilt list.
            SyncSelectedEntryAfterCollectionRefresh(previouslySelectedEntryUuid);
            _isRefreshingEntryCollections = false;
            SetTotalCount(_filteredEntries.Count);
            IsListEmpty = _filteredEntries.Count == 0;
            RefreshSelectAllState();
            RefreshStats();
        }

        private void SetTotalCount(int value)
        {
            // Negative input clamps to zero. An unchanged value returns early, and a change
            // notifies both TotalCount and EntryCount.
            var normalized = Math.Max(0, value);
            if (_totalCount == normalized)
                return;

            _totalCount = normalized;
            NotifyOfPropertyChange(() => TotalCount);
            NotifyOfPropertyChange(() => EntryCount);
        }

        private static void ReplaceCollectionContents<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            if (target == null)
                return;

            // Materializes items before clearing, so a sequence built from target itself isn't
            // emptied mid-enumeration. A null items argument just clears target.
            var replacement = (items ?? Enumerable.Empty<T>()).ToList();
            target.Clear();
            foreach (var item in replacement)
                target.Add(item);
        }

        /// <summary>
        /// Unlike ApplyFilter, it drops null entries, matches with OrdinalIgnoreCase instead of
        /// lower-casing, and treats a blank typeUuid as no type filter. It reads only its arguments
        /// and returns a new list, leaving the view model's collections untouched.
        /// </summary>
        private List<PasswordEntry> BuildFilteredEntriesSnapshot(
            IEnumerable<PasswordEntry> entries,
            string? searchText,
            string? typeUuid,
            VaultSortColumn sortColumn,
            bool isSortAscending)
        {
            string normalizedQuery = (searchText ?? string.Empty).Trim();
            var filtered = (entries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null)
                .Where(entry => string.IsNullOrWhiteSpace(typeUuid) || string.Equals(entry.TypeUuid, typeUuid, StringComparison.OrdinalIgnoreCase))
                .Where(entry =>
                    string.IsNullOrEmpty(normalizedQuery)
                    || (!string.IsNullOrWhiteSpace(entry.SiteName) && entry.SiteName.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrWhiteSpace(entry.SecondaryText) && entry.SecondaryText.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            // With no sort column, or with zero or one match, the filtered order from the input is
            // returned unchanged.
            if (sortColumn == VaultSortColumn.None || filtered.Count <= 1)
                return filtered;

            // OrderBy is stable, so ties keep their input order. Null names and folders sort as
            // empty strings, so they come first when ascending; for example, null, "bank",
            // "Amazon" becomes null, "Amazon", "bank".
            switch (sortColumn)
            {
                case VaultSortColumn.Title:
                    return isSortAscending
                        ? filtered.OrderBy(entry => entry.SiteName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList()
                        : filtered.OrderByDescending(entry => entry.SiteName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
                case VaultSortColumn.LastUsed:
                    return isSortAscending
                        ? filtered.OrderBy(entry => entry.LastUsedAt).ToList()
                        : filtered.OrderByDescending(entry => entry.LastUsedAt).ToList();
                case VaultSortColumn.LastModified:
                    return isSortAscending
                        ? filtered.OrderBy(entry => entry.UpdatedAt).ToList()
                        : filtered.OrderByDescending(entry => entry.UpdatedAt).ToList();
                case VaultSortColumn.CreatedAt:
                    return isSortAscending
                        ? filtered.OrderBy(entry => entry.CreatedAt).ToList()
                        : filtered.OrderByDescending(entry => entry.CreatedAt).ToList();
                case VaultSortColumn.Folder:
                    return isSortAscending
                        ? filtered.OrderBy(entry => entry.FolderName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList()
                        : filtered.OrderByDescending(entry => entry.FolderName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
                default:
                    return filtered;
            }
        }

        /// <summary>
        /// Installs a precomputed list, skips null entries, and uses the caller's weak and risky
        /// counts instead of recomputing stats.
        /// </summary>
        private void ApplyFilteredEntriesSnapshot(
            IEnumerable<PasswordEntry> filteredEntries,
            string? previouslySelectedEntryUuid,
            int totalCount,
            int weakCount,
            int riskyCount)
        {
            _isRefreshingEntryCollections = true;
            ReplaceCollectionContents(_filteredEntries, (filteredEntries ?? Enumerable.Empty<PasswordEntry>())
                .Where(entry => entry != null));
            // Runs while the refresh flag is still set, matching the order used in ApplyFilter.
            SyncSelectedEntryAfterCollectionRefresh(previouslySelectedEntryUuid);
            _isRefreshingEntryCollections = false;
            IsListEmpty = _filteredEntries.Count == 0;
            RefreshSelectAllState();
            SetTotalCount(_filteredEntries.Count);
            WeakCount = weakCount;
            RiskyCount = riskyCount;
        }

        public void ToggleTitleSort()
        {
            ToggleSort(VaultSortColumn.Title);
        }

        public void ToggleLastUsedSort()
        {
            ToggleSort(VaultSortColumn.LastUsed);
        }

        public void ToggleFolderSort()
        {
            ToggleSort(VaultSortColumn.Folder);
        }

        /// <summary>
        /// Closes the add menu first, so the two dropdowns are never open together from this
        /// action.
        /// </summary>
        public void ToggleSortMenu()
        {
            CloseAddMenu();
            IsSortMenuOpen = !IsSortMenuOpen;
        }

        public void CloseSortMenu()
        {
            IsSortMenuOpen = false;
        }

        /// <summary>
        /// Menu choices set a fixed direction, unlike the header toggles.
        /// </summary>
        public void SortByLastUsed()
        {
            SetSort(VaultSortColumn.LastUsed, isAscending: false);
        }

        public void SortByLastModified()
        {
            SetSort(VaultSortColumn.LastModified, isAscending: false);
        }

        /// <summary>
        /// CreatedAt ascending puts the earliest-created entries first.
        /// </summary>
        public void SortByMostOldest()
        {
            SetSort(VaultSortColumn.CreatedAt, isAscending: true);
        }

        public void SortByNameAscending()
        {
            SetSort(VaultSortColumn.Title, isAscending: true);
        }

        public void SortByNameDescending()
        {
            SetSort(VaultSortColumn.Title, isAscending: false);
        }

        /// <summary>
        /// Clicking the active column flips its direction, while a new column starts at its default
        /// direction. For example, with Title ascending, a Title click makes it descending, and a
        /// LastUsed click then gives LastUsed descending.
        /// </summary>
        private void ToggleSort(VaultSortColumn column)
        {
            if (_activeSortColumn == column)
                _isSortAscending = !_isSortAscending;
            else
            {
                _activeSortColumn = column;
                _isSortAscending = GetDefaultSortAscending(column);
            }

            // The state is saved before sorting, so RestoreSortStateForCurrentSelection in a later
            // ApplyFilter brings it back.
            RememberSortStateForCurrentSelection();
            ApplyActiveSort();
            NotifySortIndicatorChanges();
        }

        /// <summary>
        /// Same steps as ToggleSort, but with an explicit direction, and it also closes the sort
        /// menu.
        /// </summary>
        private void SetSort(VaultSortColumn column, bool isAscending)
        {
            _activeSortColumn = column;
            _isSortAscending = isAscending;
            RememberSortStateForCurrentSelection();
            ApplyActiveSort();
            NotifySortIndicatorChanges();
            CloseSortMenu();
        }

        /// <summary>
        /// Date columns for last use and last modification default to newest first; every other
        /// column, including unknown values, defaults to ascending.
        /// </summary>
        private static bool GetDefaultSortAscending(VaultSortColumn column) => column switch
        {
            VaultSortColumn.LastUsed => false,
            VaultSortColumn.LastModified => false,
            VaultSortColumn.CreatedAt => true,
            VaultSortColumn.None => true,
            VaultSortColumn.Title => true,
            VaultSortColumn.Folder => true,
            _ => true
        };
    }
}
