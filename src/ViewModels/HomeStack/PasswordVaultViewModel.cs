/*
 * Drives the vault tab's lock lifecycle: it decides whether the view shows the unlock screen or
 * the main vault, and it reacts when the vault is unlocked, locked, auto-locked or logged out.
 * Unlocking first resets the selection on the dispatcher, then starts several fire-and-forget
 * loads: the current entries, then item types and folders, then shared sidebar data, plus
 * dashboard and pending add-flow work. Every lock path logs a "vault_locked" activity
 * synchronously, clears VaultSession, and wipes caches and selection through
 * ResetVaultSensitiveState. RefreshVaultState matches the signed-in username against the session
 * identity to choose among these paths. The last helpers decide whether an item type or template
 * can take a generated password, based on its field names, types and hidden flag.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using Obdavex.ApiManager;
using Obdavex.Properties;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.Views.HomeStack;
using Obdavex.Views.HomeStack.OverLayStack;
using NLog;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using Obdavex.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Collections.Concurrent;
using Obdavex.Views.HomeStack;
using static Obdavex.ApiManager.VaultApiCalls;
using WpfClipboard = System.Windows.Clipboard;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        private const int DefaultFreeVaultPasswordLimit = 2;
        private const int DefaultFreeVaultFolderLimit = 0;
        private readonly HomeViewModel _homeViewModel;
        private readonly DispatcherTimer _lastUsedRefreshTimer;
        private bool _pendingGeneratedPasswordRequiresTemplateSelection;
        private bool _restrictTemplatePickerToPasswordCapable;
        private VaultItemTypeDisplay _pendingPostUnlockGeneratedType;
        /// <summary>
        /// Set by BeginDashboardAddPasswordFlow when the vault is still locked. While true,
        /// ShowUnlockScreen stays true even after unlock, until
        /// ConsumePendingDashboardAddMenuAfterUnlockAsync opens the add flow and clears it.
        /// PrepareForNormalVaultOpen and ResetVaultSensitiveState also clear it.
        /// </summary>
        private bool _pendingDashboardAddMenuAfterUnlock;
        /// <summary>
        /// Incremented by ResetVaultSensitiveState, so every lock or reset produces a new value.
        /// </summary>
        private int _selectedEntryOpenVersion;
        private int _detailWarmupScheduleVersion;

        private VaultUnlockViewModel _unlockVm;

        public Style Icon => Application.Current?.TryFindResource("VaultIcon") as Style;

        public string Title => "Password Vault";

        // Kilit ekranı ViewModel'i.
        public VaultUnlockViewModel UnlockVm
        {
            get { return _unlockVm; }
            private set { _unlockVm = value; NotifyOfPropertyChange(() => UnlockVm); }
        }

        private bool _isVaultUnlocked;
        /// <summary>
        /// Makes EnsureVaultUnlockActivityLogged post at most one "vault_unlocked" event per
        /// unlock. ResetVaultSensitiveState clears it.
        /// </summary>
        private bool _hasLoggedCurrentUnlockActivity;

        /// <summary>
        /// True when RefreshVaultState found post-unlock onboarding pending and has already logged
        /// the unlock. OnVaultUnlockedCore checks it so the unlock is not logged twice.
        /// </summary>
        private bool _currentUnlockUsedOnboarding;
        /// <summary>
        /// Both sidebar flags are cleared on every sensitive-state reset, so the next unlock loads
        /// shared data again.
        /// </summary>
        private bool _hasLoadedSharedSidebarData;
        private bool _isLoadingSharedSidebarData;
        private int _ownedActiveItemCount;
        private int _ownedTrashItemCount;
        private bool _hasFamilyVaultCreationAccess;

        private bool _hasResolvedFamilyVaultCreationAccess;

        private bool _isSortMenuOpen;
        private bool _isSelectionMode;
        private int _totalCount;
        private int _weakCount;
        private int _riskyCount;

        private PasswordEntry _selectedEntry;
        private bool _isSettingSelectedEntry;
        private bool _isRefreshingEntryCollections;
        private bool _isDetailDrawerExplicitlyOpen;
        private bool _isSelectedEntryDetailLoading;
        private bool _isSharePanelOpen;
        private bool _isLoadingSecureShareLinks;
        private bool _isCreatingShare;
        private bool _isSecureLinkComposerVisible;

        private bool _isRenamePopupOpen;
        private bool _isRenameProcessing;
        private Func<string, Task> _pendingRenameConfirm;

        private bool _isDeleteConfirmOpen;
        private bool _isDeleteProcessing;
        private bool _isDeleteConfirmInformational;
        private Func<Task> _pendingDeleteConfirm;
        private bool _hasOpenedFollowupDeleteConfirm;

        private bool _isMovePopupOpen;
        private bool _isMoveProcessing;
        private Func<string, Task> _pendingMoveConfirm;

        private bool _isItemMenuOpen;
        private PasswordEntry _activeMenuEntry;
        private bool _isDetailItemMenuOpen;
        private bool _isFolderMenuOpen;
        private FolderDisplay _activeMenuFolder;

        private bool _isPasswordVisible;
        private bool _isAddMode;
        private bool _isLoadingEntries;
        private int _entriesRefreshVersion;
        /// <summary>
        /// 1048576 bytes is 1024 × 1024, that is 1 MiB.
        /// </summary>
        private const long DynamicFileUploadMaxBytes = 1048576L;
        private bool _isAddMenuOpen;
        private bool _isAttachmentImageDragOver;
        private bool _isFolderPickerOpen;
        private bool _isActivityLogOpen;
        private bool _isPasswordHistoryOpen;
        private bool _isSecuredShareOpen;
        private bool _isEditOverlayOpen;
        private VaultItemShareOverlayViewModel _securedShareContent;
        private bool _isDetailHistoryLoading;
        private FolderDisplay _selectedFolderForEditor;

        private List<VaultActivityLog> _activityLogsCache;
        private Task<List<VaultActivityLog>> _activityLogsCacheTask;
        private bool _isLoadingMoreDetailHistory;
        private int _detailHistoryRefreshVersion;
        private int _beginAddFlowVersion;
        private TaskCompletionSource<bool> _editOverlayCloseAnimationCompletionSource;
        private bool _isSaveEntryInProgress;
        private bool _hasAttemptedEntrySave;
        private PasswordVaultDynamicFieldRow _currentInlineEditRow;
        private bool _isTemplatePickerOpen;
        private bool _isTemplatePickerLoading;
        private bool _hasLoadedTemplatePickerCategories;
        private VaultTemplate _activeAddTemplate;
        private bool _activeAddTemplatePrefillsContent;

        private bool _isOnboardingEmbeddedAdd;

        /// <summary>
        /// ShowUnlockScreen, ShowMainVault and ShowHeaderVaultActions are computed from this flag.
        /// The setter raises their notifications so the view switches panels together with it.
        /// </summary>
        public bool IsVaultUnlocked
        {
            get { return _isVaultUnlocked; }
            private set
            {
                _isVaultUnlocked = value;
                NotifyOfPropertyChange(() => IsVaultUnlocked);
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
                NotifyOfPropertyChange(() => ShowHeaderVaultActions);
            }
        }

        /// <summary>
        /// Checked in priority order. A pending dashboard add flow wins first, then an unlock
        /// dialog sitting on either onboarding state, and only then the plain locked flag. So the
        /// vault can be unlocked while this still returns true.
        /// </summary>
        public bool ShowUnlockScreen
        {
            get
            {
                if (_pendingDashboardAddMenuAfterUnlock)
                    return true;
                if (_unlockVm != null
                    && (_unlockVm.State == VaultUnlockViewModel.DialogState.OnboardingWelcome
                        || _unlockVm.State == VaultUnlockViewModel.DialogState.OnboardingTemplates))
                    return true;
                return !_isVaultUnlocked;
            }
        }

        public bool ShowMainVault => !ShowUnlockScreen;

        /// <summary>
        /// During onboarding the header actions appear only if VaultSession itself is already
        /// unlocked. An onboarding state alone is not enough.
        /// </summary>
        public bool ShowHeaderVaultActions
        {
            get
            {
                if (_isVaultUnlocked)
                    return true;
                if (!VaultSession.IsUnlocked || _unlockVm == null)
                    return false;
                return _unlockVm.State == VaultUnlockViewModel.DialogState.OnboardingWelcome
                    || _unlockVm.State == VaultUnlockViewModel.DialogState.OnboardingTemplates;
            }
        }

        /// <summary>
        /// Unlock entry point that also records the unlock activity. RefreshVaultState calls the
        /// core method with false instead, when it restores an existing session.
        /// </summary>
        private void OnVaultUnlocked()
        {
            OnVaultUnlockedCore(true);
        }

        /// <summary>
        /// Resets the navigation to All Items on the UI thread. On a first unlock it also drops the
        /// cached list for the current key, so the entries load again. It then starts the
        /// post-unlock loads without awaiting them.
        /// </summary>
        private void OnVaultUnlockedCore(bool logActivity)
        {
            // Read before the dispatcher block changes it. Several steps below run only on the
            // transition from locked to unlocked.
            bool wasAlreadyUnlocked = IsVaultUnlocked;
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsVaultUnlocked = true;
                // Records which account's data is loaded. RefreshVaultState compares it with the
                // current login and wipes everything when the two differ.
                _loadedVaultUsername = (Settings.Default.Username ?? string.Empty).Trim();
                SetPasswordGeneratorListOpen(false);
                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                IsTrashSelected = false;
                CurrentCategoryTitle = "All Items";
                // Written to the backing field, not through SelectedType, so the type states and
                // the change notification are raised by hand on the next two lines.
                _selectedType = _itemTypes.FirstOrDefault(type => type != null && type.IsAll);
                UpdateTypeSelectionStates();
                NotifyOfPropertyChange(() => SelectedType);
                // When the vault was already unlocked, the existing entry list state is kept.
                if (!wasAlreadyUnlocked)
                    ResetEntryListState();
            });

            // When this unlock came through onboarding, RefreshVaultState has already logged it.
            if (logActivity && !_currentUnlockUsedOnboarding)
                EnsureVaultUnlockActivityLogged();

            _homeViewModel?.NotifyVaultLockStateChanged();

            string cacheKey = GetEntryCacheKey();
            // A blank cache key skips this. Otherwise the stale list is evicted and the key is
            // marked to show a loading state.
            if (!wasAlreadyUnlocked && !string.IsNullOrWhiteSpace(cacheKey))
            {
                _entryCache.Remove(cacheKey);
                _forceLoadingEntryKeys.Add(cacheKey);
            }

            // None of these five calls are awaited. They start together, and the caller returns
            // before any of them finishes.
            RefreshDashboardEntriesAfterUnlockAsync();
            LoadEntriesThenWarmUnlockCachesAsync();
            EnsureSharedSidebarDataLoadedAsync();
            ConsumePendingDashboardAddMenuAfterUnlockAsync();
            ConsumePendingGeneratedPasswordAddAfterUnlockAsync();
        }

        /// <summary>
        /// Errors from LoadEntriesAsync are swallowed on purpose, so the deferred metadata load
        /// still starts when the entry load fails.
        /// </summary>
        private async Task LoadEntriesThenWarmUnlockCachesAsync()
        {
            try
            {
                await LoadEntriesAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            _ = LoadDeferredUnlockMetadataAsync();
        }

        /// <summary>
        /// Waits 120 ms, then loads item types and folders in parallel. After another 180 ms it
        /// requests the shared sidebar data. So metadata loading begins at least 120 ms after the
        /// entries finish, and sidebar loading at least 300 ms after. Any failure is swallowed.
        /// </summary>
        private async Task LoadDeferredUnlockMetadataAsync()
        {
            try
            {
                await Task.Delay(120).ConfigureAwait(false);
                await Task.WhenAll(LoadItemTypesAsync(), LoadFoldersAsync(false)).ConfigureAwait(false);
                await Task.Delay(180).ConfigureAwait(false);
                _ = EnsureSharedSidebarDataLoadedAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The dashboard always needs the full "all" list, whatever folder or type is selected.
        /// </summary>
        private async Task RefreshDashboardEntriesAfterUnlockAsync()
        {
            try
            {
                // The key is the vault cache scope followed by "all". The comparison ignores case,
                // so it matches the active key however it is cased.
                string allItemsCacheKey = GetCurrentVaultCacheScope() + "all";
                bool isAllItemsSelectionActive = string.Equals(GetEntryCacheKey(), allItemsCacheKey, StringComparison.OrdinalIgnoreCase);
                // A cached full list is pushed to the dashboard on the UI thread, and no request
                // is made.
                if (_entryCache.TryGetValue(allItemsCacheKey, out List<PasswordEntry> cachedEntries))
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => { UpdateDashboardAllEntries(cachedEntries); });
                    return;
                }
                // The server is called only when nothing is cached and the active selection is not
                // All Items. When All Items is active, the server refresh is skipped.
                if (isAllItemsSelectionActive)
                    return;
                await RefreshEntriesFromServerAsync(allItemsCacheKey, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the trash cache ahead of time. Any failed, unsuccessful or empty-data response
        /// leaves the cache untouched.
        /// </summary>
        private async Task WarmupTrashCacheAsync()
        {
            try
            {
                VaultItemListResponse resp = await VaultApiCalls.VaultGetTrashAsync().ConfigureAwait(false);
                if (resp == null || !resp.Success || resp.Data == null)
                    return;

                List<VaultItem> items = resp.Data.Where(i => i != null).ToList();
                // An empty trash stores an empty list and a zero owned count directly. No mapping
                // is done and the dispatcher is not needed.
                if (items.Count == 0)
                {
                    _entryCache[GetCurrentVaultCacheScope() + "trash"] = new List<PasswordEntry>();
                    SetOwnedTrashItemCount(Enumerable.Empty<PasswordEntry>());
                    return;
                }

                // Mapping runs on the UI thread with _isTrashSelected forced to true. Anything
                // that reads the flag during MapEntry therefore sees trash context. The finally
                // block restores the real selection even if mapping throws.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    bool previousTrashSelected = _isTrashSelected;
                    _isTrashSelected = true;
                    try
                    {
                        List<PasswordEntry> entries = items.Select(i => MapEntry(i, false, false, null)).ToList();
                        _entryCache[GetCurrentVaultCacheScope() + "trash"] = entries;
                        SetOwnedTrashItemCount(entries);
                    }
                    finally
                    {
                        _isTrashSelected = previousTrashSelected;
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when the home view model or its server tab is missing.
        /// </summary>
        private void OnBackToVpnRequested()
        {
            ServerViewModel serverTab = _homeViewModel?.ServerTab;
            if (serverTab == null)
                return;
            _homeViewModel.OpenPrimaryTab(serverTab);
        }

        /// <summary>
        /// Has three outcomes. If the vault is unlocked, or an onboarding session is pending for
        /// the current user, the add-password onboarding opens now. If an unlock is in progress,
        /// the view is only refreshed. Otherwise the flow is queued behind the unlock and the
        /// master-password prompt is prepared.
        /// </summary>
        public void BeginDashboardAddPasswordFlow()
        {
            _homeViewModel?.OpenPrimaryTab(this);
            // This checks for an onboarding step still pending for a session that matches the
            // signed-in user.
            bool hasPendingOnboardingSession = UnlockVm != null
                && UnlockVm.HasPendingPostUnlockOnboarding()
                && UnlockVm.HasMatchingUnlockedSession();

            if (IsVaultUnlocked || hasPendingOnboardingSession)
            {
                _pendingDashboardAddMenuAfterUnlock = false;
                OpenDashboardAddPasswordOnboarding();
            }
            else if (!IsVaultUnlocked && UnlockVm != null && UnlockVm.IsBusy)
            {
                // An unlock is already running, so nothing is queued. Only the visibility bindings
                // are refreshed.
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
                NotifyOfPropertyChange(() => ShowHeaderVaultActions);
            }
            else
            {
                _pendingDashboardAddMenuAfterUnlock = true;
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
                if (UnlockVm != null)
                {
                    // Re-checks IsBusy so an unlock that is already running is not reset.
                    if (UnlockVm.IsBusy)
                        return;
                    UnlockVm.PrepareForImmediateMasterPasswordPrompt();
                }
            }
        }

        /// <summary>
        /// Runs once after unlock. It returns at once unless BeginDashboardAddPasswordFlow queued a
        /// request.
        /// </summary>
        private async Task ConsumePendingDashboardAddMenuAfterUnlockAsync()
        {
            if (!_pendingDashboardAddMenuAfterUnlock)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OpenDashboardAddPasswordOnboarding();
                // Cleared after the onboarding opens, so ShowUnlockScreen hands off without
                // briefly showing the main vault.
                _pendingDashboardAddMenuAfterUnlock = false;
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
            });
        }

        /// <summary>
        /// Closes the menus and drawer and selects All Items. It then moves the unlock dialog to
        /// its onboarding templates state, which keeps ShowUnlockScreen true.
        /// </summary>
        private void OpenDashboardAddPasswordOnboarding()
        {
            SetPasswordGeneratorListOpen(false);
            CloseFolderMenu();
            CloseItemMenu();
            ForceCloseDrawer();
            IsPasswordHistoryOpen = false;

            // If the item types are loaded, selecting the All type performs the navigation reset.
            // Otherwise the same fields are reset one by one.
            VaultItemTypeDisplay allType = _itemTypes.FirstOrDefault(type => type != null && type.IsAll);
            if (allType != null)
            {
                SelectedType = allType;
            }
            else
            {
                IsTrashSelected = false;
                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                CurrentCategoryTitle = "All Items";
            }

            if (UnlockVm != null)
                UnlockVm.GoToOnboardingTemplates();

            NotifyOfPropertyChange(() => ShowUnlockScreen);
            NotifyOfPropertyChange(() => ShowMainVault);
            NotifyOfPropertyChange(() => ShowHeaderVaultActions);
        }

        /// <summary>
        /// Clears the search. Then either leaves transient onboarding for the vault, leaves an
        /// unlock that is already running alone, or drops a queued add flow and prepares the
        /// master-password prompt.
        /// </summary>
        public void PrepareForNormalVaultOpen()
        {
            if (!string.IsNullOrEmpty(SearchText))
                SearchText = string.Empty;

            if (UnlockVm != null && IsVaultUnlocked
                && (UnlockVm.State == VaultUnlockViewModel.DialogState.OnboardingWelcome
                    || UnlockVm.State == VaultUnlockViewModel.DialogState.OnboardingTemplates))
            {
                UnlockVm.DismissTransientOnboardingToVault();
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
                NotifyOfPropertyChange(() => ShowHeaderVaultActions);
            }
            else if (!IsVaultUnlocked && UnlockVm != null && UnlockVm.IsBusy)
            {
                NotifyOfPropertyChange(() => ShowUnlockScreen);
                NotifyOfPropertyChange(() => ShowMainVault);
                NotifyOfPropertyChange(() => ShowHeaderVaultActions);
            }
            else
            {
                _pendingDashboardAddMenuAfterUnlock = false;
                if (!IsVaultUnlocked && UnlockVm != null)
                {
                    UnlockVm.PrepareForImmediateMasterPasswordPrompt();
                    NotifyOfPropertyChange(() => ShowUnlockScreen);
                    NotifyOfPropertyChange(() => ShowMainVault);
                    NotifyOfPropertyChange(() => ShowHeaderVaultActions);
                }
            }
        }

        /// <summary>
        /// Prepares the state before switching tabs, so the tab opens with the right panel already
        /// chosen.
        /// </summary>
        public void OpenPasswordVaultNormally()
        {
            PrepareForNormalVaultOpen();
            _homeViewModel?.OpenPrimaryTab(this);
        }

        /// <summary>
        /// Same navigation reset as OpenDashboardAddPasswordOnboarding, but it ends by opening the
        /// add menu, not the onboarding templates.
        /// </summary>
        private void OpenDashboardAddMenu()
        {
            SetPasswordGeneratorListOpen(false);
            CloseFolderMenu();
            CloseItemMenu();
            ForceCloseDrawer();
            IsPasswordHistoryOpen = false;

            VaultItemTypeDisplay allType = _itemTypes.FirstOrDefault(type => type != null && type.IsAll);
            if (allType != null)
            {
                SelectedType = allType;
            }
            else
            {
                IsTrashSelected = false;
                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                CurrentCategoryTitle = "All Items";
            }

            IsAddMenuOpen = true;
        }

        /// <summary>
        /// Logs the lock when either the session or this view model thinks it is unlocked. Unlike
        /// the lock paths below, it does not call EnsureChecked on the unlock dialog.
        /// </summary>
        public void NotifyLoggedOut()
        {
            if (VaultSession.IsUnlocked || IsVaultUnlocked)
                LogVaultSessionActivitySync("vault_locked", "Vault locked");
            if (VaultSession.IsUnlocked)
                VaultSession.Clear();
            ResetVaultSensitiveState();
            if (UnlockVm != null)
                UnlockVm.ResetForLockedEntry();
            _homeViewModel?.NotifyVaultLockStateChanged();
        }

        /// <summary>
        /// Returns early when nothing is unlocked, so no duplicate lock event is logged. The only
        /// difference from LockVault is the activity description.
        /// </summary>
        public void AutoLockDueToInactivity()
        {
            if (!VaultSession.IsUnlocked && !IsVaultUnlocked)
                return;
            // The log call comes before VaultSession.Clear in every lock path.
            LogVaultSessionActivitySync("vault_locked", "Due to inactivity");
            if (VaultSession.IsUnlocked)
                VaultSession.Clear();
            ResetVaultSensitiveState();
            if (UnlockVm != null)
            {
                UnlockVm.ResetForLockedEntry();
                UnlockVm.EnsureChecked();
            }
            _homeViewModel?.NotifyVaultLockStateChanged();
        }

        public void LockVault()
        {
            if (!VaultSession.IsUnlocked && !IsVaultUnlocked)
                return;
            LogVaultSessionActivitySync("vault_locked", "Vault locked");
            if (VaultSession.IsUnlocked)
                VaultSession.Clear();
            ResetVaultSensitiveState();
            if (UnlockVm != null)
            {
                UnlockVm.ResetForLockedEntry();
                UnlockVm.EnsureChecked();
            }
            _homeViewModel?.NotifyVaultLockStateChanged();
        }

        /// <summary>
        /// Wipes everything loaded for the current account: caches, collections, counts, selection,
        /// search, menus, popups and edit fields. It also raises change notifications for the bound
        /// collections.
        /// </summary>
        private void ResetVaultSensitiveState()
        {
            // Gives the selected-entry open counter a new value on every reset.
            _selectedEntryOpenVersion++;
            ForceCloseDrawer();
            _pendingDashboardAddMenuAfterUnlock = false;
            InvalidateEntryCache();
            _itemTypeDetailCache.Clear();
            _detailHistoryCache.Clear();
            _checkedEntryUuidsBySelection.Clear();
            _sortStateBySelection.Clear();
            _loadedVaultUsername = string.Empty;
            _itemTypes.Clear();
            _folders.Clear();
            _sharedWithMe.Clear();
            _allEntries.Clear();
            _dashboardAllEntries.Clear();
            _filteredEntries.Clear();
            _hasLoadedSharedSidebarData = false;
            _isLoadingSharedSidebarData = false;
            SharedByMeCount = 0;
            SharedOnMeCount = 0;
            SecureLinksCount = 0;
            NotifyOfPropertyChange(() => DashboardAllItemsCount);
            // Set on the backing field, so the SelectedType setter's side effects do not run
            // during the reset.
            _selectedType = null;
            SelectedFolder = null;
            SelectedSharedFolder = null;
            CurrentSharedView = SharedViewMode.None;
            CurrentCategoryTitle = "All Items";
            IsTrashSelected = false;
            SearchText = string.Empty;
            SetPasswordGeneratorListOpen(false);
            CloseAddMenu();
            CloseFolderMenu();
            CloseItemMenu();
            ClearCheckedEntries();
            ResetDeleteConfirmUi();
            IsDeleteConfirmOpen = false;
            ResetRenamePopupUi();
            IsRenamePopupOpen = false;
            ClearEditFields();
            ResetEntryListState();
            NotifyOfPropertyChange(() => ItemTypes);
            NotifyOfPropertyChange(() => AddMenuItemTypes);
            NotifyOfPropertyChange(() => Folders);
            NotifyOfPropertyChange(() => SharedWithMe);
            NotifyOfPropertyChange(() => HasFolders);
            NotifyOfPropertyChange(() => HasSharedWithMe);
            // Lowered only after the collections are emptied, so the view switching to the unlock
            // screen finds no leftover data.
            if (IsVaultUnlocked)
                IsVaultUnlocked = false;
            // Cleared last, so the next unlock logs its activity again.
            _hasLoggedCurrentUnlockActivity = false;
            _currentUnlockUsedOnboarding = false;
        }

        /// <summary>
        /// Brings this view model in line with the login settings and VaultSession. A logged-out
        /// app goes through NotifyLoggedOut. A changed account wipes its data first. A session for
        /// the current user either waits in onboarding or unlocks silently. Any other session is
        /// cleared and the unlock dialog is reset.
        /// </summary>
        private void RefreshVaultState()
        {
            if (!Settings.Default.isLoggedIn)
            {
                NotifyLoggedOut();
                return;
            }

            string currentUsername = (Settings.Default.Username ?? string.Empty).Trim();
            string sessionUsername = (VaultSession.IdentityUsername ?? string.Empty).Trim();

            // Skipped when no account data has been loaded yet, which is the case when
            // _loadedVaultUsername is empty.
            if (!string.IsNullOrWhiteSpace(_loadedVaultUsername)
                && !string.Equals(currentUsername, _loadedVaultUsername, StringComparison.OrdinalIgnoreCase))
            {
                if (VaultSession.IsUnlocked)
                    VaultSession.Clear();
                ResetVaultSensitiveState();
            }

            // Both names are trimmed and compared ignoring case. For example, "Alice " in Settings
            // and "alice" in the session count as the same user.
            bool hasMatchingSession = VaultSession.IsUnlocked
                && string.Equals(currentUsername, sessionUsername, StringComparison.OrdinalIgnoreCase);

            if (hasMatchingSession)
            {
                // With onboarding pending, the unlock is logged now and the main vault stays
                // hidden. OnVaultUnlockedCore will then skip logging because of
                // _currentUnlockUsedOnboarding.
                if (UnlockVm != null && UnlockVm.HasPendingPostUnlockOnboarding())
                {
                    _currentUnlockUsedOnboarding = true;
                    EnsureVaultUnlockActivityLogged();
                    if (IsVaultUnlocked)
                        IsVaultUnlocked = false;
                }
                else if (!IsVaultUnlocked)
                {
                    // A valid session is restored without a second "vault_unlocked" event.
                    OnVaultUnlockedCore(false);
                }
            }
            else
            {
                if (VaultSession.IsUnlocked)
                    VaultSession.Clear();
                if (IsVaultUnlocked)
                    IsVaultUnlocked = false;
                _currentUnlockUsedOnboarding = false;
                if (UnlockVm != null)
                {
                    UnlockVm.ResetForLockedEntry();
                    UnlockVm.EnsureChecked();
                }
            }
        }

        /// <summary>
        /// Starts the async log without awaiting it. The catch here sees only exceptions thrown
        /// before the first await. The async method catches the rest itself.
        /// </summary>
        private void LogVaultSessionActivity(string eventKey, string description)
        {
            try
            {
                LogVaultActivityAndNotifyAsync(new VaultLogActivityRequest
                {
                    Event = eventKey,
                    Description = description,
                    Category = "vault",
                    Severity = "info"
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs one "vault_unlocked" event per unlock, guarded by _hasLoggedCurrentUnlockActivity.
        /// </summary>
        private void EnsureVaultUnlockActivityLogged()
        {
            if (_hasLoggedCurrentUnlockActivity)
                return;
            _hasLoggedCurrentUnlockActivity = true;
            LogVaultSessionActivity("vault_unlocked", "Vault unlocked successfully");
        }

        /// <summary>
        /// The activity cache is dropped and the home view model notified only after the API call
        /// completes. If the call throws, both steps are skipped.
        /// </summary>
        private async Task LogVaultActivityAndNotifyAsync(VaultLogActivityRequest request)
        {
            try
            {
                await VaultApiCalls.VaultLogActivityAsync(request).ConfigureAwait(false);
                InvalidateActivityLogCache();
                _homeViewModel?.NotifyVaultActivityCreated();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocking variant used by the lock paths, with the value 4000 passed to
        /// VaultLogActivitySync. The home view model is notified only if that call returns without
        /// throwing.
        /// </summary>
        private void LogVaultSessionActivitySync(string eventKey, string description)
        {
            try
            {
                VaultApiCalls.VaultLogActivitySync(new VaultLogActivityRequest
                {
                    Event = eventKey,
                    Description = description,
                    Category = "vault",
                    Severity = "info"
                }, 4000);
                _homeViewModel?.NotifyVaultActivityCreated();
            }
            catch (Exception)
            {
            }
        }

        public ObservableCollection<VaultItemTypeDisplay> ItemTypes
        {
            get { return _itemTypes; }
            private set { _itemTypes = value; NotifyOfPropertyChange(() => ItemTypes); }
        }

        /// <summary>
        /// Takes at most the first five real types in list order, leaving out the All entry and the
        /// template menu entry.
        /// </summary>
        public IEnumerable<VaultItemTypeDisplay> QuickAccessItemTypes =>
            _itemTypes.Where(type => type != null && !type.IsAll && !type.IsTemplateMenuEntry).Take(5);

        public bool HasGeneratedPasswordAddMenuItems => GeneratedPasswordAddMenuItemTypes.Any();

        /// <summary>
        /// Only looks at template categories already loaded into the picker. It is false before
        /// those categories load.
        /// </summary>
        private bool HasPasswordCapableTemplatesCached =>
            _templatePickerCategories.Any(category => category != null
                && category.Templates.Any(template => TemplateSupportsGeneratedPassword(template?.Template)));

        /// <summary>
        /// Returns false for the All type, a type without a UUID, and any type whose detail is not
        /// yet in _itemTypeDetailCache. A type can therefore report no support until its fields are
        /// cached.
        /// </summary>
        private bool TypeSupportsGeneratedPassword(VaultItemTypeDisplay type)
        {
            if (type == null || type.IsAll || string.IsNullOrWhiteSpace(type.Uuid))
                return false;
            if (!_itemTypeDetailCache.TryGetValue(type.Uuid, out VaultItemType itemType))
                return false;
            return SupportsGeneratedPassword(itemType?.Fields);
        }

        /// <summary>
        /// Null fields count as an empty sequence, which gives false.
        /// </summary>
        private static bool SupportsGeneratedPassword(IEnumerable<VaultItemTypeField> fields)
        {
            return (fields ?? Enumerable.Empty<VaultItemTypeField>()).Any(FieldSupportsGeneratedPassword);
        }

        /// <summary>
        /// A field marked hidden "yes" (any case) qualifies at once. Otherwise the lowercased
        /// "name|type" string is checked for "password", "passcode" or "pin" as plain substrings.
        /// For example, Name "Card PIN" with Type "text" gives "card pin|text", which matches.
        /// "Shipping" also matches, because it contains "pin".
        /// </summary>
        private static bool FieldSupportsGeneratedPassword(VaultItemTypeField field)
        {
            if (field == null)
                return false;
            if (string.Equals(field.Hidden, "yes", StringComparison.OrdinalIgnoreCase))
                return true;

            string descriptor = ((field.Name ?? string.Empty) + "|" + (field.Type ?? string.Empty)).ToLowerInvariant();
            return descriptor.IndexOf("password", StringComparison.Ordinal) >= 0
                || descriptor.IndexOf("passcode", StringComparison.Ordinal) >= 0
                || descriptor.IndexOf("pin", StringComparison.Ordinal) >= 0;
        }
    }
}
