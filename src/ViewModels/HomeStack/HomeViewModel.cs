/*
 * Runs the home screen as a Caliburn conductor over the primary tabs, and can also swap secondary
 * pages into the main content area. Around that content it drives a mode-based side panel, an
 * optional settings child panel inside it, and a modal overlay that can close with an animation. A
 * combined VPN-server and vault-entry search rebuilds its results whenever the query, the scope,
 * the server list, the vault entries or the vault lock state change. Each Open method for a
 * secondary page records what it replaced, so the matching Close method can return there, falling
 * back to the default tab. The activity log fetches pages from the vault API, keeps the raw logs
 * plus grouped caches, and turns each day's logs into per-item cards whose titles and icons come
 * from the event text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.Model;
using Obdavex.Properties;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.ViewModels.HomeStack.ServerStack;
using Obdavex.ViewModels.HomeStack.SettingsStack;
using Microsoft.Win32;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBox = System.Windows.MessageBox;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// Items holds every injected tab, and ActiveItem is the one Caliburn treats as active.
    /// MainContent is tracked separately, so it can show pages that are not in Items, such as
    /// support or billing, while the last primary tab stays active.
    /// </summary>
    public class HomeViewModel : Conductor<IMainScreenTabItem>.Collection.OneActive
    {
        /// <summary>
        /// Kept apart from the list because an empty cached list is a valid result. This flag is
        /// what separates "cached, no members" from "never cached".
        /// </summary>
        private bool _hasCachedVaultFamilyMembers;

        /// <summary>
        /// SidePanelMode holds one of these strings, and every Is…PanelOpen flag is an ordinal
        /// string comparison against it. A new mode needs a constant here, a flag, and an entry in
        /// SidePanelMode's notification list.
        /// </summary>
        private const string SidePanelNone = "None";
        private const string SidePanelSettings = "Settings";
        /// <summary>
        /// This value also serves as the fallback label "Activity" for empty item types, titles,
        /// card headers and day labels in the activity log code further down.
        /// </summary>
        private const string SidePanelActivity = "Activity";
        private const string SidePanelAccount = "Account";
        private const string SidePanelProfile = "Profile";
        private const string SidePanelVaultAdd = "VaultAdd";
        private const string SidePanelVaultShare = "VaultShare";
        /// <summary>
        /// Child-panel modes only count while the Settings side panel is open, because SetSidePanel
        /// clears the child panel for any other mode.
        /// </summary>
        private const string SettingsChildPanelNone = "None";
        private const string SettingsChildPanelChangeMasterPassword = "ChangeMasterPassword";
        private const string SettingsChildPanelRecoveryCode = "RecoveryCode";
        private const string SettingsChildPanelImportItems = "ImportItems";
        /// <summary>
        /// Caps the remembered VPN picks shown when the query is empty. Results for a typed VPN
        /// query use their own literal cap of five.
        /// </summary>
        private const int MaxRecentVpnSearches = 3;
        /// <summary>
        /// Used twice: it caps the remembered vault picks and also the number of matches shown for
        /// a typed vault query.
        /// </summary>
        private const int MaxRecentVaultSearches = 5;
        /// <summary>
        /// The collection the search handler is attached to right now. It is kept so the handler
        /// can be detached when the server tab replaces its Servers collection.
        /// </summary>
        private ObservableCollection<ServerItemViewModel> _subscribedServerSearchCollection;
        /// <summary>
        /// Created once and reused, so the -= in AttachServerCollectionSubscription removes the
        /// same delegate instance that += added.
        /// </summary>
        private NotifyCollectionChangedEventHandler _serverSearchCollectionChangedHandler;
        /// <summary>
        /// The grouped view the activity panel binds to. It is replaced in full by
        /// ShowActivityEntries and never edited in place.
        /// </summary>
        public ObservableCollection<ActivityLogDayGroup> ActivityLogEntries { get; } = new ObservableCollection<ActivityLogDayGroup>();
        /// <summary>
        /// Day groups built from every raw log loaded so far, which can be one page, several pages
        /// after scrolling, or all pages when a date filter forced a full load.
        /// </summary>
        private readonly List<ActivityLogDayGroup> _activityLogCache = new List<ActivityLogDayGroup>();
        /// <summary>
        /// Day groups from the first page only. CloseSidePanel and the locked-vault path fall back
        /// to it.
        /// </summary>
        private readonly List<ActivityLogDayGroup> _activityLogInitialCache = new List<ActivityLogDayGroup>();
        /// <summary>
        /// Raw logs behind the current view. Filtering and regrouping always start from this list,
        /// never from the grouped caches.
        /// </summary>
        private readonly List<VaultActivityLog> _loadedActivityLogs = new List<VaultActivityLog>();
        /// <summary>
        /// Guards only the debounce flag and the needs-refresh check inside the scheduled task. The
        /// API call itself runs outside the lock.
        /// </summary>
        private readonly object _activityLogRefreshScheduleLock = new object();
        private readonly List<string> _recentServerSearchIds = new List<string>();
        private readonly List<string> _recentVaultSearchUuids = new List<string>();
        private bool _isActivityLogLoading;
        /// <summary>
        /// Incremented at the start of every full refresh. Loads that are still running compare
        /// their snapshot against it and drop their results once a newer refresh has begun.
        /// </summary>
        private int _activityLogRefreshVersion;
        /// <summary>
        /// Page counters from the API metadata. A value of 0 means nothing is loaded, and
        /// LoadMoreActivityLogsIfNeeded stops when the current page reaches the last page.
        /// </summary>
        private int _activityLogCurrentPage;
        private int _activityLogLastPage;
        private bool _isLoadingMoreActivityLogs;
        private bool _activityLogNeedsRefresh;
        private bool _activityLogRefreshScheduled;
        private bool _isActivityLogDateFilterOpen;
        private DateTime? _activityLogFilterStartDate;
        private DateTime? _activityLogFilterEndDate;
        /// <summary>
        /// The first click of a two-click date-range selection, waiting for its second click.
        /// </summary>
        private DateTime? _activityLogPendingStartDate;
        private IMainScreenTabItem _selectedTab;
        private IMainScreenTabItem _selectedNavigationItem;
        private IReadOnlyList<VaultFamilyMember> _cachedVaultFamilyMembers = Array.Empty<VaultFamilyMember>();
        private SettingsViewModel _settingsTab;
        private SupportCenterViewModel _supportPage;
        private SubscriptionBillingViewModel _subscriptionBillingPage;
        private PasswordVaultFamilyShareViewModel _passwordVaultFamilySharePage;
        private VpnSubscriptionDetailViewModel _vpnSubscriptionPage;
        private BillingInvoiceViewModel _billingInvoicePage;
        private PasswordGeneratorViewModel _passwordGeneratorPage;
        public ObservableCollection<IMainScreenTabItem> Tabs { get; set; }
        /// <summary>
        /// Set while one extra page is being fetched, so scroll events that fire in a burst don't
        /// start overlapping page loads.
        /// </summary>
        public bool IsLoadingMoreActivityLogs
        {
            get => _isLoadingMoreActivityLogs;
            private set
            {
                if (_isLoadingMoreActivityLogs == value) return;
                _isLoadingMoreActivityLogs = value;
                NotifyOfPropertyChange(() => IsLoadingMoreActivityLogs);
            }
        }
        /// <summary>
        /// Has no equality check, so assigning the same tab still raises a change notification.
        /// </summary>
        public IMainScreenTabItem SelectedTab
        {
            get => _selectedTab;
            set
            {
                _selectedTab = value;
                NotifyOfPropertyChange(() => SelectedTab);
            }
        }
        /// <summary>
        /// A plain auto-property with no notification. The navigation methods keep it in sync with
        /// Items.IndexOf of the tab being shown.
        /// </summary>
        public int SelectedIndex { get; set; }
        /// <summary>
        /// The setter is what bindings use, so a user's pick from the navigation list both
        /// highlights the item and switches to it. Internal code calls SetSelectedNavigationItem
        /// with applySelection false to move only the highlight.
        /// </summary>
        public IMainScreenTabItem SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            set => SetSelectedNavigationItem(value, applySelection: true);
        }

        private object _mainContent;

        /// <summary>
        /// Almost every page flag is computed from this value, so the setter raises all of them at
        /// once. Assigning the same reference does nothing, which means re-showing the current page
        /// raises no notifications.
        /// </summary>
        public object MainContent
        {
            get => _mainContent;
            private set
            {
                if (_mainContent == value) return;

                _mainContent = value;
                NotifyOfPropertyChange(() => MainContent);
                NotifyOfPropertyChange(() => DynamicMainContent);
                NotifyOfPropertyChange(() => CurrentPageTitle);
                NotifyOfPropertyChange(() => IsDashboardActive);
                NotifyOfPropertyChange(() => IsServerActive);
                NotifyOfPropertyChange(() => IsPasswordVaultActive);
                NotifyOfPropertyChange(() => IsSupportPageActive);
                NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
                NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
                NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
                NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
                NotifyOfPropertyChange(() => IsPrimaryTabActive);
                NotifyOfPropertyChange(() => IsDynamicMainContentActive);
                NotifyOfPropertyChange(() => ShowGenericDynamicMainContent);
                NotifyOfPropertyChange(() => IsPasswordGeneratorPageActive);
                NotifyOfPropertyChange(() => ShowPasswordVaultHeaderSearch);
            }
        }

        private bool _isOverlayVisible;

        /// <summary>
        /// Stays true during an animated hide until CompleteHideOverlay runs, so the view keeps the
        /// overlay visible while its fade plays.
        /// </summary>
        public bool IsOverlayVisible
        {
            get => _isOverlayVisible;
            set
            {
                if (_isOverlayVisible == value) return;

                _isOverlayVisible = value;
                NotifyOfPropertyChange(() => IsOverlayVisible);
            }
        }

        private bool _isStatusOverlay;

        /// <summary>
        /// Recomputed on every ShowOverlay from the content type, so a flag from an earlier overlay
        /// never carries over.
        /// </summary>
        public bool IsStatusOverlay
        {
            get => _isStatusOverlay;
            set
            {
                if (_isStatusOverlay == value) return;

                _isStatusOverlay = value;
                NotifyOfPropertyChange(() => IsStatusOverlay);
            }
        }

        private bool _isRightOverlay;

        public bool IsRightOverlay
        {
            get => _isRightOverlay;
            set
            {
                if (_isRightOverlay == value) return;

                _isRightOverlay = value;
                NotifyOfPropertyChange(() => IsRightOverlay);
            }
        }

        private object _overlayContent;

        /// <summary>
        /// Changing the content also re-raises CanDismissOverlayOnBackdrop, because that flag
        /// depends only on the type of this object.
        /// </summary>
        public object OverlayContent
        {
            get => _overlayContent;
            set
            {
                if (_overlayContent == value) return;
                _overlayContent = value;
                NotifyOfPropertyChange(() => OverlayContent);
                NotifyOfPropertyChange(() => CanDismissOverlayOnBackdrop);
            }
        }

        /// <summary>
        /// Rules are checked in order: no content gives false, the internet-status overlay gives
        /// true, the delete-account, ticket-done and thanks overlays give false, and any other
        /// content gives true.
        /// </summary>
        public bool CanDismissOverlayOnBackdrop
        {
            get
            {
                if (OverlayContent == null)
                    return false;

                if (OverlayContent is InternetStatusViewModel)
                    return true;

                if (OverlayContent is DeleteAccountPopUpViewModel ||
                    OverlayContent is SupportTicketDoneViewModel ||
                    OverlayContent is ThanksViewModel)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// True from the start of an animated hide until CompleteHideOverlay or a new ShowOverlay.
        /// While it is set, repeated HideOverlay calls return early and don't start a second
        /// animation.
        /// </summary>
        private bool _isOverlayHidePending = false;

        /// <summary>
        /// When this has a subscriber, HideOverlay awaits it before clearing the overlay. With no
        /// subscriber, the overlay is cleared at once.
        /// </summary>
        public event Func<Task> OverlayCloseRequested;
        /// <summary>
        /// RequestCloseSettingsChildPanel only raises this event and leaves the closing to the
        /// subscriber. With no subscriber, the request does nothing.
        /// </summary>
        public event System.Action SettingsChildPanelCloseRequested;

        private object _sidePanelContent;
        private string _sidePanelMode = SidePanelNone;
        private object _settingsChildPanelContent;
        private string _settingsChildPanelMode = SettingsChildPanelNone;
        public object SidePanelContent
        {
            get => _sidePanelContent;
            private set
            {
                if (_sidePanelContent == value) return;
                _sidePanelContent = value;
                NotifyOfPropertyChange(() => SidePanelContent);
            }
        }
        /// <summary>
        /// All the panel flags, the locked-message flag and SidePanelTitle are derived from the
        /// mode, so they are raised together here.
        /// </summary>
        public string SidePanelMode
        {
            get => _sidePanelMode;
            private set
            {
                if (_sidePanelMode == value) return;
                _sidePanelMode = value;
                NotifyOfPropertyChange(() => SidePanelMode);
                NotifyOfPropertyChange(() => IsSidePanelOpen);
                NotifyOfPropertyChange(() => IsLargeSidePanelOpen);
                NotifyOfPropertyChange(() => IsSettingsPanelOpen);
                NotifyOfPropertyChange(() => IsActivityPanelOpen);
                NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
                NotifyOfPropertyChange(() => IsAccountPanelOpen);
                NotifyOfPropertyChange(() => IsProfilePanelOpen);
                NotifyOfPropertyChange(() => IsVaultAddPanelOpen);
                NotifyOfPropertyChange(() => IsVaultSharePanelOpen);
                NotifyOfPropertyChange(() => SidePanelTitle);
            }
        }
        public object SettingsChildPanelContent
        {
            get => _settingsChildPanelContent;
            private set
            {
                if (_settingsChildPanelContent == value) return;
                _settingsChildPanelContent = value;
                NotifyOfPropertyChange(() => SettingsChildPanelContent);
            }
        }
        /// <summary>
        /// Raises HasSettingsChildPanelOpen and each child-panel flag, because they all compare
        /// against this string.
        /// </summary>
        public string SettingsChildPanelMode
        {
            get => _settingsChildPanelMode;
            private set
            {
                if (_settingsChildPanelMode == value) return;
                _settingsChildPanelMode = value;
                NotifyOfPropertyChange(() => SettingsChildPanelMode);
                NotifyOfPropertyChange(() => HasSettingsChildPanelOpen);
                NotifyOfPropertyChange(() => IsChangeMasterPasswordPanelOpen);
                NotifyOfPropertyChange(() => IsRecoveryCodePanelOpen);
                NotifyOfPropertyChange(() => IsImportItemsPanelOpen);
            }
        }
        private ProfileViewModel _profileVM;
        /// <summary>
        /// Has no equality check. SetProfile stores whatever it is given, and OpenProfile passes it
        /// on as the side-panel content.
        /// </summary>
        public ProfileViewModel ProfileVM
        {
            get => _profileVM;
            private set
            {
                _profileVM = value;
                NotifyOfPropertyChange(() => ProfileVM);
            }
        }

        private bool _isProfileOpen = false;
        /// <summary>
        /// Only CloseProfile and CloseSidePanel change this. The profile side panel itself is
        /// tracked through SidePanelMode.
        /// </summary>
        public bool IsProfileOpen
        {
            get => _isProfileOpen;
            set
            {
                if (_isProfileOpen == value) return;
                _isProfileOpen = value;
                NotifyOfPropertyChange(() => IsProfileOpen);
            }
        }
        /// <summary>
        /// The last primary tab the user was on. It is the common fallback when closing any
        /// secondary page.
        /// </summary>
        private IMainScreenTabItem _previousPrimaryContent;
        /// <summary>
        /// Each secondary page has its own return target. Its Open method sets it, and its Close
        /// method reads it and then clears it, so the Open and Close calls must come in pairs.
        /// </summary>
        private IMainScreenTabItem _previousContentBeforeSubscriptionBilling;
        private IMainScreenTabItem _previousContentBeforePasswordVaultFamilyShare;
        private IMainScreenTabItem _previousContentBeforeVpnSubscription;
        private IMainScreenTabItem _previousContentBeforeBillingInvoice;
        /// <summary>
        /// Items can hold non-primary screens, so this filters them out with IsPrimaryTabItem.
        /// GetDefaultMainItem picks its fallback only from this sequence.
        /// </summary>
        public IEnumerable<IMainScreenTabItem> PrimaryTabs => Items.Where(IsPrimaryTabItem);
        public SettingsViewModel SettingsTab => _settingsTab;
        public SupportCenterViewModel SupportPage => _supportPage;
        public SubscriptionBillingViewModel SubscriptionBillingPage => _subscriptionBillingPage;
        public PasswordVaultFamilyShareViewModel PasswordVaultFamilySharePage => _passwordVaultFamilySharePage;
        public VpnSubscriptionDetailViewModel VpnSubscriptionPage => _vpnSubscriptionPage;
        public BillingInvoiceViewModel BillingInvoicePage => _billingInvoicePage;
        public PasswordGeneratorViewModel PasswordGeneratorPage => _passwordGeneratorPage;
        public bool IsSidePanelOpen => SidePanelMode != SidePanelNone;
        /// <summary>
        /// True for every mode except Account and None.
        /// </summary>
        public bool IsLargeSidePanelOpen => IsSettingsPanelOpen || IsActivityPanelOpen || IsProfilePanelOpen || IsVaultAddPanelOpen || IsVaultSharePanelOpen;
        public bool IsSettingsPanelOpen => SidePanelMode == SidePanelSettings;
        public bool IsActivityPanelOpen => SidePanelMode == SidePanelActivity;
        public bool IsAccountPanelOpen => SidePanelMode == SidePanelAccount;
        public bool IsProfilePanelOpen => SidePanelMode == SidePanelProfile;
        public bool IsVaultAddPanelOpen => SidePanelMode == SidePanelVaultAdd;
        public bool IsVaultSharePanelOpen => SidePanelMode == SidePanelVaultShare;
        public bool HasSettingsChildPanelOpen => SettingsChildPanelMode != SettingsChildPanelNone;
        public bool IsChangeMasterPasswordPanelOpen => SettingsChildPanelMode == SettingsChildPanelChangeMasterPassword;
        public bool IsRecoveryCodePanelOpen => SettingsChildPanelMode == SettingsChildPanelRecoveryCode;
        public bool IsImportItemsPanelOpen => SettingsChildPanelMode == SettingsChildPanelImportItems;
        public bool IsSupportPageActive => MainContent is SupportCenterViewModel;
        public bool IsSubscriptionBillingPageActive => MainContent is SubscriptionBillingViewModel;
        public bool IsPasswordVaultFamilySharePageActive => MainContent is PasswordVaultFamilyShareViewModel;
        public bool IsVpnSubscriptionPageActive => MainContent is VpnSubscriptionDetailViewModel;
        public bool IsBillingInvoicePageActive => MainContent is BillingInvoiceViewModel;
        public bool IsPasswordGeneratorPageActive => MainContent is PasswordGeneratorViewModel;

        public bool IsActivityLogLoading
        {
            get => _isActivityLogLoading;
            private set
            {
                if (_isActivityLogLoading == value) return;
                _isActivityLogLoading = value;
                NotifyOfPropertyChange(() => IsActivityLogLoading);
            }
        }
        public bool IsActivityLogDateFilterOpen
        {
            get => _isActivityLogDateFilterOpen;
            private set
            {
                if (_isActivityLogDateFilterOpen == value) return;
                _isActivityLogDateFilterOpen = value;
                NotifyOfPropertyChange(() => IsActivityLogDateFilterOpen);
            }
        }
        public DateTime? ActivityLogFilterStartDate
        {
            get => _activityLogFilterStartDate;
            private set
            {
                if (_activityLogFilterStartDate == value) return;
                _activityLogFilterStartDate = value;
                NotifyOfPropertyChange(() => ActivityLogFilterStartDate);
                NotifyOfPropertyChange(() => HasActivityLogDateFilter);
                NotifyOfPropertyChange(() => ActivityLogDateFilterText);
                NotifyOfPropertyChange(() => ActivityLogEmptyStateText);
            }
        }
        public DateTime? ActivityLogFilterEndDate
        {
            get => _activityLogFilterEndDate;
            private set
            {
                if (_activityLogFilterEndDate == value) return;
                _activityLogFilterEndDate = value;
                NotifyOfPropertyChange(() => ActivityLogFilterEndDate);
                NotifyOfPropertyChange(() => HasActivityLogDateFilter);
                NotifyOfPropertyChange(() => ActivityLogDateFilterText);
                NotifyOfPropertyChange(() => ActivityLogEmptyStateText);
            }
        }
        public DateTime? ActivityLogPendingStartDate
        {
            get => _activityLogPendingStartDate;
            private set
            {
                if (_activityLogPendingStartDate == value) return;
                _activityLogPendingStartDate = value;
                NotifyOfPropertyChange(() => ActivityLogPendingStartDate);
            }
        }
        /// <summary>
        /// VaultSession is read directly and raises no change event of its own here, so every lock,
        /// unlock or logout path calls NotifyOfPropertyChange for this flag.
        /// </summary>
        public bool ShowActivityLogVaultLockedMessage => IsActivityPanelOpen && !VaultSession.IsUnlocked;
        /// <summary>
        /// Checks the tab's unlocked flag rather than VaultSession.
        /// PasswordVaultTab_PropertyChanged refreshes everything that depends on it.
        /// </summary>
        public bool CanShowPasswordVaultSearch => PasswordVaultTab != null && PasswordVaultTab.IsVaultUnlocked;
        public bool HasActivityLogEntries => ActivityLogEntries.Count > 0;
        public bool HasActivityLogDateFilter => ActivityLogFilterStartDate.HasValue && ActivityLogFilterEndDate.HasValue;
        /// <summary>
        /// Empty until both ends of the range are set. Each date is shown as the day without a
        /// leading zero, the abbreviated month and a four-digit year, in the current culture.
        /// </summary>
        public string ActivityLogDateFilterText
        {
            get
            {
                if (!HasActivityLogDateFilter)
                    return string.Empty;

                return $"{ActivityLogFilterStartDate.Value:d MMM yyyy} - {ActivityLogFilterEndDate.Value:d MMM yyyy}";
            }
        }

        public string ActivityLogEmptyStateText => HasActivityLogDateFilter
            ? "No activity logs found for selected date range."
            : "No activity logs yet.";
        /// <summary>
        /// Falls back to "Home" when there is no content or when the content is not a tab item.
        /// </summary>
        public string CurrentPageTitle => (MainContent as IMainScreenTabItem)?.Title ?? "Home";
        public string CurrentPageSubtitle => IsSidePanelOpen ? "Secure workspace controls" : "Overview and quick access";
        public DashboardViewModel DashboardTab => Items.OfType<DashboardViewModel>().FirstOrDefault();
        public ServerViewModel ServerTab => Items.OfType<ServerViewModel>().FirstOrDefault();
        public PasswordVaultViewModel PasswordVaultTab => Items.OfType<PasswordVaultViewModel>().FirstOrDefault();
        public bool IsDashboardActive => MainContent is DashboardViewModel;
        public bool IsServerActive => MainContent is ServerViewModel;
        public bool IsPasswordVaultActive => MainContent is PasswordVaultViewModel;
        public bool IsPrimaryTabActive => IsDashboardActive || IsServerActive || IsPasswordVaultActive;
        public bool IsDynamicMainContentActive => !IsPrimaryTabActive;
        /// <summary>
        /// True for non-primary content other than the billing, family-share, VPN-subscription and
        /// invoice pages, which leaves the support page and the password generator page.
        /// </summary>
        public bool ShowGenericDynamicMainContent =>
            IsDynamicMainContentActive &&
            !IsSubscriptionBillingPageActive &&
            !IsPasswordVaultFamilySharePageActive &&
            !IsVpnSubscriptionPageActive &&
            !IsBillingInvoicePageActive;
        /// <summary>
        /// Null while a primary tab is showing, so a binding on it shows nothing in that case.
        /// </summary>
        public object DynamicMainContent => IsDynamicMainContentActive ? MainContent : null;
        public bool ShowPasswordVaultHeaderSearch => IsPasswordVaultActive && CanShowPasswordVaultSearch;
        private SearchScope _searchScope = SearchScope.All;
        public bool IsAllSearchScopeSelected => SearchScope == SearchScope.All;
        public bool IsVpnSearchScopeSelected => SearchScope == SearchScope.VpnServer;
        public bool IsVaultSearchScopeSelected => SearchScope == SearchScope.PasswordVault;
        public bool ShowVpnSearchSection => SearchScope == SearchScope.All || SearchScope == SearchScope.VpnServer;
        /// <summary>
        /// The vault section needs an unlocked vault as well as a scope of All or PasswordVault.
        /// </summary>
        public bool ShowVaultSearchSection => CanShowPasswordVaultSearch && (SearchScope == SearchScope.All || SearchScope == SearchScope.PasswordVault);
        public bool HasVpnSearchResults => VpnSearchResults.Count > 0;
        public bool HasVaultSearchResults => VaultSearchResults.Count > 0;
        public bool ShowSearchEmptyState => !HasVpnSearchResults && !HasVaultSearchResults;
        /// <summary>
        /// With no query, the sections list remembered picks instead of matches, hence the "Recent"
        /// titles.
        /// </summary>
        public string VpnSearchSectionTitle => HasSearchQuery ? "VPN Server" : "Recent VPN Server";
        public string VaultSearchSectionTitle => HasSearchQuery ? "Password Vault" : "Recent Password Vault";
        public string SearchEmptyStateText => HasSearchQuery ? "No results found." : "Start typing to search.";
        private string _searchQuery = string.Empty;
        public ObservableCollection<SearchServerResult> VpnSearchResults { get; } = new ObservableCollection<SearchServerResult>();
        public ObservableCollection<PasswordEntry> VaultSearchResults { get; } = new ObservableCollection<PasswordEntry>();

        /// <summary>
        /// Null becomes an empty string. Because the comparison is ordinal, a change of case alone
        /// still counts as a change. Every accepted change rebuilds both result lists
        /// synchronously, on each keystroke.
        /// </summary>
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                var normalized = value ?? string.Empty;
                if (string.Equals(_searchQuery, normalized, StringComparison.Ordinal)) return;
                _searchQuery = normalized;
                NotifyOfPropertyChange(() => SearchQuery);
                NotifyOfPropertyChange(() => HasSearchQuery);
                NotifyOfPropertyChange(() => VpnSearchSectionTitle);
                NotifyOfPropertyChange(() => VaultSearchSectionTitle);
                NotifyOfPropertyChange(() => SearchEmptyStateText);
                RebuildSearchResults();
            }
        }
        /// <summary>
        /// A query of only spaces counts as no query, so the recent picks are shown instead of
        /// matches.
        /// </summary>
        public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);
        /// <summary>
        /// Asking for PasswordVault while vault search is unavailable is changed to All. For
        /// example, setting PasswordVault with the vault locked leaves the scope at All, or changes
        /// nothing if it was already All. Any real change rebuilds the results.
        /// </summary>
        public SearchScope SearchScope
        {
            get => _searchScope;
            private set
            {
                var normalized = !CanShowPasswordVaultSearch && value == SearchScope.PasswordVault
                    ? SearchScope.All
                    : value;
                if (_searchScope == normalized) return;
                _searchScope = normalized;
                NotifyOfPropertyChange(() => SearchScope);
                NotifyOfPropertyChange(() => IsAllSearchScopeSelected);
                NotifyOfPropertyChange(() => IsVpnSearchScopeSelected);
                NotifyOfPropertyChange(() => IsVaultSearchScopeSelected);
                NotifyOfPropertyChange(() => ShowVpnSearchSection);
                NotifyOfPropertyChange(() => ShowVaultSearchSection);
                RebuildSearchResults();
            }
        }

        /// <summary>
        /// Uses the first non-blank value in this order: the subscriber's full name, first and last
        /// name joined with a space (blanks skipped, so only a first name gives just that name),
        /// the subscriber's username, the saved full name, the saved username, and finally "Guest
        /// User".
        /// </summary>
        public string UserDisplayName
        {
            get
            {
                var currentUser = AuthSession.CurrentSubscriber;
                var fullName = (currentUser?.FullName ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(fullName))
                {
                    fullName = string.Join(" ",
                        new[]
                        {
                            currentUser?.FirstName,
                            currentUser?.LastName
                        }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
                }

                if (!string.IsNullOrWhiteSpace(fullName))
                    return fullName;

                if (!string.IsNullOrWhiteSpace(currentUser?.Username))
                    return currentUser.Username.Trim();

                if (!string.IsNullOrWhiteSpace(Settings.Default.FullName))
                    return Settings.Default.FullName.Trim();

                return !string.IsNullOrWhiteSpace(Settings.Default.Username)
                    ? Settings.Default.Username.Trim()
                    : "Guest User";
            }
        }
        /// <summary>
        /// Prefers the live subscriber's username, then the saved username, and shows "Offline"
        /// when neither is set.
        /// </summary>
        public string UserSecondaryText
        {
            get
            {
                var currentUser = AuthSession.CurrentSubscriber;
                var username = (currentUser?.Username ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(username))
                    return username;

                return string.IsNullOrWhiteSpace(Settings.Default.Username)
                    ? "Offline"
                    : Settings.Default.Username.Trim();
            }
        }
        /// <summary>
        /// A blank value gives an empty string. A value that parses as absolute is returned in its
        /// normalized form. A root-relative path gets the API host prepended, and anything else is
        /// returned as it is.
        /// </summary>
        public string UserImageUrl
        {
            get
            {
                var currentUser = AuthSession.CurrentSubscriber;
                var rawValue = (currentUser?.ProfilePictureUrl ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(rawValue))
                    return string.Empty;

                if (Uri.TryCreate(rawValue, UriKind.Absolute, out var absoluteUri))
                    return absoluteUri.AbsoluteUri;

                if (rawValue.StartsWith("/", StringComparison.Ordinal))
                    return "https://api.vendor.example" + rawValue;

                return rawValue;
            }
        }

        public bool HasUserImage => !string.IsNullOrWhiteSpace(UserImageUrl);
        /// <summary>
        /// Tests only the path part of an absolute URI, so a query string doesn't hide the
        /// extension; a path ending in ".GIF?v=2" still counts. The comparison ignores case, and
        /// any exception counts as not a GIF.
        /// </summary>
        public bool IsUserImageGif
        {
            get
            {
                var imageUrl = UserImageUrl;
                if (string.IsNullOrWhiteSpace(imageUrl))
                    return false;

                try
                {
                    var absolutePath = Uri.TryCreate(imageUrl, UriKind.Absolute, out var absoluteUri)
                        ? absoluteUri.AbsolutePath
                        : imageUrl;
                    return string.Equals(System.IO.Path.GetExtension(absolutePath ?? string.Empty), ".gif", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }
        public bool ShowStaticUserImage => HasUserImage && !IsUserImageGif;
        public bool ShowAnimatedUserImage => HasUserImage && IsUserImageGif;
        /// <summary>
        /// Joins two labels with a bullet. VPN subscriptions are matched on a domain slug equal to
        /// "vpn", vault ones on a slug containing "vault" or "password". Each side shows the
        /// title-cased plan name of the first active match, else the first match, else "Free". For
        /// example, an active VPN plan named "PREMIUM" and no vault plan give "Premium • Free".
        /// </summary>
        public string UserPlanLabel
        {
            get
            {
                var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;

                string vpnPlanLabel = ResolveSubscriptionStatusLabel(
                    subscriptions,
                    subscription => string.Equals(subscription?.BusinessDomain?.Slug, "vpn", StringComparison.OrdinalIgnoreCase));
                string passwordPlanLabel = ResolveSubscriptionStatusLabel(
                    subscriptions,
                    subscription =>
                    {
                        var slug = subscription?.BusinessDomain?.Slug;
                        return !string.IsNullOrWhiteSpace(slug) &&
                               (slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                    });

                return vpnPlanLabel + " • " + passwordPlanLabel;
            }
        }
        /// <summary>
        /// Premium when any active subscription is one AuthSession does not treat as free.
        /// </summary>
        public string AccountPlanSummary => HasAnyPremiumSubscription() ? "Premium Plan" : "Free Plan";
        /// <summary>
        /// Stays true until both the subscriber and its subscription list exist. An empty list
        /// counts as loaded.
        /// </summary>
        public bool IsSubscriptionStatusLoading
        {
            get
            {
                var subscriber = AuthSession.CurrentSubscriber;
                return subscriber == null || subscriber.Subscriptions == null;
            }
        }

        public string VpnPlanLabel
        {
            get
            {
                return ResolveSubscriptionStatusLabel(
                    AuthSession.CurrentSubscriber?.Subscriptions,
                    subscription => string.Equals(subscription?.BusinessDomain?.Slug, "vpn", StringComparison.OrdinalIgnoreCase));
            }
        }

        public string VpnPlanBadgeLabel => IsVpnFreePlan ? "Free" : "Premium";
        public bool IsVpnFreePlan => AuthSession.IsVpnFreePlan();
        /// <summary>
        /// Falls back to the saved validity date when no VPN subscription matches. The vault
        /// version below has no such fallback and shows "Exp: --".
        /// </summary>
        public string VpnExpiryCompactLabel
        {
            get
            {
                var vpnSubscription = FindMatchedSubscription(
                    AuthSession.CurrentSubscriber?.Subscriptions,
                    subscription => string.Equals(subscription?.BusinessDomain?.Slug, "vpn", StringComparison.OrdinalIgnoreCase));

                return BuildCompactExpiryLabel(vpnSubscription != null ? vpnSubscription.ExpireAt : Settings.Default.ValidityDate);
            }
        }
        /// <summary>
        /// Uses ResolvePasswordVaultPlanLabel, which falls back to any subscription when none
        /// matches the vault slugs, unlike the VPN label.
        /// </summary>
        public string PasswordVaultPlanLabel
        {
            get
            {
                return ResolvePasswordVaultPlanLabel(
                    AuthSession.CurrentSubscriber?.Subscriptions);
            }
        }
        public string PasswordVaultPlanBadgeLabel => IsPasswordVaultFreePlan ? "Free" : "Premium";
        public string PasswordVaultExpiryCompactLabel
        {
            get
            {
                var passwordVaultSubscription = FindMatchedSubscription(
                    AuthSession.CurrentSubscriber?.Subscriptions,
                    subscription =>
                    {
                        var slug = subscription?.BusinessDomain?.Slug;
                        return !string.IsNullOrWhiteSpace(slug) &&
                               (slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                    });

                return BuildCompactExpiryLabel(passwordVaultSubscription?.ExpireAt);
            }
        }

        /// <summary>
        /// Free when no vault subscription matches, when the match is inactive or expired, or when
        /// AuthSession treats it as free.
        /// </summary>
        public bool IsPasswordVaultFreePlan
        {
            get
            {
                var passwordVaultSubscription = FindMatchedSubscription(
                    AuthSession.CurrentSubscriber?.Subscriptions,
                    subscription =>
                    {
                        var subscriptionSlug = subscription?.BusinessDomain?.Slug;
                        return !string.IsNullOrWhiteSpace(subscriptionSlug) &&
                               (subscriptionSlug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                subscriptionSlug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                    });

                return !IsActiveSubscription(passwordVaultSubscription) ||
                       AuthSession.IsFreeSubscription(passwordVaultSubscription);
            }
        }

        public bool ShowPasswordVaultUpgrade => IsPasswordVaultFreePlan;
        /// <summary>
        /// UserDisplayName always ends at "Guest User" at worst, so the "U" branch only guards the
        /// call. The result is the first character in upper case, for example "guest user" gives
        /// "G".
        /// </summary>
        public string UserInitial
        {
            get
            {
                var trimmedName = string.IsNullOrWhiteSpace(UserDisplayName) ? "U" : UserDisplayName.Trim();
                return trimmedName.Substring(0, 1).ToUpperInvariant();
            }
        }
        /// <summary>
        /// Add mode takes its title from the vault tab's active add type. Share mode has an empty
        /// title. Any other mode uses the content's Title, or "Details".
        /// </summary>
        public string SidePanelTitle
        {
            get
            {
                if (SidePanelMode == SidePanelSettings) return "Settings";
                if (SidePanelMode == SidePanelActivity) return "Activity Log";
                if (SidePanelMode == SidePanelAccount) return "Account";
                if (SidePanelMode == SidePanelProfile) return "Profile";
                if (SidePanelMode == SidePanelVaultAdd) return SidePanelContent is PasswordVaultViewModel vaultTab ? vaultTab.ActiveAddTypeName : "Add Item";
                if (SidePanelMode == SidePanelVaultShare) return string.Empty;
                return (SidePanelContent as IMainScreenTabItem)?.Title ?? "Details";
            }
        }

        /// <summary>
        /// The tabs form Items, and Tabs is a separate ObservableCollection copied from them, so it
        /// does not follow later changes to Items. This class hooks the search sources only here,
        /// so the server and vault tabs must be among the injected tabs for search to follow their
        /// changes.
        /// </summary>
        public HomeViewModel(IEnumerable<IMainScreenTabItem> tabs)
        {
            Items.AddRange(tabs);
            Tabs = new ObservableCollection<IMainScreenTabItem>(Items);
            ActivityLogEntries.CollectionChanged += (s, e) => NotifyOfPropertyChange(() => HasActivityLogEntries);
            VpnSearchResults.CollectionChanged += (s, e) => NotifySearchResultStateChanged();
            VaultSearchResults.CollectionChanged += (s, e) => NotifySearchResultStateChanged();
            HookSearchSources();
            RebuildSearchResults();
            NotifyOfPropertyChange(() => PrimaryTabs);
            NotifyOfPropertyChange(() => SettingsTab);
        }

        /// <summary>
        /// Sets ActiveItem directly and does not change MainContent, the navigation highlight or
        /// SelectedIndex.
        /// </summary>
        public void GoToDashboard()
        {
            var dashboard = Items.OfType<DashboardViewModel>().FirstOrDefault();
            if (dashboard != null)
                ActiveItem = dashboard;
        }

        /// <summary>
        /// The pages below are injected after construction. Each Open method for a page returns
        /// early while its page is still null.
        /// </summary>
        public void SetSettingsTab(SettingsViewModel settingsTab)
        {
            _settingsTab = settingsTab;
            NotifyOfPropertyChange(() => SettingsTab);
        }

        public void SetSupportPage(SupportCenterViewModel supportPage)
        {
            _supportPage = supportPage;
            NotifyOfPropertyChange(() => SupportPage);
        }

        public void SetSubscriptionBillingPage(SubscriptionBillingViewModel subscriptionBillingPage)
        {
            _subscriptionBillingPage = subscriptionBillingPage;
            NotifyOfPropertyChange(() => SubscriptionBillingPage);
        }

        public void SetPasswordVaultFamilySharePage(PasswordVaultFamilyShareViewModel passwordVaultFamilySharePage)
        {
            _passwordVaultFamilySharePage = passwordVaultFamilySharePage;
            NotifyOfPropertyChange(() => PasswordVaultFamilySharePage);
        }

        public void SetVpnSubscriptionPage(VpnSubscriptionDetailViewModel vpnSubscriptionPage)
        {
            _vpnSubscriptionPage = vpnSubscriptionPage;
            NotifyOfPropertyChange(() => VpnSubscriptionPage);
        }

        public void SetBillingInvoicePage(BillingInvoiceViewModel billingInvoicePage)
        {
            _billingInvoicePage = billingInvoicePage;
            NotifyOfPropertyChange(() => BillingInvoicePage);
        }

        public void SetPasswordGeneratorPage(PasswordGeneratorViewModel passwordGeneratorPage)
        {
            _passwordGeneratorPage = passwordGeneratorPage;
            NotifyOfPropertyChange(() => PasswordGeneratorPage);
        }

        /// <summary>
        /// Showing new content cancels any pending hide. The animation that was already running
        /// then leaves this content in place when it ends.
        /// </summary>
        public void ShowOverlay(object content)
        {
            var wasHidePending = _isOverlayHidePending;
            _isOverlayHidePending = false;
            OverlayContent = content;
            // The kind of overlay is derived from the content type, so the view can position or
            // style a status or right-hand overlay without the caller setting flags.
            IsStatusOverlay = OverlayContent is InternetStatusViewModel;
            IsRightOverlay = OverlayContent is MasterPasswordPromptOverlayViewModel;
            IsOverlayVisible = true;
            // IsOverlayVisible stayed true during the hide, so the view is told again to stop its
            // fade-out and show the new content.
            if (wasHidePending)
                NotifyOfPropertyChange(() => IsOverlayVisible);
        }

        /// <summary>
        /// Returns true once SetCachedVaultFamilyMembers has run, even when the cached list is
        /// empty. The out value is never null, because it defaults to an empty array.
        /// </summary>
        public bool TryGetCachedVaultFamilyMembers(out IReadOnlyList<VaultFamilyMember> members)
        {
            members = _cachedVaultFamilyMembers;
            return _hasCachedVaultFamilyMembers;
        }

        /// <summary>
        /// Null becomes an empty cache that still counts as cached. Null members are dropped, and
        /// the rest are copied into a new list, so later changes to the source don't reach the
        /// cache.
        /// </summary>
        public void SetCachedVaultFamilyMembers(IEnumerable<VaultFamilyMember> members)
        {
            _cachedVaultFamilyMembers = members == null
                ? Array.Empty<VaultFamilyMember>()
                : members.Where(member => member != null).ToList();
            _hasCachedVaultFamilyMembers = true;
        }

        public void ClearCachedVaultFamilyMembers()
        {
            _cachedVaultFamilyMembers = Array.Empty<VaultFamilyMember>();
            _hasCachedVaultFamilyMembers = false;
        }

        /// <summary>
        /// The pending verification is cancelled before any other check, so even a repeated call
        /// during an animated hide cancels it.
        /// </summary>
        public void HideOverlay()
        {
            (OverlayContent as MasterPasswordPromptOverlayViewModel)?.CancelVerification();

            if (_isOverlayHidePending)
                return;

            // An animated close needs all three conditions: an overlay on screen, some content to
            // animate, and a subscriber that can play the animation. Otherwise the overlay is
            // cleared immediately.
            if (IsOverlayVisible && OverlayContent != null && OverlayCloseRequested != null)
            {
                _isOverlayHidePending = true;
                _ = HideOverlayWithAnimationAsync();
                return;
            }

            CompleteHideOverlay();
        }

        /// <summary>
        /// The flags are cleared first and the content last, so CanDismissOverlayOnBackdrop is
        /// recomputed against null as the final step.
        /// </summary>
        public void CompleteHideOverlay()
        {
            _isOverlayHidePending = false;
            IsOverlayVisible = false;
            IsStatusOverlay = false;
            IsRightOverlay = false;
            OverlayContent = null;
        }

        /// <summary>
        /// The handler is read into a local first, so unsubscribing during the await has no effect
        /// on this close. The finally block clears the overlay state even if the animation throws,
        /// unless new content was shown while the animation ran.
        /// </summary>
        private async Task HideOverlayWithAnimationAsync()
        {
            var closeRequested = OverlayCloseRequested;
            var closingContent = OverlayContent;

            try
            {
                if (closeRequested != null)
                    await closeRequested();
            }
            finally
            {
                // Both checks are needed. ShowOverlay with the same object clears the pending
                // flag, and ShowOverlay with a different object fails the reference test; either
                // way, the newly shown overlay survives.
                if (_isOverlayHidePending && ReferenceEquals(OverlayContent, closingContent))
                    CompleteHideOverlay();
            }
        }

        /// <summary>
        /// Nulls are skipped before the predicate runs. Among the matches, the first active one
        /// wins, then the first of any state. With no match, the name comes from fallbackPlanName,
        /// which gives "Free" when it is absent or blank.
        /// </summary>
        private static string ResolveSubscriptionStatusLabel(
            IEnumerable<NewSubscription> subscriptions,
            Func<NewSubscription, bool> predicate,
            Func<string> fallbackPlanName = null)
        {
            var matchedSubscriptions = subscriptions?.Where(s => s != null && predicate(s)).ToList();
            if (matchedSubscriptions != null && matchedSubscriptions.Count > 0)
            {
                var activeSubscription = matchedSubscriptions.FirstOrDefault(IsActiveSubscription);
                if (activeSubscription != null)
                    return ResolvePlanDisplayName(activeSubscription);

                var firstSubscription = matchedSubscriptions.FirstOrDefault();
                if (firstSubscription != null)
                    return ResolvePlanDisplayName(firstSubscription);
            }

            return ResolvePlanDisplayName(fallbackPlanName?.Invoke());
        }

        /// <summary>
        /// Prefers subscriptions whose slug mentions vault or password. If none does, it looks at
        /// every non-null subscription, so a VPN-only subscriber sees the VPN plan name here. The
        /// order is: active, then a plan whose slug (or name, when the slug is null) is "free",
        /// then the first one.
        /// </summary>
        private static string ResolvePasswordVaultPlanLabel(IEnumerable<NewSubscription> subscriptions)
        {
            var passwordVaultSubscriptions = subscriptions?.Where(subscription =>
            {
                var slug = subscription?.BusinessDomain?.Slug;
                return !string.IsNullOrWhiteSpace(slug) &&
                       (slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
            }).ToList();

            var candidateSubscriptions = passwordVaultSubscriptions != null && passwordVaultSubscriptions.Count > 0
                ? passwordVaultSubscriptions
                : subscriptions?.Where(subscription => subscription != null).ToList();

            if (candidateSubscriptions == null || candidateSubscriptions.Count == 0)
                return "Free";

            var activeSubscription = candidateSubscriptions.FirstOrDefault(IsActiveSubscription);
            if (activeSubscription != null)
                return ResolvePlanDisplayName(activeSubscription);

            var freeSubscription = candidateSubscriptions.FirstOrDefault(subscription =>
                string.Equals(
                    subscription?.SubscriptionPlan?.Slug ?? subscription?.SubscriptionPlan?.Name,
                    "free",
                    StringComparison.OrdinalIgnoreCase));
            if (freeSubscription != null)
                return ResolvePlanDisplayName(freeSubscription);

            return ResolvePlanDisplayName(candidateSubscriptions.FirstOrDefault());
        }
        /// <summary>
        /// Same choice as ResolveSubscriptionStatusLabel, active match first and then any match,
        /// but it returns the subscription itself, or null when nothing matches.
        /// </summary>
        private static NewSubscription FindMatchedSubscription(
            IEnumerable<NewSubscription> subscriptions,
            Func<NewSubscription, bool> predicate)
        {
            var matchedSubscriptions = subscriptions?.Where(subscription => subscription != null && predicate(subscription)).ToList();
            if (matchedSubscriptions == null || matchedSubscriptions.Count == 0)
                return null;

            return matchedSubscriptions.FirstOrDefault(IsActiveSubscription) ?? matchedSubscriptions.FirstOrDefault();
        }

        /// <summary>
        /// A subscription must be flagged active and also not expired. Either condition alone is
        /// not enough.
        /// </summary>
        private static bool IsActiveSubscription(NewSubscription subscription)
        {
            return subscription != null && subscription.IsActive && !subscription.IsExpired;
        }

        /// <summary>
        /// Inactive or expired paid plans are skipped, so only a live non-free subscription counts
        /// as premium.
        /// </summary>
        private bool HasAnyPremiumSubscription()
        {
            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;
            if (subscriptions == null) return false;

            foreach (var subscription in subscriptions.Where(IsActiveSubscription))
            {
                if (!AuthSession.IsFreeSubscription(subscription))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// First tries an invariant parse that treats values without an offset as UTC, then a
        /// current-culture parse that assumes local time. The result is shown as local time in
        /// dd/MM/yy, so a UTC-midnight expiry shows the previous day in zones behind UTC.
        /// Unparseable input gives "Exp: --".
        /// </summary>
        private static string BuildCompactExpiryLabel(string rawExpiry)
        {
            var normalized = (rawExpiry ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return "Exp: --";

            if (DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedExpiry) ||
                DateTime.TryParse(normalized, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsedExpiry))
            {
                return "Exp: " + parsedExpiry.ToLocalTime().ToString("dd/MM/yy", CultureInfo.InvariantCulture);
            }

            return "Exp: --";
        }

        /// <summary>
        /// Prefers the plan's display name over its slug. A missing plan gives "Free".
        /// </summary>
        private static string ResolvePlanDisplayName(NewSubscription subscription)
        {
            if (subscription == null) return "Free";

            return ResolvePlanDisplayName(subscription.SubscriptionPlan?.Name ?? subscription.SubscriptionPlan?.Slug);
        }

        /// <summary>
        /// The name is lower-cased before title-casing, so all-caps names are normalized too, for
        /// example "PREMIUM plan" becomes "Premium Plan". A blank name gives "Free".
        /// </summary>
        private static string ResolvePlanDisplayName(string planName)
        {
            var normalizedPlanName = (planName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPlanName))
                return "Free";

            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalizedPlanName.ToLowerInvariant());
        }

        public void SetProfile(ProfileViewModel profileTab) { ProfileVM = profileTab; }
        /// <summary>
        /// Switches the side panel to profile mode with the stored profile view model. Unlike the
        /// other Open methods, it doesn't close the profile first.
        /// </summary>
        public void OpenProfile()
        {
            SetSidePanel(SidePanelProfile, ProfileVM);
        }
        /// <summary>
        /// Clears the profile flag, but closes the side panel only when it is in profile mode, so
        /// other open panels stay as they are.
        /// </summary>
        public void CloseProfile()
        {
            IsProfileOpen = false;
            if (IsProfilePanelOpen)
                SetSidePanel(SidePanelNone);
        }

        /// <summary>
        /// Before closing, the activity view is reset: a complete date range is reapplied to the
        /// loaded logs, otherwise the first-page groups are restored. Reopening the panel then
        /// starts from that view. The date picker and any settings child panel are closed before
        /// the mode becomes None.
        /// </summary>
        public void CloseSidePanel()
        {
            IsProfileOpen = false;
            if (HasActivityLogDateFilter)
                ApplyCurrentActivityLogView();
            else
                RestoreInitialActivityLogEntries();

            CloseActivityLogDateFilter();
            CloseSettingsChildPanel();
            SetSidePanel(SidePanelNone);
        }

        /// <summary>
        /// Call after construction. It syncs the highlight without applying it, shows the default
        /// tab, activates it after layout, and only then subscribes to settings changes, so the
        /// startup steps don't run twice.
        /// </summary>
        public void initiate()
        {
            var defaultItem = GetDefaultMainItem();

            SetSelectedNavigationItem(defaultItem, applySelection: false);
            SetMainContent(defaultItem);
            if (defaultItem != null)
            {
                ActivateItemDeferred(defaultItem);
                SelectedIndex = Items.IndexOf(defaultItem);
            }

            Settings.Default.PropertyChanged += Default_PropertyChanged;
        }

        /// <summary>
        /// DeferIfRequired re-runs this handler on the UI thread when it is raised elsewhere; the
        /// current call then returns.
        /// </summary>
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (UiDispatcher.DeferIfRequired(() => Default_PropertyChanged(sender, e)))
            {
                return;
            }

            if (e.PropertyName == nameof(Settings.Default.isLoggedIn))
            {
                // On logout, the profile and side panel are closed and the default tab is shown
                // again. On login, the default tab is restored only when nothing is showing.
                if (!Settings.Default.isLoggedIn)
                {
                    CloseProfile();
                    SetSidePanel(SidePanelNone);

                    var fallbackItem = GetDefaultMainItem();
                    SetSelectedNavigationItem(fallbackItem, applySelection: false);
                    SetMainContent(fallbackItem);
                    if (fallbackItem != null)
                        ActivateItemDeferred(fallbackItem);
                }
                else if (MainContent == null)
                {
                    var defaultItem = GetDefaultMainItem();
                    SetSelectedNavigationItem(defaultItem, applySelection: false);
                    SetMainContent(defaultItem);
                    if (defaultItem != null)
                        ActivateItemDeferred(defaultItem);
                }
            }
            else if (e.PropertyName == nameof(Settings.Default.FullName) || e.PropertyName == nameof(Settings.Default.Username))
            {
                // A name change also refreshes the plan, expiry and picture properties, since they
                // all read AuthSession and this is where the header is told to re-read it.
                NotifyOfPropertyChange(() => UserDisplayName);
                NotifyOfPropertyChange(() => UserSecondaryText);
                NotifyOfPropertyChange(() => UserInitial);
                NotifyOfPropertyChange(() => UserPlanLabel);
                NotifyOfPropertyChange(() => AccountPlanSummary);
                NotifyOfPropertyChange(() => IsSubscriptionStatusLoading);
                NotifyOfPropertyChange(() => VpnPlanLabel);
                NotifyOfPropertyChange(() => VpnPlanBadgeLabel);
                NotifyOfPropertyChange(() => IsVpnFreePlan);
                NotifyOfPropertyChange(() => VpnExpiryCompactLabel);
                NotifyOfPropertyChange(() => PasswordVaultPlanLabel);
                NotifyOfPropertyChange(() => PasswordVaultPlanBadgeLabel);
                NotifyOfPropertyChange(() => PasswordVaultExpiryCompactLabel);
                NotifyOfPropertyChange(() => IsPasswordVaultFreePlan);
                NotifyOfPropertyChange(() => ShowPasswordVaultUpgrade);
                NotifyOfPropertyChange(() => UserImageUrl);
                NotifyOfPropertyChange(() => HasUserImage);
                NotifyOfPropertyChange(() => IsUserImageGif);
                NotifyOfPropertyChange(() => ShowStaticUserImage);
                NotifyOfPropertyChange(() => ShowAnimatedUserImage);
            }
        }

        /// <summary>
        /// Hands the link to the shell so the default browser opens it. A failure to launch is
        /// ignored.
        /// </summary>
        public void OpenPlanPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/pricing/",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        public void OpenChangeImagePage()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://myaccount.vendor.example/",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Does nothing when no settings view model was injected. It also closes any child panel
        /// left over from an earlier visit.
        /// </summary>
        public void OpenSettingsPanel()
        {
            if (SettingsTab == null) return;
            CloseProfile();
            CloseSettingsChildPanel();
            SetSidePanel(SidePanelSettings, SettingsTab);
        }

        public void ToggleSettingsPanel()
        {
            if (IsSettingsPanelOpen)
            {
                CloseSidePanel();
                return;
            }

            OpenSettingsPanel();
        }

        /// <summary>
        /// The panel mode is set before loading, because the refresh paths check
        /// IsActivityPanelOpen before writing to the visible list.
        /// </summary>
        public void OpenActivityPanel()
        {
            CloseProfile();
            SetSidePanel(SidePanelActivity);
            LoadActivityLogPanel();
        }

        /// <summary>
        /// The side panel content is the vault tab itself, which also supplies the panel title
        /// through its ActiveAddTypeName.
        /// </summary>
        public void OpenVaultAddPanel()
        {
            CloseProfile();
            SetSidePanel(SidePanelVaultAdd, PasswordVaultTab);
        }

        public void CloseVaultAddPanel()
        {
            if (IsVaultAddPanelOpen)
                SetSidePanel(SidePanelNone);
        }

        public void OpenVaultSharePanel()
        {
            CloseProfile();
            SetSidePanel(SidePanelVaultShare, PasswordVaultTab);
        }

        public void CloseVaultSharePanel()
        {
            if (IsVaultSharePanelOpen)
                SetSidePanel(SidePanelNone);
        }

        /// <summary>
        /// Only a primary tab is recorded as the return point. The highlight is cleared because the
        /// support page is not a navigation item.
        /// </summary>
        public void OpenSupportPage()
        {
            if (SupportPage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            var currentTab = MainContent as IMainScreenTabItem;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            SetSelectedNavigationItem(applySelection: false);
            MainContent = SupportPage;
            NotifyOfPropertyChange(() => IsSupportPageActive);
        }

        /// <summary>
        /// Records the current content even when it is not a primary tab, such as the support page,
        /// so CloseSubscriptionBillingPage can return to it.
        /// </summary>
        public void OpenSubscriptionBillingPage()
        {
            if (SubscriptionBillingPage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            var currentTab = MainContent as IMainScreenTabItem;
            _previousContentBeforeSubscriptionBilling = currentTab;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            SetSelectedNavigationItem(applySelection: false);
            MainContent = SubscriptionBillingPage;
            NotifyOfPropertyChange(() => IsSupportPageActive);
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Refresh runs after the page becomes MainContent, so the page reloads its data each time
        /// it is opened.
        /// </summary>
        public void OpenPasswordVaultFamilySharePage()
        {
            if (PasswordVaultFamilySharePage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            var currentTab = MainContent as IMainScreenTabItem;
            _previousContentBeforePasswordVaultFamilyShare = currentTab;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            SetSelectedNavigationItem(applySelection: false);
            MainContent = PasswordVaultFamilySharePage;
            PasswordVaultFamilySharePage.Refresh();
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        public void OpenVpnSubscriptionPage()
        {
            if (VpnSubscriptionPage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            var currentTab = MainContent as IMainScreenTabItem;
            _previousContentBeforeVpnSubscription = currentTab;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            SetSelectedNavigationItem(applySelection: false);
            MainContent = VpnSubscriptionPage;
            VpnSubscriptionPage.Refresh();
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        public void OpenBillingInvoicePage()
        {
            if (BillingInvoicePage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            var currentTab = MainContent as IMainScreenTabItem;
            _previousContentBeforeBillingInvoice = currentTab;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            SetSelectedNavigationItem(applySelection: false);
            MainContent = BillingInvoicePage;
            BillingInvoicePage.Refresh();
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Closes the vault tab's menus and drawer so none of them stay open behind the generator.
        /// It does not clear the navigation highlight and records no return target of its own
        /// besides the previous primary tab.
        /// </summary>
        public void OpenPasswordGeneratorPage()
        {
            if (PasswordGeneratorPage == null) return;

            CloseProfile();
            SetSidePanel(SidePanelNone);

            if (PasswordVaultTab != null)
            {
                PasswordVaultTab.CloseAddMenu();
                PasswordVaultTab.CloseFolderMenu();
                PasswordVaultTab.CloseItemMenu();
                PasswordVaultTab.ForceCloseDrawer();
            }

            var currentTab = MainContent as IMainScreenTabItem;
            if (IsPrimaryTabItem(currentTab))
                _previousPrimaryContent = currentTab;

            MainContent = PasswordGeneratorPage;
            NotifyOfPropertyChange(() => IsPasswordGeneratorPageActive);
        }

        /// <summary>
        /// Items not in this conductor are ignored. Applying is done explicitly because
        /// SetSelectedNavigationItem returns early when the item is already selected, and a tab
        /// that is already highlighted may still need to replace a secondary page.
        /// </summary>
        public void OpenPrimaryTab(IMainScreenTabItem item)
        {
            if (item == null || !Items.Contains(item)) return;

            SetSelectedNavigationItem(item, applySelection: false);
            ApplyNavigationSelection(item);
        }

        /// <summary>
        /// Returns to the last primary tab, or to the default one. It also drops the billing page's
        /// return target.
        /// </summary>
        public void CloseSupportPage()
        {
            var fallbackTab = _previousPrimaryContent ?? GetDefaultMainItem();
            SetSelectedNavigationItem(fallbackTab, applySelection: false);
            SetMainContent(fallbackTab);
            if (fallbackTab != null)
            {
                ActivateItemDeferred(fallbackTab);
                SelectedIndex = Items.IndexOf(fallbackTab);
            }
            _previousContentBeforeSubscriptionBilling = null;
            NotifyOfPropertyChange(() => IsSupportPageActive);
        }

        /// <summary>
        /// The fallback order is: what billing replaced, then the last primary tab, then the
        /// default. The support page is not in Items, so it gets no highlight and no activation.
        /// For example, opening billing from support and then closing it shows support again.
        /// </summary>
        public void CloseSubscriptionBillingPage()
        {
            var fallbackTab = _previousContentBeforeSubscriptionBilling ?? _previousPrimaryContent ?? GetDefaultMainItem();

            if (fallbackTab is SupportCenterViewModel)
            {
                SetSelectedNavigationItem(applySelection: false);
                MainContent = SupportPage;
            }
            else if (fallbackTab != null && Items.Contains(fallbackTab))
            {
                SetSelectedNavigationItem(fallbackTab, applySelection: false);
            }
            else
            {
                SetSelectedNavigationItem(applySelection: false);
            }

            SetMainContent(fallbackTab);

            if (fallbackTab != null && Items.Contains(fallbackTab))
            {
                ActivateItemDeferred(fallbackTab);
                SelectedIndex = Items.IndexOf(fallbackTab);
            }

            _previousContentBeforeSubscriptionBilling = null;
            NotifyOfPropertyChange(() => IsSupportPageActive);
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// The fallback order is: what this page replaced, then the billing page whenever one was
        /// injected, then billing's own return target, the last primary tab, and the default. So
        /// when this page's return target is empty and a billing page exists, closing lands on
        /// billing.
        /// </summary>
        public void ClosePasswordVaultFamilySharePage()
        {
            var fallbackTab = _previousContentBeforePasswordVaultFamilyShare ??
                              SubscriptionBillingPage as IMainScreenTabItem ??
                              _previousContentBeforeSubscriptionBilling ??
                              _previousPrimaryContent ??
                              GetDefaultMainItem();

            if (fallbackTab != null && Items.Contains(fallbackTab))
                SetSelectedNavigationItem(fallbackTab, applySelection: false);
            else
                SetSelectedNavigationItem(applySelection: false);

            // SetMainContent ignores null anyway, and the explicit check keeps the intent visible.
            // With no fallback at all, the family-share page stays as the content.
            if (fallbackTab != null)
                SetMainContent(fallbackTab);

            if (fallbackTab != null && Items.Contains(fallbackTab))
            {
                ActivateItemDeferred(fallbackTab);
                SelectedIndex = Items.IndexOf(fallbackTab);
            }

            _previousContentBeforePasswordVaultFamilyShare = null;
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Uses the same fallback chain as ClosePasswordVaultFamilySharePage, starting from what
        /// this page replaced.
        /// </summary>
        public void CloseVpnSubscriptionPage()
        {
            var fallbackTab = _previousContentBeforeVpnSubscription ??
                              SubscriptionBillingPage as IMainScreenTabItem ??
                              _previousContentBeforeSubscriptionBilling ??
                              _previousPrimaryContent ??
                              GetDefaultMainItem();

            if (fallbackTab != null && Items.Contains(fallbackTab))
                SetSelectedNavigationItem(fallbackTab, applySelection: false);
            else
                SetSelectedNavigationItem(applySelection: false);

            if (fallbackTab != null)
                SetMainContent(fallbackTab);

            if (fallbackTab != null && Items.Contains(fallbackTab))
            {
                ActivateItemDeferred(fallbackTab);
                SelectedIndex = Items.IndexOf(fallbackTab);
            }

            _previousContentBeforeVpnSubscription = null;
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Uses the same fallback chain as the other billing sub-pages, starting from what the
        /// invoice page replaced.
        /// </summary>
        public void CloseBillingInvoicePage()
        {
            var fallbackTab = _previousContentBeforeBillingInvoice ??
                              SubscriptionBillingPage as IMainScreenTabItem ??
                              _previousContentBeforeSubscriptionBilling ??
                              _previousPrimaryContent ??
                              GetDefaultMainItem();

            if (fallbackTab != null && Items.Contains(fallbackTab))
                SetSelectedNavigationItem(fallbackTab, applySelection: false);
            else
                SetSelectedNavigationItem(applySelection: false);

            if (fallbackTab != null)
                SetMainContent(fallbackTab);

            if (fallbackTab != null && Items.Contains(fallbackTab))
            {
                ActivateItemDeferred(fallbackTab);
                SelectedIndex = Items.IndexOf(fallbackTab);
            }

            _previousContentBeforeBillingInvoice = null;
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        public void ToggleActivityPanel()
        {
            if (IsActivityPanelOpen)
            {
                CloseSidePanel();
                return;
            }

            OpenActivityPanel();
        }

        /// <summary>
        /// Goes through the SearchScope setter, which notifies the scope flags and rebuilds the
        /// results.
        /// </summary>
        public void ShowAllSearchResults()
        {
            SearchScope = SearchScope.All;
        }

        public void ShowVpnSearchResults()
        {
            SearchScope = SearchScope.VpnServer;
        }

        /// <summary>
        /// Returns early when vault search is unavailable, so the request is ignored rather than
        /// turned into All by the setter.
        /// </summary>
        public void ShowVaultSearchResults()
        {
            if (!CanShowPasswordVaultSearch)
                return;

            SearchScope = SearchScope.PasswordVault;
        }

        /// <summary>
        /// Each assignment rebuilds the results on its own, so clearing both the query and the
        /// scope can rebuild twice.
        /// </summary>
        public void ClearHomeSearch()
        {
            SearchQuery = string.Empty;
            SearchScope = SearchScope.All;
        }

        /// <summary>
        /// The pick is remembered before the final rebuild, so an empty query afterwards lists it
        /// first among the recent servers.
        /// </summary>
        public void OpenServerSearchResult(SearchServerResult result)
        {
            if (result == null || ServerTab == null) return;

            RememberRecentServerSearch(result.ServerIpId);
            OpenPrimaryTab(ServerTab);
            ServerTab.SelectServerFromSearch(result.ServerIpId);
            RebuildSearchResults();
        }

        /// <summary>
        /// Returns early while the vault is locked, so a result from before the lock cannot open an
        /// entry. The rebuild runs after the entry has opened.
        /// </summary>
        public async Task OpenVaultSearchResultAsync(PasswordEntry entry)
        {
            if (entry == null || PasswordVaultTab == null || !CanShowPasswordVaultSearch)
                return;

            RememberRecentVaultSearch(entry.Uuid);
            OpenPrimaryTab(PasswordVaultTab);
            await PasswordVaultTab.OpenEntryFromHomeSearchAsync(entry.Uuid);
            RebuildSearchResults();
        }
        public void OpenAccountPanel()
        {
            CloseProfile();
            SetSidePanel(SidePanelAccount);
        }

        public void ToggleAccountPanel()
        {
            if (IsAccountPanelOpen)
            {
                CloseSidePanel();
                return;
            }

            OpenAccountPanel();
        }

        public void Logout()
        {
            // The vault log and the server logout go out while the session still holds the token.
            NotifyVaultLoggedOut();
            // The API call starts before AuthSession.Clear, while the token is still there. Its
            // outcome is observed later by the background task.
            var logoutTask = ApiCalls.LogoutAsync();
            AuthSession.Clear();
            ClearActivityLogCache();

            // Setting this flag raises Default_PropertyChanged, which closes the panels and
            // returns to the default tab. Save persists it.
            Settings.Default.isLoggedIn = false;
            Settings.Default.Save();

            // Waits for the logout request only so that its exceptions are observed and ignored.
            // The UI does not wait for it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await logoutTask;
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Reselecting the current item raises no notification. The one exception is a reapplied
        /// SettingsViewModel, which is pushed back into SidePanelContent. Passing null clears the
        /// highlight.
        /// </summary>
        private void SetSelectedNavigationItem(IMainScreenTabItem item = null, bool applySelection = false)
        {
            if (ReferenceEquals(_selectedNavigationItem, item))
            {
                if (applySelection && item is SettingsViewModel)
                    SidePanelContent = item;
                return;
            }

            _selectedNavigationItem = item;
            NotifyOfPropertyChange(() => SelectedNavigationItem);

            if (applySelection)
                ApplyNavigationSelection(item);
        }

        /// <summary>
        /// The vault tab is told to prepare for a normal open first. Then the profile and side
        /// panel are closed, and the tab becomes the return point, the main content, the active
        /// item and the selected index.
        /// </summary>
        private void ApplyNavigationSelection(IMainScreenTabItem item)
        {
            if (item == null) return;

            if (item is PasswordVaultViewModel passwordVaultTab)
                passwordVaultTab.PrepareForNormalVaultOpen();

            CloseProfile();
            SetSidePanel(SidePanelNone);
            _previousPrimaryContent = item;
            SetMainContent(item);
            ActivateItemDeferred(item);
            SelectedIndex = Items.IndexOf(item);
            NotifyOfPropertyChange(() => IsSupportPageActive);
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Activation is queued at Loaded priority, so it runs after pending layout and loading
        /// work. Without an application dispatcher it starts at once. In both cases the returned
        /// task is discarded.
        /// </summary>
        private void ActivateItemDeferred(IMainScreenTabItem item)
        {
            if (item == null) return;

            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null)
            {
                _ = ActivateItemAsync(item);
                return;
            }

            _ = dispatcher.InvokeAsync(() => _ = ActivateItemAsync(item), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Prefers a dashboard among the primary tabs, then the first primary tab. Returns null
        /// when there is none, and callers then leave the content unchanged.
        /// </summary>
        private IMainScreenTabItem GetDefaultMainItem()
        {
            return PrimaryTabs.OfType<DashboardViewModel>().Cast<IMainScreenTabItem>().FirstOrDefault()
                   ?? PrimaryTabs.FirstOrDefault();
        }

        /// <summary>
        /// Any non-null tab that is not one of the listed secondary or settings screens counts as
        /// primary.
        /// </summary>
        private bool IsPrimaryTabItem(IMainScreenTabItem item)
        {
            return item != null &&
                   !(item is SettingsViewModel) &&
                   !(item is SupportCenterViewModel) &&
                   !(item is SubscriptionBillingViewModel) &&
                   !(item is PasswordVaultFamilyShareViewModel) &&
                   !(item is VpnSubscriptionDetailViewModel) &&
                   !(item is BillingInvoiceViewModel) &&
                   !(item is ProfileViewModel);
        }

        /// <summary>
        /// Null is ignored, so a caller with no fallback keeps whatever is showing now.
        /// </summary>
        private void SetMainContent(IMainScreenTabItem item)
        {
            if (item == null) return;
            MainContent = item;
            NotifyOfPropertyChange(() => IsSupportPageActive);
            NotifyOfPropertyChange(() => IsSubscriptionBillingPageActive);
            NotifyOfPropertyChange(() => IsPasswordVaultFamilySharePageActive);
            NotifyOfPropertyChange(() => IsVpnSubscriptionPageActive);
            NotifyOfPropertyChange(() => IsBillingInvoicePageActive);
        }

        /// <summary>
        /// Any mode other than Settings drops the child panel. The content is set before the mode,
        /// so SidePanelTitle, which is raised by the mode setter, reads the new content.
        /// </summary>
        private void SetSidePanel(string mode, object content = null)
        {
            if (mode != SidePanelSettings)
                CloseSettingsChildPanel();

            SidePanelContent = content;
            SidePanelMode = mode;
            NotifyOfPropertyChange(() => CurrentPageSubtitle);
        }

        public void CloseSettingsChildPanel()
        {
            SettingsChildPanelContent = null;
            SettingsChildPanelMode = SettingsChildPanelNone;
        }

        public void RequestCloseSettingsChildPanel()
        {
            SettingsChildPanelCloseRequested?.Invoke();
        }

        /// <summary>
        /// Opens the settings side panel only when it is not already showing SettingsTab, so an
        /// open settings panel is not reset. Then it sets the child content and mode.
        /// </summary>
        private void OpenSettingsChildPanel(string mode, object content)
        {
            if (SettingsTab == null) return;

            CloseProfile();
            if (!IsSettingsPanelOpen || SidePanelContent != SettingsTab)
                SetSidePanel(SidePanelSettings, SettingsTab);

            SettingsChildPanelContent = content;
            SettingsChildPanelMode = mode;
        }

        /// <summary>
        /// While locked, the date picker is closed and the panel shows whatever groups are cached
        /// (all loaded, then first page, then none) alongside the locked message. While unlocked, a
        /// cached view is shown at once, with the date filter reapplied, and a quiet debounced
        /// refresh follows. With no cache at all, a full load with the spinner runs instead.
        /// </summary>
        private void LoadActivityLogPanel()
        {
            if (!VaultSession.IsUnlocked)
            {
                CloseActivityLogDateFilter();

                if (_activityLogCache.Count > 0)
                {
                    ShowActivityEntries(_activityLogCache);
                }
                else if (_activityLogInitialCache.Count > 0)
                {
                    ShowActivityEntries(_activityLogInitialCache);
                }
                else
                {
                    ShowActivityEntries(Enumerable.Empty<ActivityLogDayGroup>());
                }

                NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
                return;
            }

            if (_activityLogInitialCache.Count > 0)
            {
                ApplyCurrentActivityLogView();
                _activityLogNeedsRefresh = true;
                ScheduleActivityLogRefresh();
                return;
            }

            if (_activityLogCache.Count > 0)
            {
                ApplyCurrentActivityLogView();
                _activityLogNeedsRefresh = true;
                ScheduleActivityLogRefresh();
                return;
            }

            _ = RefreshActivityLogEntriesAsync(showLoading: true);
        }

        /// <summary>
        /// The flag is always set. A refresh is scheduled only while the vault is unlocked and the
        /// panel is open; otherwise the flag waits for the next scheduled run.
        /// </summary>
        public void NotifyVaultActivityCreated()
        {
            _activityLogNeedsRefresh = true;

            if (VaultSession.IsUnlocked && IsActivityPanelOpen)
            {
                ScheduleActivityLogRefresh();
            }
        }

        /// <summary>
        /// Debounces refreshes: the first call starts a 400 ms timer, and later calls before it
        /// fires are absorbed. For example, three notifications within 300 ms give one refresh. The
        /// scheduled flag is cleared under the lock before the checks, so a call after the delay
        /// opens a new window.
        /// </summary>
        private void ScheduleActivityLogRefresh()
        {
            lock (_activityLogRefreshScheduleLock)
            {
                if (_activityLogRefreshScheduled)
                    return;

                _activityLogRefreshScheduled = true;
            }

            _ = Task.Run(async () =>
            {
                await Task.Delay(400).ConfigureAwait(false);

                lock (_activityLogRefreshScheduleLock)
                {
                    _activityLogRefreshScheduled = false;

                    // The needs-refresh flag is rechecked after the delay, because a full refresh
                    // or a cache clear may have made this run unnecessary.
                    if (!_activityLogNeedsRefresh || !VaultSession.IsUnlocked)
                        return;

                    _activityLogNeedsRefresh = false;
                }

                await RefreshActivityLogEntriesAsync(showLoading: false).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// A new view model is created on every open, so the child panel never reuses state from an
        /// earlier visit.
        /// </summary>
        public void OpenChangeMasterPasswordPanel(PasswordChangeMode mode = PasswordChangeMode.MasterPassword)
        {
            var changeMasterPasswordVm = new ChangeMasterPasswordViewModel(this, mode);
            OpenSettingsChildPanel(SettingsChildPanelChangeMasterPassword, changeMasterPasswordVm);
        }

        public void OpenRecoveryCodePanel()
        {
            var recoveryCodeVm = new RecoveryCodeViewModel(this);
            OpenSettingsChildPanel(SettingsChildPanelRecoveryCode, recoveryCodeVm);
        }

        /// <summary>
        /// Tells the vault tab first, then wipes every activity log cache and the date filter, so
        /// the next user never sees the earlier logs.
        /// </summary>
        public void NotifyVaultLoggedOut()
        {
            var passwordVaultTab = Items.OfType<PasswordVaultViewModel>().FirstOrDefault();
            passwordVaultTab?.NotifyLoggedOut();
            ClearActivityLogCache();
            NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
        }

        /// <summary>
        /// Reloading the open panel makes it switch at once to the cached-and-locked presentation.
        /// </summary>
        public void AutoLockVaultDueToInactivity()
        {
            var passwordVaultTab = Items.OfType<PasswordVaultViewModel>().FirstOrDefault();
            passwordVaultTab?.AutoLockDueToInactivity();
            if (IsActivityPanelOpen)
                LoadActivityLogPanel();
            NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
        }

        public void LockPasswordVault()
        {
            var passwordVaultTab = Items.OfType<PasswordVaultViewModel>().FirstOrDefault();
            passwordVaultTab?.LockVault();
            if (IsActivityPanelOpen)
                LoadActivityLogPanel();
            NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
        }

        /// <summary>
        /// Refreshes every flag tied to the vault lock. A PasswordVault scope that has become
        /// invalid falls back to All; otherwise the results are rebuilt so vault entries appear or
        /// disappear.
        /// </summary>
        public void NotifyVaultLockStateChanged()
        {
            NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
            NotifyOfPropertyChange(() => CanShowPasswordVaultSearch);
            NotifyOfPropertyChange(() => ShowPasswordVaultHeaderSearch);
            NotifyOfPropertyChange(() => ShowVaultSearchSection);
            NotifyOfPropertyChange(() => IsVaultSearchScopeSelected);
            if (!CanShowPasswordVaultSearch && SearchScope == SearchScope.PasswordVault)
                SearchScope = SearchScope.All;
            else
                RebuildSearchResults();
        }
        /// <summary>
        /// Each handler is removed before it is added, so a repeat call never subscribes twice.
        /// </summary>
        private void HookSearchSources()
        {
            var serverTab = ServerTab;
            if (serverTab != null)
            {
                serverTab.PropertyChanged -= ServerTab_PropertyChanged;
                serverTab.PropertyChanged += ServerTab_PropertyChanged;
                AttachServerCollectionSubscription(serverTab.Servers);
            }

            var passwordVaultTab = PasswordVaultTab;
            if (passwordVaultTab != null)
            {
                passwordVaultTab.PropertyChanged -= PasswordVaultTab_PropertyChanged;
                passwordVaultTab.PropertyChanged += PasswordVaultTab_PropertyChanged;
                passwordVaultTab.DashboardAllEntries.CollectionChanged -= PasswordVaultDashboardAllEntries_CollectionChanged;
                passwordVaultTab.DashboardAllEntries.CollectionChanged += PasswordVaultDashboardAllEntries_CollectionChanged;
            }
        }

        /// <summary>
        /// The Servers property can be replaced with a new collection, so the collection handler is
        /// moved to the new instance before rebuilding.
        /// </summary>
        private void ServerTab_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ServerViewModel.Servers) && sender is ServerViewModel serverTab)
            {
                AttachServerCollectionSubscription(serverTab.Servers);
                RebuildSearchResults();
            }
        }

        /// <summary>
        /// Detaches from the previous collection before attaching to the new one, so only one
        /// server collection triggers rebuilds. A null collection just leaves nothing attached.
        /// </summary>
        private void AttachServerCollectionSubscription(ObservableCollection<ServerItemViewModel> servers)
        {
            if (_serverSearchCollectionChangedHandler == null)
                _serverSearchCollectionChangedHandler = (collectionSender, collectionArgs) => RebuildSearchResults();

            if (_subscribedServerSearchCollection != null)
                _subscribedServerSearchCollection.CollectionChanged -= _serverSearchCollectionChangedHandler;

            _subscribedServerSearchCollection = servers;

            if (servers != null)
                servers.CollectionChanged += _serverSearchCollectionChangedHandler;
        }

        /// <summary>
        /// Handles lock changes coming from the tab itself, in the same way as
        /// NotifyVaultLockStateChanged.
        /// </summary>
        private void PasswordVaultTab_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PasswordVaultViewModel.IsVaultUnlocked))
            {
                NotifyOfPropertyChange(() => CanShowPasswordVaultSearch);
                NotifyOfPropertyChange(() => ShowPasswordVaultHeaderSearch);
                NotifyOfPropertyChange(() => ShowVaultSearchSection);
                NotifyOfPropertyChange(() => IsVaultSearchScopeSelected);
                if (!CanShowPasswordVaultSearch && SearchScope == SearchScope.PasswordVault)
                    SearchScope = SearchScope.All;
                else
                    RebuildSearchResults();
            }
        }

        private void PasswordVaultDashboardAllEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildSearchResults();
        }

        /// <summary>
        /// Both lists are rebuilt before the state flags are raised, so the empty-state check sees
        /// both final counts.
        /// </summary>
        private void RebuildSearchResults()
        {
            RebuildVpnSearchResults();
            RebuildVaultSearchResults();
            NotifySearchResultStateChanged();
        }

        /// <summary>
        /// With a query, it lists the first five matching servers in the order the tab returns
        /// them. With no query, it lists the remembered IDs in recency order, skipping any that are
        /// no longer in the server list. Each Add raises the collection's change handler, which
        /// notifies the flags again.
        /// </summary>
        private void RebuildVpnSearchResults()
        {
            VpnSearchResults.Clear();

            var serverTab = ServerTab;
            if (serverTab == null)
                return;

            var allServers = serverTab.GetAllServersForSearch();

            IEnumerable<SearchServerResult> results;
            if (HasSearchQuery)
            {
                var query = SearchQuery.Trim();
                results = allServers
                    .Where(server => MatchesServerSearch(server, query))
                    .Take(5)
                    .Select(server => new SearchServerResult(server));
            }
            else
            {
                results = _recentServerSearchIds
                    .Select(id => allServers.FirstOrDefault(server => string.Equals(server.IpID, id, StringComparison.OrdinalIgnoreCase)))
                    .Where(server => server != null)
                    .Take(MaxRecentVpnSearches)
                    .Select(server => new SearchServerResult(server));
            }

            foreach (var result in results)
                VpnSearchResults.Add(result);
        }

        /// <summary>
        /// Cleared first, so locking the vault empties the vault section. Queried matches and
        /// recent picks are both capped at MaxRecentVaultSearches.
        /// </summary>
        private void RebuildVaultSearchResults()
        {
            VaultSearchResults.Clear();

            if (!CanShowPasswordVaultSearch || PasswordVaultTab == null)
                return;

            var allEntries = PasswordVaultTab.GetAllEntriesForSearch();
            IEnumerable<PasswordEntry> results;

            if (HasSearchQuery)
            {
                var query = SearchQuery.Trim();
                results = allEntries
                    .Where(entry => MatchesVaultSearch(entry, query))
                    .Take(MaxRecentVaultSearches);
            }
            else
            {
                results = _recentVaultSearchUuids
                    .Select(uuid => allEntries.FirstOrDefault(entry => string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase)))
                    .Where(entry => entry != null)
                    .Take(MaxRecentVaultSearches);
            }

            foreach (var result in results)
                VaultSearchResults.Add(result);
        }

        /// <summary>
        /// Moves the ID to the front and drops case-insensitive duplicates, then keeps the newest
        /// three. For example, [A, B, C] plus B gives [B, A, C], and adding D gives [D, B, A].
        /// </summary>
        private void RememberRecentServerSearch(string serverIpId)
        {
            if (string.IsNullOrWhiteSpace(serverIpId))
                return;

            _recentServerSearchIds.RemoveAll(id => string.Equals(id, serverIpId, StringComparison.OrdinalIgnoreCase));
            _recentServerSearchIds.Insert(0, serverIpId);

            if (_recentServerSearchIds.Count > MaxRecentVpnSearches)
                _recentServerSearchIds.RemoveRange(MaxRecentVpnSearches, _recentServerSearchIds.Count - MaxRecentVpnSearches);
        }

        /// <summary>
        /// Follows the same move-to-front rule as the server list, but keeps up to five UUIDs.
        /// </summary>
        private void RememberRecentVaultSearch(string entryUuid)
        {
            if (string.IsNullOrWhiteSpace(entryUuid))
                return;

            _recentVaultSearchUuids.RemoveAll(uuid => string.Equals(uuid, entryUuid, StringComparison.OrdinalIgnoreCase));
            _recentVaultSearchUuids.Insert(0, entryUuid);

            if (_recentVaultSearchUuids.Count > MaxRecentVaultSearches)
                _recentVaultSearchUuids.RemoveRange(MaxRecentVaultSearches, _recentVaultSearchUuids.Count - MaxRecentVaultSearches);
        }

        private void NotifySearchResultStateChanged()
        {
            NotifyOfPropertyChange(() => HasVpnSearchResults);
            NotifyOfPropertyChange(() => HasVaultSearchResults);
            NotifyOfPropertyChange(() => ShowSearchEmptyState);
            NotifyOfPropertyChange(() => SearchEmptyStateText);
        }

        /// <summary>
        /// Case-insensitive substring match on the country, the city or the IP address. A blank
        /// query never matches.
        /// </summary>
        private static bool MatchesServerSearch(ServerInfo server, string query)
        {
            if (server == null || string.IsNullOrWhiteSpace(query))
                return false;

            return ContainsIgnoreCase(server.CountryName, query) ||
                   ContainsIgnoreCase(server.ServerCity, query) ||
                   ContainsIgnoreCase(server.Ip, query);
        }

        /// <summary>
        /// Matches on the site name, username, secondary text, type name or type code, ignoring
        /// case.
        /// </summary>
        private static bool MatchesVaultSearch(PasswordEntry entry, string query)
        {
            if (entry == null || string.IsNullOrWhiteSpace(query))
                return false;

            return ContainsIgnoreCase(entry.SiteName, query) ||
                   ContainsIgnoreCase(entry.Username, query) ||
                   ContainsIgnoreCase(entry.SecondaryText, query) ||
                   ContainsIgnoreCase(entry.TypeName, query) ||
                   ContainsIgnoreCase(entry.TypeCode, query);
        }

        /// <summary>
        /// Blank source fields never match. The query is used exactly as the caller passes it,
        /// already trimmed.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string query)
        {
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// While locked, it clears the view and returns. Otherwise it takes a new refresh version,
        /// shows the spinner if asked, loads page 1 into the raw logs, the page counters and both
        /// caches, and with a date filter loads every page into the full cache. The visible list
        /// changes only while the panel is open and this refresh is still the newest. A failed
        /// response or an exception leaves the earlier caches in place.
        /// </summary>
        private async Task RefreshActivityLogEntriesAsync(bool showLoading)
        {
            if (!VaultSession.IsUnlocked)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowActivityEntries(Enumerable.Empty<ActivityLogDayGroup>());
                    NotifyOfPropertyChange(() => ShowActivityLogVaultLockedMessage);
                });
                return;
            }

            var refreshVersion = ++_activityLogRefreshVersion;

            if (showLoading)
                await Application.Current.Dispatcher.InvokeAsync(() => IsActivityLogLoading = true);

            try
            {
                var firstPage = await VaultApiCalls.VaultGetActivityLogsAsync(1).ConfigureAwait(false);
                if (firstPage == null || !firstPage.Success || firstPage.Data == null)
                    return;

                var firstPageLogs = firstPage.Data
                    .Where(log => log != null)
                    .ToList();

                var initialEntries = BuildActivityLogDayGroups(firstPageLogs);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _loadedActivityLogs.Clear();
                    _loadedActivityLogs.AddRange(firstPageLogs);
                    // Missing or zero metadata is treated as a single page: current page 1, and
                    // the last page equal to the current one, which disables loading more.
                    _activityLogCurrentPage = firstPage.Meta != null && firstPage.Meta.CurrentPage > 0
                        ? firstPage.Meta.CurrentPage
                        : 1;
                    _activityLogLastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 0
                        ? firstPage.Meta.LastPage
                        : _activityLogCurrentPage;

                    _activityLogCache.Clear();
                    _activityLogCache.AddRange(initialEntries);

                    _activityLogInitialCache.Clear();
                    _activityLogInitialCache.AddRange(initialEntries);
                });

                if (HasActivityLogDateFilter)
                {
                    var allLogs = await LoadAllActivityLogsAsync().ConfigureAwait(false);
                    // A newer refresh may have started while all pages were loading, so this
                    // result is dropped instead of overwriting it.
                    if (refreshVersion != _activityLogRefreshVersion)
                        return;

                    var allEntries = BuildActivityLogDayGroups(allLogs);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _loadedActivityLogs.Clear();
                        _loadedActivityLogs.AddRange(allLogs);
                        _activityLogCache.Clear();
                        _activityLogCache.AddRange(allEntries);
                    });
                }

                if (IsActivityPanelOpen && refreshVersion == _activityLogRefreshVersion)
                    await Application.Current.Dispatcher.InvokeAsync(() => ApplyCurrentActivityLogView());
            }
            catch (Exception)
            {
            }
            finally
            {
                // The spinner is cleared only while the panel is still open. ShowActivityEntries
                // also resets it whenever the view is replaced.
                if (showLoading && IsActivityPanelOpen)
                    await Application.Current.Dispatcher.InvokeAsync(() => IsActivityLogLoading = false);
            }
        }

        /// <summary>
        /// Replaces the whole visible list and ends any loading state, so each caller that shows a
        /// view also clears the spinner.
        /// </summary>
        private void ShowActivityEntries(IEnumerable<ActivityLogDayGroup> entries)
        {
            ActivityLogEntries.Clear();
            foreach (var entry in entries ?? Enumerable.Empty<ActivityLogDayGroup>())
                ActivityLogEntries.Add(entry);

            IsActivityLogLoading = false;

            NotifyOfPropertyChange(() => HasActivityLogEntries);
        }

        /// <summary>
        /// Runs only while the panel is open, the vault is unlocked, nothing else is loading and no
        /// date filter is active; a filter has already loaded every page. For example, with current
        /// page 2 of 5 it fetches page 3. All loaded logs are regrouped, so a day split across
        /// pages merges into one group. Exceptions are caught inside, since async void would not
        /// pass them to the caller.
        /// </summary>
        public async void LoadMoreActivityLogsIfNeeded()
        {
            if (!IsActivityPanelOpen ||
                !VaultSession.IsUnlocked ||
                IsActivityLogLoading ||
                IsLoadingMoreActivityLogs ||
                HasActivityLogDateFilter)
                return;

            if (_activityLogCurrentPage <= 0 || _activityLogCurrentPage >= _activityLogLastPage)
                return;

            var refreshVersion = _activityLogRefreshVersion;
            IsLoadingMoreActivityLogs = true;

            try
            {
                var nextPageNumber = _activityLogCurrentPage + 1;
                var nextPage = await VaultApiCalls.VaultGetActivityLogsAsync(nextPageNumber);
                if (nextPage == null || !nextPage.Success || nextPage.Data == null)
                    return;

                // Dropped if a full refresh began during the fetch, since that refresh has reset
                // the page counters and the raw logs.
                if (refreshVersion != _activityLogRefreshVersion)
                    return;

                _activityLogCurrentPage = nextPage.Meta != null && nextPage.Meta.CurrentPage > 0
                    ? nextPage.Meta.CurrentPage
                    : nextPageNumber;
                _activityLogLastPage = nextPage.Meta != null && nextPage.Meta.LastPage > 0
                    ? nextPage.Meta.LastPage
                    : _activityLogLastPage;

                _loadedActivityLogs.AddRange(nextPage.Data.Where(log => log != null));
                var updatedEntries = BuildActivityLogDayGroups(_loadedActivityLogs);
                _activityLogCache.Clear();
                _activityLogCache.AddRange(updatedEntries);

                if (IsActivityPanelOpen && refreshVersion == _activityLogRefreshVersion)
                    await Application.Current.Dispatcher.InvokeAsync(() => ApplyCurrentActivityLogView());
            }
            catch (Exception)
            {
            }
            finally
            {
                IsLoadingMoreActivityLogs = false;
            }
        }

        /// <summary>
        /// Resets everything the panel shows, including the date filter. Page 0 also stops
        /// LoadMoreActivityLogsIfNeeded until the next full refresh.
        /// </summary>
        private void ClearActivityLogCache()
        {
            _activityLogCache.Clear();
            _activityLogInitialCache.Clear();
            _loadedActivityLogs.Clear();
            _activityLogCurrentPage = 0;
            _activityLogLastPage = 0;
            _activityLogNeedsRefresh = false;
            IsLoadingMoreActivityLogs = false;
            ActivityLogEntries.Clear();
            IsActivityLogLoading = false;
            ActivityLogPendingStartDate = null;
            ActivityLogFilterStartDate = null;
            ActivityLogFilterEndDate = null;
            IsActivityLogDateFilterOpen = false;
            NotifyOfPropertyChange(() => HasActivityLogEntries);
        }

        public void OpenImportItemsPanel()
        {
            if (SettingsTab == null) return;
            // A new import view model is created on each open, bound to this view model and the
            // settings tab.
            OpenSettingsChildPanel(SettingsChildPanelImportItems, new ImportItemsPanelViewModel(this, SettingsTab));
        }

        /// <summary>
        /// With no first-page cache, the current entries are left unchanged rather than cleared.
        /// </summary>
        private void RestoreInitialActivityLogEntries()
        {
            if (_activityLogInitialCache.Count == 0) return;
            ShowActivityEntries(_activityLogInitialCache);
        }

        /// <summary>
        /// Ignored while locked. Opening the picker without a complete range drops any half-made
        /// selection, so the next click starts a new range.
        /// </summary>
        public void ToggleActivityLogDateFilter()
        {
            if (!VaultSession.IsUnlocked)
                return;

            IsActivityLogDateFilterOpen = !IsActivityLogDateFilterOpen;
            if (IsActivityLogDateFilterOpen && !HasActivityLogDateFilter)
                ActivityLogPendingStartDate = null;
        }

        /// <summary>
        /// Without a complete range, the pending first click is dropped, so a half-chosen range
        /// doesn't survive closing the picker.
        /// </summary>
        public void CloseActivityLogDateFilter()
        {
            IsActivityLogDateFilterOpen = false;
            if (!HasActivityLogDateFilter)
                ActivityLogPendingStartDate = null;
        }

        /// <summary>
        /// Time of day is stripped first. A first click, or a click after a complete range, starts
        /// a new range: it sets the pending and start dates, clears the end and loads nothing. The
        /// second click puts the two days in order, so choosing a later day and then an earlier one
        /// still gives earlier-to-later. The same day twice gives a one-day range. After that the
        /// picker closes and every page is loaded.
        /// </summary>
        public async Task SelectActivityLogDateAsync(DateTime selectedDate)
        {
            selectedDate = selectedDate.Date;

            if (!ActivityLogPendingStartDate.HasValue || HasActivityLogDateFilter)
            {
                ActivityLogPendingStartDate = selectedDate;
                ActivityLogFilterStartDate = selectedDate;
                ActivityLogFilterEndDate = null;
                return;
            }

            var startDate = ActivityLogPendingStartDate.Value;
            ActivityLogPendingStartDate = null;

            if (selectedDate < startDate)
            {
                ActivityLogFilterStartDate = selectedDate;
                ActivityLogFilterEndDate = startDate;
            }
            else
            {
                ActivityLogFilterStartDate = startDate;
                ActivityLogFilterEndDate = selectedDate;
            }

            IsActivityLogDateFilterOpen = false;
            await ReloadActivityLogsForCurrentFilterAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reapplies the view from the raw logs with no filter. After a filtered load those hold
        /// every page, so the unfiltered list can show more than the first page.
        /// </summary>
        public void ClearActivityLogDateFilter()
        {
            ActivityLogPendingStartDate = null;
            ActivityLogFilterStartDate = null;
            ActivityLogFilterEndDate = null;
            IsActivityLogDateFilterOpen = false;
            ApplyCurrentActivityLogView();
        }

        /// <summary>
        /// Without a complete range it only reapplies the view. While locked it does nothing.
        /// Otherwise it replaces the raw logs and the full cache with every page and updates the
        /// visible list on the dispatcher if the panel is open. Failures are ignored and keep the
        /// previous data.
        /// </summary>
        private async Task ReloadActivityLogsForCurrentFilterAsync()
        {
            if (!HasActivityLogDateFilter)
            {
                ApplyCurrentActivityLogView();
                return;
            }

            if (!VaultSession.IsUnlocked)
                return;

            try
            {
                var allLogs = await LoadAllActivityLogsAsync().ConfigureAwait(false);
                _loadedActivityLogs.Clear();
                _loadedActivityLogs.AddRange(allLogs);
                var allEntries = BuildActivityLogDayGroups(_loadedActivityLogs);

                _activityLogCache.Clear();
                _activityLogCache.AddRange(allEntries);

                if (IsActivityPanelOpen)
                    await Application.Current.Dispatcher.InvokeAsync(() => ApplyCurrentActivityLogView());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always works from the raw logs, so switching filters never needs a new fetch. With no
        /// raw logs the view becomes empty.
        /// </summary>
        private void ApplyCurrentActivityLogView()
        {
            var sourceLogs = _loadedActivityLogs.Count > 0
                ? _loadedActivityLogs
                : Enumerable.Empty<VaultActivityLog>();

            var filteredLogs = FilterActivityLogsByCurrentRange(sourceLogs);
            ShowActivityEntries(BuildActivityLogDayGroups(filteredLogs));
        }

        /// <summary>
        /// Both ends are compared by date, so the range includes both days. A log whose timestamp
        /// fails to parse gets DateTime.MinValue and falls outside any real range.
        /// </summary>
        private IEnumerable<VaultActivityLog> FilterActivityLogsByCurrentRange(IEnumerable<VaultActivityLog> logs)
        {
            var valueLogs = logs ?? Enumerable.Empty<VaultActivityLog>();
            if (!HasActivityLogDateFilter)
                return valueLogs;

            var startDate = ActivityLogFilterStartDate.Value.Date;
            var endDate = ActivityLogFilterEndDate.Value.Date;

            return valueLogs.Where(log =>
            {
                var createdDate = GetActivityLogCreatedAt(log).Date;
                return createdDate >= startDate && createdDate <= endDate;
            });
        }

        /// <summary>
        /// Page 1 supplies the last-page count, and pages 2 to the last are then requested
        /// together. For example, a last page of 4 sends requests for pages 2, 3 and 4.
        /// Task.WhenAll keeps the order of the requests, so the logs are appended page by page.
        /// Failed responses are skipped, but a thrown exception passes to the caller. A failed
        /// first page gives an empty list.
        /// </summary>
        private async Task<List<VaultActivityLog>> LoadAllActivityLogsAsync()
        {
            var firstPage = await VaultApiCalls.VaultGetActivityLogsAsync(1).ConfigureAwait(false);
            if (firstPage == null || !firstPage.Success || firstPage.Data == null)
                return new List<VaultActivityLog>();

            var allLogs = firstPage.Data
                .Where(log => log != null)
                .ToList();

            var lastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 0
                ? firstPage.Meta.LastPage
                : 1;

            if (lastPage > 1)
            {
                var remainingPageTasks = Enumerable.Range(2, lastPage - 1)
                    .Select(page => VaultApiCalls.VaultGetActivityLogsAsync(page))
                    .ToArray();

                var remainingResponses = await Task.WhenAll(remainingPageTasks).ConfigureAwait(false);
                foreach (var response in remainingResponses)
                {
                    if (response == null || !response.Success || response.Data == null)
                    {
                        continue;
                    }

                    allLogs.AddRange(response.Data.Where(log => log != null));
                }
            }

            return allLogs;
        }

        /// <summary>
        /// Sorts newest first, then groups by calendar day. GroupBy keeps the order of first
        /// appearance, so the day groups are newest first too. Logs with unparseable timestamps
        /// sort last and are grouped under "Older".
        /// </summary>
        private List<ActivityLogDayGroup> BuildActivityLogDayGroups(IEnumerable<VaultActivityLog> logs)
        {
            var sortedLogs = (logs ?? Enumerable.Empty<VaultActivityLog>())
                .Where(log => log != null)
                .OrderByDescending(GetActivityLogCreatedAt)
                .ToList();

            return sortedLogs
                .GroupBy(log => GetActivityLogCreatedAt(log).Date)
                .Select(group => new ActivityLogDayGroup(
                    FormatActivityDayLabel(group.Key),
                    BuildActivityLogCardsForDay(group.ToList())))
                .ToList();
        }

        /// <summary>
        /// Vault lock events and logs without an item key each get their own card. The other logs
        /// share one card per item key, compared without case, with rows added in newest-first
        /// order. For example, three logs with the same item UUID on one day give one card with
        /// three rows. The card is built from the first log it meets.
        /// </summary>
        private List<ActivityLogCard> BuildActivityLogCardsForDay(IList<VaultActivityLog> dayLogs)
        {
            var cards = new List<ActivityLogCard>();
            var cardsByItem = new Dictionary<string, ActivityLogCard>(StringComparer.OrdinalIgnoreCase);

            foreach (var log in dayLogs ?? Enumerable.Empty<VaultActivityLog>())
            {
                if (log == null)
                    continue;

                if (IsStandaloneActivityCard(log))
                {
                    cards.Add(BuildStandaloneActivityCard(log));
                    continue;
                }

                var groupKey = ResolveActivityLogItemGroupKey(log);
                if (string.IsNullOrWhiteSpace(groupKey))
                {
                    cards.Add(BuildStandaloneActivityCard(log));
                    continue;
                }

                if (!cardsByItem.TryGetValue(groupKey, out var itemCard))
                {
                    itemCard = BuildItemActivityCard(log);
                    cardsByItem[groupKey] = itemCard;
                    cards.Add(itemCard);
                }

                itemCard.Rows.Add(BuildActivityLogRow(log));
            }

            return cards;
        }

        /// <summary>
        /// First looks up the vault tab's cache by UUID. Otherwise it matches by name and type
        /// among every entry, where a blank name matches any name. ResolveActivityLogItemType
        /// supplies a fallback label when the log has no type, so the type comparison is always
        /// applied.
        /// </summary>
        private PasswordEntry ResolveActivityLogCachedEntry(VaultActivityLog log)
        {
            var passwordVaultTab = PasswordVaultTab;
            if (passwordVaultTab == null)
                return null;

            var itemUuid = ResolveActivityLogItemUuid(log);
            var cachedEntry = passwordVaultTab.TryGetCachedEntryByUuid(itemUuid);
            if (cachedEntry != null)
                return cachedEntry;

            var itemName = log?.Loggable?.Data?.Name?.Trim() ?? string.Empty;
            // A name that is still ciphertext JSON cannot match any plaintext site name, so it is
            // discarded before matching.
            if (LooksLikeEncryptedActivityValue(itemName))
                itemName = string.Empty;
            if (string.IsNullOrWhiteSpace(itemName))
                itemName = GetActivityPropertyValue(log, "item_name");

            var itemType = ResolveActivityLogItemType(log);
            if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(itemType))
                return null;

            return passwordVaultTab.GetAllEntriesForSearch()
                .FirstOrDefault(entry =>
                    entry != null &&
                    (string.IsNullOrWhiteSpace(itemName) || string.Equals(entry.SiteName ?? string.Empty, itemName, StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(itemType) || string.Equals(entry.TypeName ?? string.Empty, itemType, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Prefers the cached entry's site name. Otherwise, while unlocked, it tries to decrypt the
        /// logged name with the item key, using the shared recipient key when the cached entry has
        /// one. A failed decryption keeps the raw value. A value that still looks encrypted is
        /// dropped, then the item_name property is tried, and "Vault Item" is the last resort.
        /// </summary>
        private string ResolveActivityLogItemName(VaultActivityLog log)
        {
            var itemName = log?.Loggable?.Data?.Name?.Trim() ?? string.Empty;
            var cachedEntry = ResolveActivityLogCachedEntry(log);

            if (cachedEntry != null && !string.IsNullOrWhiteSpace(cachedEntry.SiteName))
                return cachedEntry.SiteName.Trim();

            if (VaultSession.IsUnlocked && !string.IsNullOrWhiteSpace(itemName))
            {
                try
                {
                    // Reaching this point means the name was non-blank, so Loggable and Data are
                    // both non-null here.
                    var vaultItem = new VaultItem
                    {
                        Name = itemName,
                        EncryptedItemKey = log.Loggable.Data.EncryptedItemKey
                    };

                    if (cachedEntry != null && !string.IsNullOrWhiteSpace(cachedEntry.SharedEncryptedItemKey))
                    {
                        vaultItem.ShareData = new VaultItemShareData
                        {
                            EncryptedItemKeyForRecipient = cachedEntry.SharedEncryptedItemKey
                        };
                    }

                    var itemKey = VaultCrypto.GetItemKey(vaultItem);
                    var decryptedName = itemKey != null ? VaultCrypto.DecryptItemField(itemName, itemKey) : string.Empty;
                    if (!string.IsNullOrWhiteSpace(decryptedName))
                        itemName = decryptedName.Trim();
                }
                catch (Exception)
                {
                }
            }

            if (LooksLikeEncryptedActivityValue(itemName))
                itemName = string.Empty;

            if (string.IsNullOrWhiteSpace(itemName))
                itemName = GetActivityPropertyValue(log, "item_name");

            return string.IsNullOrWhiteSpace(itemName) ? "Vault Item" : itemName;
        }

        /// <summary>
        /// Treats a value as ciphertext when it mentions a quoted "ciphertext" or "nonce" key.
        /// </summary>
        private static bool LooksLikeEncryptedActivityValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = value.Trim();
            return normalized.IndexOf("\"ciphertext\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("\"nonce\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("{\"ciphertext\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Falls back from the logged type name to the item_type property, then to the shared
        /// "Activity" label, so the result is never blank.
        /// </summary>
        private static string ResolveActivityLogItemType(VaultActivityLog log)
        {
            var itemType = log?.Loggable?.Data?.TypeName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(itemType))
                itemType = GetActivityPropertyValue(log, "item_type");

            return string.IsNullOrWhiteSpace(itemType) ? SidePanelActivity : itemType;
        }

        /// <summary>
        /// Tries, in order: the UUID in the loggable metadata, the item_uuid and uuid properties,
        /// the loggable ID on the log, and the loggable's own ID. The result is trimmed, and empty
        /// when all of them are missing.
        /// </summary>
        private static string ResolveActivityLogItemUuid(VaultActivityLog log)
        {
            var itemUuid = log?.Loggable?.Data?.Meta?.Uuid?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(itemUuid))
                return itemUuid;

            itemUuid = GetActivityPropertyValue(log, "item_uuid");
            if (!string.IsNullOrWhiteSpace(itemUuid))
                return itemUuid;

            itemUuid = GetActivityPropertyValue(log, "uuid");
            if (!string.IsNullOrWhiteSpace(itemUuid))
                return itemUuid;

            var loggableUuid = log?.LoggableId?.Trim();
            if (!string.IsNullOrWhiteSpace(loggableUuid))
                return loggableUuid;

            return log?.Loggable?.Id?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A cached entry supplies its icon directly. Otherwise the raw icon hint, type code, type
        /// and name are each taken from the first non-blank source, and
        /// PasswordEntry.ResolveBadgeLucideIcon chooses the icon.
        /// </summary>
        private PackIconLucideKind ResolveActivityLogItemIcon(VaultActivityLog log)
        {
            var cachedEntry = ResolveActivityLogCachedEntry(log);
            if (cachedEntry != null)
                return cachedEntry.LucideIcon;

            var rawIcon = GetActivityPropertyValue(log, "item_type_icon");
            if (string.IsNullOrWhiteSpace(rawIcon))
                rawIcon = GetActivityPropertyValue(log, "vault_item_type_icon");
            if (string.IsNullOrWhiteSpace(rawIcon) && !string.IsNullOrWhiteSpace(log?.Loggable?.Type))
                rawIcon = log.Loggable.Type.Trim();
            if (string.IsNullOrWhiteSpace(rawIcon))
                rawIcon = log?.Icon?.Trim();
            if (string.IsNullOrWhiteSpace(rawIcon))
                rawIcon = GetActivityPropertyValue(log, "icon");

            var itemTypeCode = cachedEntry?.TypeCode?.Trim();
            if (string.IsNullOrWhiteSpace(itemTypeCode))
                itemTypeCode = GetActivityPropertyValue(log, "item_type_code");
            if (string.IsNullOrWhiteSpace(itemTypeCode))
                itemTypeCode = GetActivityPropertyValue(log, "type_code");

            var itemType = !string.IsNullOrWhiteSpace(cachedEntry?.TypeName)
                ? cachedEntry.TypeName
                : ResolveActivityLogItemType(log);

            var itemName = !string.IsNullOrWhiteSpace(cachedEntry?.SiteName)
                ? cachedEntry.SiteName
                : log?.Loggable?.Data?.Name?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(itemName))
                itemName = GetActivityPropertyValue(log, "item_name");

            return PasswordEntry.ResolveBadgeLucideIcon(rawIcon, itemTypeCode, itemType, itemName);
        }

        /// <summary>
        /// Uses the logged image when it can be rendered, else the cached entry's icon path.
        /// Returns an empty string when neither qualifies.
        /// </summary>
        private string ResolveActivityLogItemImageUrl(VaultActivityLog log)
        {
            var imageUrl = log?.Loggable?.Data?.ImageUrl?.Trim() ?? string.Empty;
            if (IsRenderableActivityLogImagePath(imageUrl))
                return imageUrl;

            var cachedEntry = ResolveActivityLogCachedEntry(log);
            var cachedImagePath = cachedEntry?.ItemIconPath?.Trim() ?? string.Empty;
            return IsRenderableActivityLogImagePath(cachedImagePath) ? cachedImagePath : string.Empty;
        }

        /// <summary>
        /// A file URI or a rooted path counts only if the file exists. For other absolute URIs only
        /// the path part is checked, so an http URI whose path ends in ".png" passes even with a
        /// query string. Relative values are judged by extension alone. An unknown extension, a
        /// missing extension or any exception gives false.
        /// </summary>
        private static bool IsRenderableActivityLogImagePath(string pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl))
                return false;

            try
            {
                var normalized = pathOrUrl.Trim();
                if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
                {
                    if (uri.IsFile && !File.Exists(uri.LocalPath))
                        return false;
                    normalized = uri.AbsolutePath;
                }
                else if (Path.IsPathRooted(normalized) && !File.Exists(normalized))
                {
                    return false;
                }

                var extension = Path.GetExtension(normalized ?? string.Empty);
                if (string.IsNullOrWhiteSpace(extension))
                    return false;

                switch (extension.Trim().ToLowerInvariant())
                {
                    case ".svg":
                    case ".svgz":
                    case ".png":
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                    case ".jfif":
                    case ".pjp":
                    case ".pjpeg":
                    case ".gif":
                    case ".bmp":
                    case ".ico":
                    case ".webp":
                    case ".tif":
                    case ".tiff":
                    case ".apng":
                    case ".xbm":
                    case ".heif":
                    case ".heic":
                    case ".avif":
                    case ".jxl":
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rules are checked in order against the lower-cased event, display name and description,
        /// and the first match wins. A failed unlock is checked before unlocked, revoked before
        /// shared, and "share_removed" gives "Revoked for …" before the later "remove" rule could
        /// make it "Deleted". The log must not be null, and the callers skip null logs.
        /// </summary>
        private static string ResolveActivityLogTitle(VaultActivityLog log)
        {
            var eventKey = ((log.Event ?? string.Empty) + "|" + (log.EventDisplayName ?? string.Empty) + "|" + (log.Description ?? string.Empty)).Trim().ToLowerInvariant();

            if (IsVaultUnlockFailedActivity(log))
                return "Vault Unlock Failed";
            if (IsVaultUnlockedActivity(log))
                return "Vault Unlocked";
            if (IsVaultLockedActivity(log))
                return "Vault Locked";
            if (eventKey.IndexOf("field_copied", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("copied to clipboard", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("copied", StringComparison.Ordinal) >= 0)
            {
                var copiedFieldLabel = ResolveActivityLogFieldLabel(log);
                return "\"" + copiedFieldLabel + "\" copied";
            }

            if (eventKey.IndexOf("view", StringComparison.Ordinal) >= 0)
                return "Vault Item Viewed";
            if (eventKey.IndexOf("download", StringComparison.Ordinal) >= 0)
                return "File Downloaded";
            if (IsShareRevokedActivity(log))
            {
                var revokedTarget = ResolveActivityShareTarget(log);
                return string.IsNullOrWhiteSpace(revokedTarget) ? "Share Revoked" : "Revoked for " + revokedTarget;
            }

            if (IsShareActivity(log))
            {
                var shareTarget = ResolveActivityShareTarget(log);
                return string.IsNullOrWhiteSpace(shareTarget) ? "Vault Item Shared" : "Shared with " + shareTarget;
            }
            if (eventKey.IndexOf("last used", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("used", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("access", StringComparison.Ordinal) >= 0)
                return "Last used";
            if (eventKey.IndexOf("modif", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("update", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("edit", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("rename", StringComparison.Ordinal) >= 0)
                return "Last modified";
            if (eventKey.IndexOf("create", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("add", StringComparison.Ordinal) >= 0)
                return "Created";
            if (eventKey.IndexOf("restore", StringComparison.Ordinal) >= 0)
                return "Restored";
            if (eventKey.IndexOf("delete", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("trash", StringComparison.Ordinal) >= 0 ||
                eventKey.IndexOf("remove", StringComparison.Ordinal) >= 0)
                return "Deleted";
            if (eventKey.IndexOf("move", StringComparison.Ordinal) >= 0)
                return "Moved";
            if (eventKey.IndexOf("share", StringComparison.Ordinal) >= 0)
                return "Shared";

            // With no keyword match, the raw display name, then the description, then the event is
            // shown, or "Activity" when all are blank.
            var fallback = (log.EventDisplayName ?? log.Description ?? log.Event ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(fallback) ? SidePanelActivity : fallback;
        }

        /// <summary>
        /// Lock and share events get fixed wording. Anything else shows the item type, then the
        /// category, then the severity, and can be empty.
        /// </summary>
        private static string ResolveActivityLogDetail(VaultActivityLog log)
        {
            if (IsVaultUnlockFailedActivity(log))
                return "Vault unlock attempt failed";
            if (IsVaultUnlockedActivity(log))
                return "Vault unlocked successfully";
            if (IsVaultLockedActivity(log))
                return log?.Description?.IndexOf("inactivity", StringComparison.OrdinalIgnoreCase) >= 0 ? "Due to inactivity" : "Vault locked";

            if (IsShareRevokedActivity(log))
                return "Vault share access removed";
            if (IsShareActivity(log))
                return "Vault item shared";

            var category = (log.Category ?? string.Empty).Trim();
            var itemType = log?.Loggable?.Data?.TypeName?.Trim() ?? string.Empty;
            var severity = (log.Severity ?? string.Empty).Trim();

            var itemTypeOrCategory = string.IsNullOrWhiteSpace(itemType) ? category : itemType;
            if (string.IsNullOrWhiteSpace(itemTypeOrCategory))
                itemTypeOrCategory = severity;
            return itemTypeOrCategory;
        }

        /// <summary>
        /// The quoted label in copy titles, defaulting to "Field" when the log has no field_label
        /// property.
        /// </summary>
        private static string ResolveActivityLogFieldLabel(VaultActivityLog log)
        {
            var fieldLabel = GetActivityPropertyValue(log, "field_label");
            if (!string.IsNullOrWhiteSpace(fieldLabel))
                return fieldLabel;

            return "Field";

        }

        /// <summary>
        /// Missing properties, a null dictionary or a blank key all give an empty string, so
        /// callers can chain fallbacks on IsNullOrWhiteSpace.
        /// </summary>
        private static string GetActivityPropertyValue(VaultActivityLog log, string key)
        {
            if (log?.Properties == null || string.IsNullOrWhiteSpace(key))
                return string.Empty;

            return log.Properties.TryGetValue(key, out var value)
                ? (value ?? string.Empty).Trim()
                : string.Empty;
        }

        /// <summary>
        /// "unshare" and "share_removed" also contain "share", so revoked events are excluded here
        /// explicitly.
        /// </summary>
        private static bool IsShareActivity(VaultActivityLog log)
        {
            var eventKey = BuildActivityEventKey(log);
            return eventKey.IndexOf("share", StringComparison.Ordinal) >= 0 && !IsShareRevokedActivity(log);
        }

        private static bool IsShareRevokedActivity(VaultActivityLog log)
        {
            var eventKey = BuildActivityEventKey(log);
            return eventKey.IndexOf("revoke", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("revoked", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("unshare", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("share_removed", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("share removed", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Takes the first non-blank recipient property in the order listed. Otherwise it pulls the
        /// first email-shaped text out of the description, or returns an empty string.
        /// </summary>
        private static string ResolveActivityShareTarget(VaultActivityLog log)
        {
            var candidates = new[]
            {
                GetActivityPropertyValue(log, "recipient_email"),
                GetActivityPropertyValue(log, "recipient_name"),
                GetActivityPropertyValue(log, "email"),
                GetActivityPropertyValue(log, "shared_with"),
                GetActivityPropertyValue(log, "shared_to"),
                GetActivityPropertyValue(log, "target_email"),
                GetActivityPropertyValue(log, "target_name")
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate;
            }

            var description = log?.Description ?? string.Empty;
            var match = System.Text.RegularExpressions.Regex.Match(description, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Builds the same key as ResolveActivityLogTitle, but a null log gives an empty key
        /// instead of throwing.
        /// </summary>
        private static string BuildActivityEventKey(VaultActivityLog log)
        {
            return ((log?.Event ?? string.Empty) + "|" + (log?.EventDisplayName ?? string.Empty) + "|" + (log?.Description ?? string.Empty))
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Parses the timestamp with the invariant culture and formats it in the current culture.
        /// If parsing fails, it uses the server's relative-time text.
        /// </summary>
        private static string FormatActivityLogTimestamp(string createdAt, string relativeTime)
        {
            if (DateTime.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
                return parsedDate.ToString("dd MMMM yyyy, h:mm tt");

            return string.IsNullOrWhiteSpace(relativeTime) ? string.Empty : relativeTime.Trim();
        }

        /// <summary>
        /// Invariant formatting keeps the hour and AM/PM marker stable across cultures, for example
        /// "3:07 PM". When parsing fails, the server's own time text is used.
        /// </summary>
        private static string FormatActivityLogTimeOnly(string createdAt, string createdAtTime)
        {
            if (DateTime.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
                return parsedDate.ToString("h:mm tt", CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(createdAtTime))
                return createdAtTime.Trim();

            return string.Empty;
        }

        /// <summary>
        /// DateTime.MinValue marks logs with unparseable timestamps and becomes "Older". The input
        /// is already a date, so it compares directly with today and yesterday. Other days use day,
        /// abbreviated month and year.
        /// </summary>
        private static string FormatActivityDayLabel(DateTime date)
        {
            if (date.Date == DateTime.MinValue.Date)
                return "Older";

            var today = DateTime.Today;
            if (date == today)
                return "Today";
            if (date == today.AddDays(-1))
                return "Yesterday";

            return date.ToString("dd MMM yyyy");
        }

        /// <summary>
        /// Values without an offset are taken as local time, and values with an offset are
        /// converted to local, so grouping and filtering use the user's calendar days. Parse
        /// failures give DateTime.MinValue.
        /// </summary>
        private static DateTime GetActivityLogCreatedAt(VaultActivityLog log)
        {
            if (log != null &&
                DateTime.TryParse(log.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
            {
                return parsedDate;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// The key mixes the raw icon name, the already resolved title and the event, so the
        /// normalized title drives most choices. For example, the title "Vault Item Viewed"
        /// contains "view" and gives the eye icon. Lock events are checked first, failed unlock
        /// before unlocked.
        /// </summary>
        private static PackIconLucideKind ResolveActivityLogIcon(VaultActivityLog log, string title)
        {
            var iconKey = ((log.Icon ?? string.Empty) + "|" + (title ?? string.Empty) + "|" + (log.Event ?? string.Empty)).ToLowerInvariant();

            if (IsVaultUnlockFailedActivity(log))
                return PackIconLucideKind.BadgeInfo;
            if (IsVaultUnlockedActivity(log))
                return PackIconLucideKind.LockKeyholeOpen;
            if (IsVaultLockedActivity(log))
                return PackIconLucideKind.LockKeyhole;
            if (iconKey.IndexOf("copied", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Copy;
            if (iconKey.IndexOf("view", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Eye;
            if (iconKey.IndexOf("download", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Download;
            if (iconKey.IndexOf("last used", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("clock", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("access", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("used", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Clock3;
            if (iconKey.IndexOf("modif", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("update", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("edit", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("pencil", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("rename", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.PencilLine;
            if (iconKey.IndexOf("create", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("add", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.PenLine;
            if (iconKey.IndexOf("restore", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.RotateCcw;
            if (iconKey.IndexOf("delete", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("trash", StringComparison.Ordinal) >= 0 ||
                iconKey.IndexOf("remove", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Trash2;
            if (iconKey.IndexOf("move", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.FolderInput;
            if (iconKey.IndexOf("share", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Share2;

            return PackIconLucideKind.History;
        }

        /// <summary>
        /// Copy, share and revoke events, a failed unlock, an unlock and a lock each get a fixed
        /// colour, and everything else gets a neutral default. Copy is tested on the title and
        /// event text only.
        /// </summary>
        private static string ResolveActivityLogIconBrush(VaultActivityLog log, string title)
        {
            var eventKey = ((title ?? string.Empty) + "|" + (log?.Event ?? string.Empty)).Trim().ToLowerInvariant();

            if (eventKey.IndexOf("copied", StringComparison.Ordinal) >= 0)
                return "#F3C623";
            if (IsShareActivity(log) || IsShareRevokedActivity(log))
                return "#F3C623";
            if (IsVaultUnlockFailedActivity(log))
                return "#F3C623";
            if (IsVaultUnlockedActivity(log))
                return "#EEEEEE";
            if (IsVaultLockedActivity(log))
                return "#357BFF";

            return "#AEB7B5";
        }

        /// <summary>
        /// "vault_unlock" also matches "vault_unlock_failed", so every caller tests
        /// IsVaultUnlockFailedActivity before this.
        /// </summary>
        private static bool IsVaultUnlockedActivity(VaultActivityLog log)
        {
            var eventKey = ((log?.Event ?? string.Empty) + "|" + (log?.Description ?? string.Empty)).ToLowerInvariant();
            return eventKey.IndexOf("vault_unlocked", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault_unlock", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault unlocked", StringComparison.Ordinal) >= 0;
        }

        private static bool IsVaultUnlockFailedActivity(VaultActivityLog log)
        {
            var eventKey = ((log?.Event ?? string.Empty) + "|" + (log?.Description ?? string.Empty)).ToLowerInvariant();
            return eventKey.IndexOf("vault_unlock_failed", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault unlock failed", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("unlock attempt failed", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// "vault_lock" is not part of "vault_unlock", so unlock events don't match here. Callers
        /// still test the unlock checks first.
        /// </summary>
        private static bool IsVaultLockedActivity(VaultActivityLog log)
        {
            var eventKey = ((log?.Event ?? string.Empty) + "|" + (log?.Description ?? string.Empty)).ToLowerInvariant();
            return eventKey.IndexOf("vault_locked", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault_lock", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault locked", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Lock events and logs without a usable item key get a card of their own rather than
        /// joining an item card.
        /// </summary>
        private bool IsStandaloneActivityCard(VaultActivityLog log)
        {
            return IsVaultUnlockedActivity(log) ||
                   IsVaultUnlockFailedActivity(log) ||
                   IsVaultLockedActivity(log) ||
                   string.IsNullOrWhiteSpace(ResolveActivityLogItemGroupKey(log));
        }

        /// <summary>
        /// A UUID wins. Lock events without one get no key. Anything else uses name and type joined
        /// by a pipe. The name and type resolvers never return blank, so logs with neither a UUID
        /// nor a readable name all share the key "Vault Item|Activity" and merge into one card per
        /// day.
        /// </summary>
        private string ResolveActivityLogItemGroupKey(VaultActivityLog log)
        {
            var itemUuid = ResolveActivityLogItemUuid(log);
            if (!string.IsNullOrWhiteSpace(itemUuid))
                return itemUuid;

            if (IsVaultUnlockedActivity(log) || IsVaultUnlockFailedActivity(log) || IsVaultLockedActivity(log))
                return string.Empty;

            var itemName = ResolveActivityLogItemName(log);
            var itemType = ResolveActivityLogItemType(log);
            var groupKey = (itemName + "|" + itemType).Trim('|', ' ');
            return string.IsNullOrWhiteSpace(groupKey) ? string.Empty : groupKey;
        }

        /// <summary>
        /// The header is fixed to "Vault" and the detail text goes in the secondary line. The card
        /// carries only the row for its own log.
        /// </summary>
        private ActivityLogCard BuildStandaloneActivityCard(VaultActivityLog log)
        {
            var detail = ResolveActivityLogDetail(log);
            return new ActivityLogCard(
                "Vault",
                string.Empty,
                detail,
                ResolveStandaloneActivityIcon(log),
                ResolveStandaloneActivityIconBackground(log),
                ResolveStandaloneActivityIconForeground(log),
                string.Empty,
                string.Empty,
                false,
                new[] { BuildActivityLogRow(log) });
        }

        /// <summary>
        /// The header comes from the first (newest) log for the item, and the caller appends a row
        /// per log. The cached-entry lookup is repeated inside the name, icon and image resolvers.
        /// </summary>
        private ActivityLogCard BuildItemActivityCard(VaultActivityLog log)
        {
            var cachedEntry = ResolveActivityLogCachedEntry(log);
            var itemName = ResolveActivityLogItemName(log);
            var itemType = ResolveActivityLogItemType(log);
            var secondaryText = cachedEntry == null ? string.Empty : cachedEntry.SecondaryText ?? string.Empty;

            return new ActivityLogCard(
                itemName,
                itemType,
                secondaryText,
                ResolveActivityLogItemIcon(log),
                "#FFFFFF",
                "#101828",
                ResolveActivityLogItemImageUrl(log),
                string.Empty,
                false,
                null);
        }

        /// <summary>
        /// The title is resolved first because both the icon and the brush are chosen partly from
        /// its wording.
        /// </summary>
        private static ActivityLogRow BuildActivityLogRow(VaultActivityLog log)
        {
            var title = ResolveActivityLogTitle(log);
            var icon = ResolveActivityLogIcon(log, title);
            var iconBrush = ResolveActivityLogIconBrush(log, title);
            var timestampText = FormatActivityLogTimeOnly(log?.CreatedAt, log?.CreatedAtTime);
            return new ActivityLogRow(title, timestampText, icon, iconBrush);
        }

        /// <summary>
        /// Lock events get fixed icons. Anything else is titled and then goes through the same icon
        /// rules as a row.
        /// </summary>
        private static PackIconLucideKind ResolveStandaloneActivityIcon(VaultActivityLog log)
        {
            if (IsVaultUnlockFailedActivity(log))
                return PackIconLucideKind.BadgeInfo;
            if (IsVaultUnlockedActivity(log))
                return PackIconLucideKind.LockKeyholeOpen;
            if (IsVaultLockedActivity(log))
                return PackIconLucideKind.LockKeyhole;

            var title = ResolveActivityLogTitle(log);
            return ResolveActivityLogIcon(log, title);
        }

        /// <summary>
        /// The three lock-related states share the same two background colours, and everything else
        /// uses the default.
        /// </summary>
        private static string ResolveStandaloneActivityIconBackground(VaultActivityLog log)
        {
            if (IsVaultUnlockFailedActivity(log))
                return "#2B3130";
            if (IsVaultUnlockedActivity(log))
                return "#1B2F2A";
            if (IsVaultLockedActivity(log))
                return "#1B2F2A";

            return "#2B3130";
        }

        /// <summary>
        /// Matches the row brush for lock events, so the header icon and the row icon agree.
        /// Anything else uses the default foreground.
        /// </summary>
        private static string ResolveStandaloneActivityIconForeground(VaultActivityLog log)
        {
            if (IsVaultUnlockFailedActivity(log))
                return "#F3C623";
            if (IsVaultUnlockedActivity(log))
                return "#EEEEEE";
            if (IsVaultLockedActivity(log))
                return "#357BFF";

            return "#FFFFFF";
        }

        /// <summary>
        /// Immutable, with a fallback brush when none is given.
        /// </summary>
        public class ActivityLogRow
        {
            public ActivityLogRow(string title, string timestampText, PackIconLucideKind icon, string iconBrush)
            {
                Title = title;
                TimestampText = timestampText;
                Icon = icon;
                IconBrush = string.IsNullOrWhiteSpace(iconBrush) ? "#D1D8D6" : iconBrush;
            }

            public string Title { get; }
            public string TimestampText { get; }
            public PackIconLucideKind Icon { get; }
            public string IconBrush { get; }
        }

        /// <summary>
        /// Blank header values are replaced with defaults. Rows is a mutable copy, so
        /// BuildActivityLogCardsForDay can append rows after creating the card.
        /// </summary>
        public class ActivityLogCard
        {
            public ActivityLogCard(
                string headerTitle,
                string headerSubtitle,
                string secondaryText,
                PackIconLucideKind headerIcon,
                string headerIconBackground,
                string headerIconForeground,
                string headerImageUrl,
                string cardTimestampText,
                bool isStandaloneEvent,
                IEnumerable<ActivityLogRow> rows)
            {
                HeaderTitle = string.IsNullOrWhiteSpace(headerTitle) ? SidePanelActivity : headerTitle;
                HeaderSubtitle = headerSubtitle ?? string.Empty;
                SecondaryText = secondaryText ?? string.Empty;
                HeaderIcon = headerIcon;
                HeaderIconBackground = string.IsNullOrWhiteSpace(headerIconBackground) ? "#2B3130" : headerIconBackground;
                HeaderIconForeground = string.IsNullOrWhiteSpace(headerIconForeground) ? "#FFFFFF" : headerIconForeground;
                HeaderImageUrl = headerImageUrl ?? string.Empty;
                CardTimestampText = cardTimestampText ?? string.Empty;
                IsStandaloneEvent = isStandaloneEvent;
                Rows = new ObservableCollection<ActivityLogRow>(rows ?? Enumerable.Empty<ActivityLogRow>());
            }

            public string HeaderTitle { get; }
            public string HeaderSubtitle { get; }
            public string SecondaryText { get; }
            public PackIconLucideKind HeaderIcon { get; }
            public string HeaderIconBackground { get; }
            public string HeaderIconForeground { get; }
            public string HeaderImageUrl { get; }
            public string CardTimestampText { get; }
            public bool IsStandaloneEvent { get; }
            public bool IsItemCard => !IsStandaloneEvent;
            public bool HasHeaderImage => !string.IsNullOrWhiteSpace(HeaderImageUrl);
            public ObservableCollection<ActivityLogRow> Rows { get; }
        }

        /// <summary>
        /// A blank day label becomes "Activity". The cards are copied into an observable collection
        /// for binding.
        /// </summary>
        public class ActivityLogDayGroup
        {
            public ActivityLogDayGroup(string dayLabel, IEnumerable<ActivityLogCard> cards)
            {
                DayLabel = string.IsNullOrWhiteSpace(dayLabel) ? SidePanelActivity : dayLabel;
                Cards = new ObservableCollection<ActivityLogCard>(cards ?? Enumerable.Empty<ActivityLogCard>());
            }

            public string DayLabel { get; }
            public ObservableCollection<ActivityLogCard> Cards { get; }
        }
    }
}
