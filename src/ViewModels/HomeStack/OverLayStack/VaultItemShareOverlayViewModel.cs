/*
 * Runs the share overlay for a single password-vault item or a single vault folder. It loads
 * family-vault access, existing direct shares and public links from VaultApiCalls, and lets the
 * user create or revoke each kind. A direct share unwraps the item key with the session's private
 * key and rewraps it for the recipient's public key before the request goes out; a folder share
 * does the same for the items on each page of the folder it fetches. A public link gets an
 * encrypted package from VaultCrypto, and the client-side secret is added as a URL fragment and
 * copied once. API work resumes off the UI thread, so collection and bound-property updates made
 * after an await go through the application Dispatcher. The IsBusy and IsCreatingPublicLink flags
 * stop a second action of the same kind while one runs, and status messages clear themselves after
 * a timer.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    /// <summary>
    /// Derives from Caliburn.Micro's Screen, so NotifyOfPropertyChange drives the bindings. The
    /// nested classes at the end are read-only display rows and option models built from API
    /// responses; only PublicLinkItem raises change notifications of its own.
    /// </summary>
    public class VaultItemShareOverlayViewModel : Screen
    {
        /// <summary>
        /// PublicLinkItem uses this prefix when the server returns only a token for a link and no
        /// public URL: the token is appended directly to the prefix.
        /// </summary>
        private const string PublicShareBaseUrl = "https://links.example/share/";
        private readonly HomeViewModel _homeViewModel;
        private readonly PasswordVaultViewModel _vaultViewModel;
        /// <summary>
        /// Set only through the folder constructor. When blank, ItemUuid and ItemName fall back to
        /// the vault view model's SelectedEntry, so item shares follow whatever entry is selected
        /// there.
        /// </summary>
        private readonly string _overrideItemUuid;
        private readonly string _overrideItemName;
        /// <summary>
        /// Fixed at construction. It selects the folder API calls, hides the Public tab and
        /// relabels the permission texts; nothing changes it later.
        /// </summary>
        private readonly bool _isFolderShare;
        /// <summary>
        /// Holds one of "Family", "Users" or "Public" after the ActiveTab setter has normalized it.
        /// It is null until the constructor assigns the first tab.
        /// </summary>
        private string _activeTab;
        private bool _hasFamilyAccess;
        private bool _isFamilyMembersLoading;
        private bool _isExistingSharesLoading;
        /// <summary>
        /// Tells "not fetched yet" apart from "fetched and empty", so the empty-family message is
        /// not shown while the first load is still running. The code in this class only ever sets
        /// it to true.
        /// </summary>
        private bool _hasResolvedFamilyMembers;
        private PublicLinkItem _selectedPublicAccessLogLink;
        private SharePermissionOption _selectedPermission;
        private FamilyMemberItem _selectedFamilyMember;
        private ExpirationOption _selectedExpiration;
        private ExpirationOption _selectedFolderExpiration;
        private bool _canEditItems;
        private bool _canDeleteItems;
        private bool _canReshareItems;
        private bool _isPermissionDropdownOpen;
        private PublicPermissionOption _selectedPublicPermission;
        private bool _isPublicPasswordEnabled;
        private bool _isPublicPasswordVisible;
        private string _publicSharePassword = string.Empty;
        /// <summary>
        /// Bounds for the password generator. Both the GeneratorLength setter and
        /// BuildGeneratedPassword clamp to them, so a length outside 8..64 can never reach the
        /// builder.
        /// </summary>
        private const int PublicGeneratorMinLength = 8;
        private const int PublicGeneratorMaxLength = 64;
        private bool _isPublicPasswordGeneratorOpen;
        private string _generatedPublicPassword = string.Empty;
        private bool _isGeneratedPublicPasswordCopied;
        /// <summary>
        /// A default of 16 with upper case, digits and symbols all on scores 6 in
        /// EvaluateGeneratedPasswordStrength: both length points plus all four character classes,
        /// which the builder always includes. That is rated "Strong".
        /// </summary>
        private int _publicGeneratorLength = 16;
        private bool _publicGeneratorUseUpper = true;
        private bool _publicGeneratorUseDigits = true;
        private bool _publicGeneratorUseSymbols = true;
        private bool _isPublicDownloadAllowed;
        private bool _isPublicCopyAllowed;
        private ExpirationOption _selectedPublicExpiration;
        private MaxViewsOption _selectedMaxViews;
        /// <summary>
        /// Null means unlimited views. It is kept in step with _publicMaxViewsText by both setters,
        /// which write each other's field directly so they do not parse or format in a loop.
        /// </summary>
        private int? _publicMaxViewsValue;
        private string _publicMaxViewsText = string.Empty;
        private string _userEmail = string.Empty;
        private string _familyInviteEmail = string.Empty;
        private bool _isInviteEditorVisible;
        private bool _isBusy;
        private bool _isCreatingPublicLink;
        private string _statusMessage = string.Empty;
        private bool _isError;
        /// <summary>
        /// At most one live timer. StartStatusDismissTimer stops and drops the previous one before
        /// it creates a new one, so only the newest message decides when the status clears.
        /// </summary>
        private DispatcherTimer _statusDismissTimer;

        /// <summary>
        /// Item share in the non-centered layout: the public expiry defaults to one day and copy
        /// starts allowed.
        /// </summary>
        public VaultItemShareOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vaultViewModel)
            : this(homeViewModel, vaultViewModel, null, null, false, false)
        {
        }

        /// <summary>
        /// Item share where the caller picks the layout. isCenteredOverlay only changes the default
        /// public expiry and whether copy starts allowed.
        /// </summary>
        public VaultItemShareOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vaultViewModel, bool isCenteredOverlay)
            : this(homeViewModel, vaultViewModel, null, null, false, isCenteredOverlay)
        {
        }

        /// <summary>
        /// Folder share. The folder uuid becomes the override uuid that every folder API call uses,
        /// and the layout is always centered.
        /// </summary>
        public VaultItemShareOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vaultViewModel,
                                              string folderUuid, string folderName)
            : this(homeViewModel, vaultViewModel, folderUuid, folderName, true, true)
        {
        }

        /// <summary>
        /// Builds every option list first and then assigns the defaults through the public setters.
        /// The order matters: setters such as SelectedPublicPermission and SelectedMaxViews copy
        /// values into other properties, and those copies need the lists to exist.
        /// </summary>
        private VaultItemShareOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vaultViewModel,
                                               string overrideItemUuid, string overrideItemName,
                                               bool isFolderShare, bool isCenteredOverlay)
        {
            _homeViewModel = homeViewModel;
            _vaultViewModel = vaultViewModel;
            _overrideItemUuid = overrideItemUuid;
            _overrideItemName = overrideItemName;
            _isFolderShare = isFolderShare;

            PermissionOptions = new ObservableCollection<SharePermissionOption>
            {
                new SharePermissionOption("view", "Can view"),
                new SharePermissionOption("edit", "Can edit"),
                new SharePermissionOption("reshare", "Can reshare")
            };

            // Each entry gives the same span in minutes, hours and, where it is whole, days. For
            // example "3d" is 4320 minutes = 72 hours = 3 days. CreatePublicLink passes the
            // Minutes and Hours of the selected entry to the request factory.
            ExpirationOptions = new ObservableCollection<ExpirationOption>
            {
                new ExpirationOption("1h", "1 Hour", minutes: 60, hours: 1, days: null),
                new ExpirationOption("6h", "6 Hours", minutes: 360, hours: 6, days: null),
                new ExpirationOption("24h", "1 Day", minutes: 1440, hours: 24, days: 1),
                new ExpirationOption("3d", "3 Days", minutes: 4320, hours: 72, days: 3),
                new ExpirationOption("7d", "7 Days", minutes: 10080, hours: 168, days: 7),
                new ExpirationOption("30d", "30 Days", minutes: 43200, hours: 720, days: 30)
            };

            // Holds the same spans as ExpirationOptions in a separate collection for the centered
            // layout. Its first entry, "1h", becomes the default public expiry there.
            ModalPublicExpirationOptions = new ObservableCollection<ExpirationOption>
            {
                new ExpirationOption("1h", "1 Hour", minutes: 60, hours: 1, days: null),
                new ExpirationOption("6h", "6 Hours", minutes: 360, hours: 6, days: null),
                new ExpirationOption("24h", "1 Day", minutes: 1440, hours: 24, days: 1),
                new ExpirationOption("3d", "3 Days", minutes: 4320, hours: 72, days: 3),
                new ExpirationOption("7d", "7 Days", minutes: 10080, hours: 168, days: 7),
                new ExpirationOption("30d", "30 Days", minutes: 43200, hours: 720, days: 30)
            };

            // "never" carries no Days, so a share made with it sends ExpiresInDays as null. Both
            // folder shares and direct item shares read their expiry from this list through
            // SelectedFolderExpiration.
            FolderExpirationOptions = new ObservableCollection<ExpirationOption>
            {
                new ExpirationOption("never", "Never"),
                new ExpirationOption("1d", "1 Day", days: 1),
                new ExpirationOption("7d", "7 Days", days: 7),
                new ExpirationOption("30d", "30 Days", days: 30),
                new ExpirationOption("90d", "90 Days", days: 90),
                new ExpirationOption("1yr", "1 Year", days: 365)
            };

            // Each public permission is a fixed pair of download and copy flags. Selecting one
            // overwrites IsPublicDownloadAllowed and IsPublicCopyAllowed with that pair.
            PublicPermissionOptions = new ObservableCollection<PublicPermissionOption>
            {
                new PublicPermissionOption("view", "Can view", false, false),
                new PublicPermissionOption("download", "Can view & download", true, false),
                new PublicPermissionOption("copy", "Can view & copy", false, true),
                new PublicPermissionOption("full", "Can view, download & copy", true, true)
            };

            // "unlimited" has a null Value, which flows into PublicMaxViewsValue and makes
            // IsUnlimitedPublicMaxViews true.
            MaxViewsOptions = new ObservableCollection<MaxViewsOption>
            {
                new MaxViewsOption("unlimited", "Unlimited", null),
                new MaxViewsOption("1", "1", 1),
                new MaxViewsOption("10", "10", 10),
                new MaxViewsOption("50", "50", 50),
                new MaxViewsOption("100", "100", 100)
            };

            FamilyMembers = new ObservableCollection<FamilyMemberItem>();
            ExistingShares = new ObservableCollection<ExistingShareItem>();
            ExistingPublicLinks = new ObservableCollection<PublicLinkItem>();
            // The active-link properties are computed from this collection on every read, so each
            // Add or Clear must raise their change notifications through this handler.
            ExistingPublicLinks.CollectionChanged += ExistingPublicLinks_CollectionChanged;
            PublicAccessLogEntries = new ObservableCollection<PublicAccessLogEntry>();
            // The attempts count and the empty state of the log overlay come from this collection,
            // so they are refreshed whenever entries are added or cleared.
            PublicAccessLogEntries.CollectionChanged += PublicAccessLogEntries_CollectionChanged;

            SelectedPermission = PermissionOptions.FirstOrDefault();
            // Prefers the one-day entry. The fallback to the first entry only matters if the list
            // no longer holds a "24h" key.
            SelectedExpiration = ExpirationOptions.FirstOrDefault(o => o.Key == "24h") ?? ExpirationOptions.FirstOrDefault();
            SelectedFolderExpiration = FolderExpirationOptions.FirstOrDefault();
            // The centered layout defaults to its first modal entry, one hour. The side layout
            // defaults to one day from the shared item list.
            SelectedPublicExpiration = isCenteredOverlay
                ? ModalPublicExpirationOptions.FirstOrDefault()
                : ExpirationOptions.FirstOrDefault(o => o.Key == "24h") ?? ExpirationOptions.FirstOrDefault();
            SelectedMaxViews = MaxViewsOptions.FirstOrDefault();
            // The first public option is view-only, so this assignment also sets download and copy
            // to false through the setter.
            SelectedPublicPermission = PublicPermissionOptions.FirstOrDefault();
            PublicMaxViewsText = string.Empty;
            // These two assignments run after the permission default. In the non-centered layout
            // copy therefore ends up allowed even though the selected option has AllowCopy false.
            IsPublicDownloadAllowed = false;
            IsPublicCopyAllowed = !isCenteredOverlay;
            // Family access is still false at this point, so "Users" is the only tab that can
            // hold. ReloadAsync switches to Family once access is confirmed.
            ActiveTab = "Users";
        }

        public ObservableCollection<SharePermissionOption> PermissionOptions { get; }

        public ObservableCollection<ExpirationOption> ExpirationOptions { get; }

        public ObservableCollection<ExpirationOption> ModalPublicExpirationOptions { get; }

        public ObservableCollection<ExpirationOption> FolderExpirationOptions { get; }

        public ObservableCollection<PublicPermissionOption> PublicPermissionOptions { get; }

        public ObservableCollection<MaxViewsOption> MaxViewsOptions { get; }

        public ObservableCollection<FamilyMemberItem> FamilyMembers { get; }

        public ObservableCollection<ExistingShareItem> ExistingShares { get; }

        public ObservableCollection<PublicLinkItem> ExistingPublicLinks { get; }

        public ObservableCollection<PublicAccessLogEntry> PublicAccessLogEntries { get; }

        public bool ShowTabSelector => !_isFolderShare;

        public bool ShowFamilyAndPublicTabs => !_isFolderShare;

        /// <summary>
        /// Recomputed from AuthSession on every read, with no cached value and no change
        /// notification. Bindings see a new value only when another property change makes them read
        /// it again.
        /// </summary>
        public bool IsPasswordVaultPremiumUser => ResolvePasswordVaultPremiumUser();

        /// <summary>
        /// Needs both an active premium subscription and confirmed membership or ownership of an
        /// active family vault.
        /// </summary>
        public bool CanUseFamilySharing => IsPasswordVaultPremiumUser && HasFamilyAccess;

        public bool ShowFamilyTab => CanUseFamilySharing;

        /// <summary>
        /// Exactly one of these four layout flags is true at any time, chosen by share kind (item
        /// or folder) and by CanUseFamilySharing.
        /// </summary>
        public bool ShowItemFamilyTabs => IsItemShare && CanUseFamilySharing;

        public bool ShowItemUsersPublicTabs => IsItemShare && !CanUseFamilySharing;

        public bool ShowFolderFamilyTabs => IsFolderShare && CanUseFamilySharing;

        public bool ShowFolderUsersOnlyTabs => IsFolderShare && !CanUseFamilySharing;

        public bool IsFolderShare => _isFolderShare;

        public bool IsItemShare => !_isFolderShare;

        public string OverlayTitle => _isFolderShare ? "Share Vault Folder" : "Share Vault Item";

        public string CanEditLabel => _isFolderShare ? "Can edit items" : "Can edit";

        public string CanDeleteLabel => _isFolderShare ? "Can delete items" : "Can delete";

        public string FamilyShareSubtitle => _isFolderShare
            ? "Select a family member to share this folder with"
            : "Select a family member to share this item with";

        public string EmptyFamilyShareSubtitle => _isFolderShare
            ? "Invite family members to your vault to share folders with them"
            : "Invite family members to your vault to share items with them";

        public string FamilyShareButtonLabel => _isFolderShare ? "Share Folder" : "Share Item";

        /// <summary>
        /// Builds the text from the three flags. For example, edit and reshare on an item give "Can
        /// view, edit, reshare"; for a folder the reshare flag is left out even when it is set.
        /// </summary>
        public string PermissionSummaryText
        {
            get
            {
                var labels = new List<string> { "Can view" };
                if (CanEditItems) labels.Add("edit");
                if (CanDeleteItems) labels.Add("delete");
                if (IsItemShare && CanReshareItems) labels.Add("reshare");
                return string.Join(", ", labels);
            }
        }

        /// <summary>
        /// The override name wins when it is not blank. Otherwise the selected entry's site name is
        /// used, and "Vault Item" when there is none.
        /// </summary>
        public string ItemName
        {
            get
            {
                return string.IsNullOrWhiteSpace(_overrideItemName)
                    ? _vaultViewModel?.SelectedEntry?.SiteName ?? "Vault Item"
                    : _overrideItemName;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when nothing resolves. ReloadAsync and
        /// CreatePublicLink both treat a blank value as no item selected.
        /// </summary>
        public string ItemUuid
        {
            get
            {
                return string.IsNullOrWhiteSpace(_overrideItemUuid)
                    ? _vaultViewModel?.SelectedEntry?.Uuid ?? string.Empty
                    : _overrideItemUuid;
            }
        }

        /// <summary>
        /// These count labels return empty text instead of "0" when their collection is empty.
        /// </summary>
        public string FamilyCountLabel => FamilyMembers.Count > 0 ? FamilyMembers.Count.ToString(CultureInfo.InvariantCulture) : string.Empty;

        public string UsersCountLabel => ExistingShares.Count > 0 ? ExistingShares.Count.ToString(CultureInfo.InvariantCulture) : string.Empty;

        public string PublicCountLabel => ExistingPublicLinks.Count > 0 ? ExistingPublicLinks.Count.ToString(CultureInfo.InvariantCulture) : string.Empty;

        /// <summary>
        /// Unlike the count labels above, this one returns "0" when no link is active.
        /// </summary>
        public string ActivePublicCountLabel => ActiveSecurePublicLinks.Count().ToString(CultureInfo.InvariantCulture);

        public bool HasFamilyMembers => FamilyMembers.Count > 0;

        /// <summary>
        /// Stays false until the family members are resolved, so an empty list during the first
        /// load does not count as no members.
        /// </summary>
        public bool HasNoFamilyMembers => HasResolvedFamilyMembers && FamilyMembers.Count == 0;

        /// <summary>
        /// True only while loading, before resolution, and with an empty list. Members shown from
        /// the cache therefore hide the loading state even while the fresh fetch is still running.
        /// </summary>
        public bool ShowFamilyMembersLoadingState => IsFamilyMembersLoading && !HasResolvedFamilyMembers && FamilyMembers.Count == 0;

        public string FamilyMemberShareButtonLabel => _isFolderShare ? "Share Folder" : "Share with Family Member";

        public bool HasExistingShares => ExistingShares.Count > 0;

        /// <summary>
        /// Returns the same value as HasExistingShares.
        /// </summary>
        public bool HasExistingSharesCount => ExistingShares.Count > 0;

        public bool ShowExistingSharesLoadingState => IsExistingSharesLoading;

        public bool HasPublicLinks => ExistingPublicLinks.Count > 0;

        public bool IsPublicAccessLogsOverlayOpen => SelectedPublicAccessLogLink != null;

        public bool HasPublicAccessLogEntries => PublicAccessLogEntries.Count > 0;

        public string PublicAccessLogsOverlayTitle => "Access Logs";

        public string PublicAccessLogsOverlaySubtitle => "View detailed access history for this public link";

        public string PublicAccessLogsAttemptsLabel => PublicAccessLogEntries.Count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the server's ViewCount of the link whose logs are open, or "0" when no link is
        /// selected.
        /// </summary>
        public string PublicAccessLogsTotalViewsLabel => SelectedPublicAccessLogLink?.Source != null
            ? SelectedPublicAccessLogLink.Source.ViewCount.ToString(CultureInfo.InvariantCulture)
            : "0";

        /// <summary>
        /// Each read filters the current links again and returns a new list, so callers such as
        /// HasActiveSecurePublicLinks and ActivePublicCountLabel each enumerate afresh.
        /// </summary>
        public IEnumerable<PublicLinkItem> ActiveSecurePublicLinks => ExistingPublicLinks
            .Where(l => l.IsActiveStatus)
            .ToList();

        public bool HasActiveSecurePublicLinks => ActiveSecurePublicLinks.Any();

        /// <summary>
        /// For example, three links with two active give "2 active, 1 inactive, 3 total"; two links
        /// both active give "2 active, 2 total"; no links give empty text.
        /// </summary>
        public string PublicLinksSummaryLabel
        {
            get
            {
                var total = ExistingPublicLinks.Count;
                if (total == 0) return string.Empty;

                var active = ExistingPublicLinks.Count(l => l.IsActiveStatus);
                var inactive = total - active;

                return inactive > 0
                    ? $"{active} active, {inactive} inactive, {total} total"
                    : $"{active} active, {total} total";
            }
        }

        public string ActiveTab
        {
            get => _activeTab;
            // Normalizes before comparing. Null becomes the default tab; "Family" without family
            // sharing becomes "Users"; "Public" on a folder share becomes "Users". Any other
            // string is stored unchanged. The three tab flags are raised together, because one
            // change flips two of them.
            set
            {
                var normalized = value ?? (CanUseFamilySharing ? "Family" : "Users");
                if (string.Equals(normalized, "Family", StringComparison.OrdinalIgnoreCase) && !CanUseFamilySharing)
                    normalized = "Users";
                if (_isFolderShare && string.Equals(normalized, "Public", StringComparison.OrdinalIgnoreCase))
                    normalized = "Users";
                if (_activeTab == normalized)
                    return;

                _activeTab = normalized;
                NotifyOfPropertyChange(() => ActiveTab);
                NotifyOfPropertyChange(() => IsFamilyTabActive);
                NotifyOfPropertyChange(() => IsUsersTabActive);
                NotifyOfPropertyChange(() => IsPublicTabActive);
            }
        }

        public bool IsFamilyTabActive => string.Equals(ActiveTab, "Family", StringComparison.OrdinalIgnoreCase);

        public bool IsUsersTabActive => string.Equals(ActiveTab, "Users", StringComparison.OrdinalIgnoreCase);

        public bool IsPublicTabActive => string.Equals(ActiveTab, "Public", StringComparison.OrdinalIgnoreCase);

        public bool HasFamilyAccess
        {
            get => _hasFamilyAccess;
            // Set only by ReloadAsync. Every layout flag that depends on CanUseFamilySharing is
            // raised here, and if access is lost while the Family tab is open, the view falls back
            // to Users.
            private set
            {
                if (_hasFamilyAccess == value)
                    return;

                _hasFamilyAccess = value;
                NotifyOfPropertyChange(() => HasFamilyAccess);
                NotifyOfPropertyChange(() => CanUseFamilySharing);
                NotifyOfPropertyChange(() => ShowFamilyTab);
                NotifyOfPropertyChange(() => ShowItemFamilyTabs);
                NotifyOfPropertyChange(() => ShowItemUsersPublicTabs);
                NotifyOfPropertyChange(() => ShowFolderFamilyTabs);
                NotifyOfPropertyChange(() => ShowFolderUsersOnlyTabs);

                if (!CanUseFamilySharing && IsFamilyTabActive)
                    ActiveTab = "Users";
            }
        }

        public bool IsFamilyMembersLoading
        {
            get => _isFamilyMembersLoading;
            // Raises the two derived state flags as well, because both read this value.
            set
            {
                if (_isFamilyMembersLoading == value)
                    return;

                _isFamilyMembersLoading = value;
                NotifyOfPropertyChange(() => IsFamilyMembersLoading);
                NotifyOfPropertyChange(() => ShowFamilyMembersLoadingState);
                NotifyOfPropertyChange(() => HasNoFamilyMembers);
            }
        }

        public bool IsExistingSharesLoading
        {
            get => _isExistingSharesLoading;
            set
            {
                if (_isExistingSharesLoading == value)
                    return;

                _isExistingSharesLoading = value;
                NotifyOfPropertyChange(() => IsExistingSharesLoading);
                NotifyOfPropertyChange(() => ShowExistingSharesLoadingState);
            }
        }

        public bool HasResolvedFamilyMembers
        {
            get => _hasResolvedFamilyMembers;
            // Raises the loading and empty-state flags as well, because both combine this value
            // with the member count.
            private set
            {
                if (_hasResolvedFamilyMembers == value)
                    return;

                _hasResolvedFamilyMembers = value;
                NotifyOfPropertyChange(() => HasResolvedFamilyMembers);
                NotifyOfPropertyChange(() => HasNoFamilyMembers);
                NotifyOfPropertyChange(() => ShowFamilyMembersLoadingState);
            }
        }

        public PublicLinkItem SelectedPublicAccessLogLink
        {
            get => _selectedPublicAccessLogLink;
            // A non-null link opens the access-log overlay. ClosePublicAccessLogsOverlay sets it
            // back to null to close it.
            set
            {
                if (ReferenceEquals(_selectedPublicAccessLogLink, value))
                    return;

                _selectedPublicAccessLogLink = value;
                NotifyOfPropertyChange(() => SelectedPublicAccessLogLink);
                NotifyOfPropertyChange(() => IsPublicAccessLogsOverlayOpen);
            }
        }

        public SharePermissionOption SelectedPermission
        {
            get => _selectedPermission;
            // Has no equality check, so assigning the same option still raises a notification.
            set
            {
                _selectedPermission = value;
                NotifyOfPropertyChange(() => SelectedPermission);
            }
        }

        public FamilyMemberItem SelectedFamilyMember
        {
            get => _selectedFamilyMember;
            set
            {
                if (ReferenceEquals(_selectedFamilyMember, value))
                    return;

                _selectedFamilyMember = value;
                NotifyOfPropertyChange(() => SelectedFamilyMember);
            }
        }

        public ExpirationOption SelectedExpiration
        {
            get => _selectedExpiration;
            // Stores the selection only. The item shares created here read
            // SelectedFolderExpiration instead of this property.
            set
            {
                _selectedExpiration = value;
                NotifyOfPropertyChange(() => SelectedExpiration);
            }
        }

        public ExpirationOption SelectedFolderExpiration
        {
            get => _selectedFolderExpiration;
            set
            {
                _selectedFolderExpiration = value;
                NotifyOfPropertyChange(() => SelectedFolderExpiration);
            }
        }

        public bool CanEditItems
        {
            get => _canEditItems;
            // This flag and the two that follow feed the share requests directly and raise
            // PermissionSummaryText. The share methods reset them to false after a successful
            // share.
            set
            {
                if (_canEditItems == value)
                    return;

                _canEditItems = value;
                NotifyOfPropertyChange(() => CanEditItems);
                NotifyOfPropertyChange(() => PermissionSummaryText);
            }
        }

        public bool CanDeleteItems
        {
            get => _canDeleteItems;
            set
            {
                if (_canDeleteItems == value)
                    return;

                _canDeleteItems = value;
                NotifyOfPropertyChange(() => CanDeleteItems);
                NotifyOfPropertyChange(() => PermissionSummaryText);
            }
        }

        public bool CanReshareItems
        {
            get => _canReshareItems;
            set
            {
                if (_canReshareItems == value)
                    return;

                _canReshareItems = value;
                NotifyOfPropertyChange(() => CanReshareItems);
                NotifyOfPropertyChange(() => PermissionSummaryText);
            }
        }

        public bool IsPermissionDropdownOpen
        {
            get => _isPermissionDropdownOpen;
            set
            {
                if (_isPermissionDropdownOpen == value)
                    return;

                _isPermissionDropdownOpen = value;
                NotifyOfPropertyChange(() => IsPermissionDropdownOpen);
            }
        }

        public PublicPermissionOption SelectedPublicPermission
        {
            get => _selectedPublicPermission;
            // Copies the option's download and copy flags into the two public flags. A null option
            // leaves those flags as they were. A later direct change to either flag does not
            // change the selected option.
            set
            {
                _selectedPublicPermission = value;

                if (value != null)
                {
                    IsPublicDownloadAllowed = value.CanDownload;
                    IsPublicCopyAllowed = value.AllowCopy;
                }

                NotifyOfPropertyChange(() => SelectedPublicPermission);
            }
        }

        public bool IsPublicPasswordEnabled
        {
            get => _isPublicPasswordEnabled;
            // Turning the password off clears the typed password, hides it and closes the
            // generator. A password left over from an earlier entry therefore cannot be sent by
            // CreatePublicLink.
            set
            {
                if (_isPublicPasswordEnabled == value)
                    return;

                _isPublicPasswordEnabled = value;

                if (!value)
                {
                    PublicSharePassword = string.Empty;
                    IsPublicPasswordVisible = false;
                    IsPublicPasswordGeneratorOpen = false;
                }

                NotifyOfPropertyChange(() => IsPublicPasswordEnabled);
                NotifyOfPropertyChange(() => IsPublicPasswordVisible);
                NotifyOfPropertyChange(() => IsPublicPasswordHidden);
            }
        }

        public bool IsPublicPasswordVisible
        {
            get => _isPublicPasswordVisible;
            set
            {
                if (_isPublicPasswordVisible == value)
                    return;

                _isPublicPasswordVisible = value;
                NotifyOfPropertyChange(() => IsPublicPasswordVisible);
                NotifyOfPropertyChange(() => IsPublicPasswordHidden);
            }
        }

        public bool IsPublicPasswordHidden => !IsPublicPasswordVisible;

        public string PublicSharePassword
        {
            get => _publicSharePassword;
            set
            {
                // Null is stored as an empty string, so IsPublicPasswordEmpty and the request
                // builder never see null.
                _publicSharePassword = value ?? string.Empty;
                NotifyOfPropertyChange(() => PublicSharePassword);
                NotifyOfPropertyChange(() => IsPublicPasswordEmpty);
            }
        }

        public bool IsPublicPasswordEmpty => string.IsNullOrWhiteSpace(PublicSharePassword);

        public bool IsPublicPasswordGeneratorOpen
        {
            get => _isPublicPasswordGeneratorOpen;
            // Opening raises the length to the minimum if needed and creates a first password when
            // none exists yet. Closing only raises the change notification.
            set
            {
                if (_isPublicPasswordGeneratorOpen == value)
                    return;

                _isPublicPasswordGeneratorOpen = value;
                NotifyOfPropertyChange(() => IsPublicPasswordGeneratorOpen);

                if (_isPublicPasswordGeneratorOpen)
                {
                    if (_publicGeneratorLength < PublicGeneratorMinLength)
                    {
                        // Writes the field directly rather than through GeneratorLength, because
                        // that setter would create a password immediately; the check below decides
                        // whether one is needed.
                        _publicGeneratorLength = PublicGeneratorMinLength;
                        NotifyOfPropertyChange(() => GeneratorLength);
                    }

                    if (string.IsNullOrWhiteSpace(_generatedPublicPassword))
                        GenerateNewPublicPassword();
                }
            }
        }

        public string GeneratedPublicPassword
        {
            get => _generatedPublicPassword;
            // The strength, label, icon and has-strength properties are all computed from this
            // value, so each of them is raised on every assignment.
            set
            {
                _generatedPublicPassword = value ?? string.Empty;
                NotifyOfPropertyChange(() => GeneratedPublicPassword);
                NotifyOfPropertyChange(() => GeneratorStrength);
                NotifyOfPropertyChange(() => GeneratorStrengthLabel);
                NotifyOfPropertyChange(() => GeneratorStrengthIconPath);
                NotifyOfPropertyChange(() => HasGeneratorStrength);
            }
        }

        public int GeneratorLength
        {
            get => _publicGeneratorLength;
            // Clamps into 8..64 before comparing. For example, 4 becomes 8 and 100 becomes 64. Any
            // real change creates a new password at the new length.
            set
            {
                var normalized = Math.Max(PublicGeneratorMinLength, Math.Min(PublicGeneratorMaxLength, value));
                if (_publicGeneratorLength == normalized)
                    return;

                _publicGeneratorLength = normalized;
                NotifyOfPropertyChange(() => GeneratorLength);
                GenerateNewPublicPassword();
            }
        }

        public bool GeneratorUseUpper
        {
            get => _publicGeneratorUseUpper;
            // Each character-class toggle creates a new password at once, so the shown password
            // always matches the current options.
            set
            {
                if (_publicGeneratorUseUpper == value)
                    return;

                _publicGeneratorUseUpper = value;
                NotifyOfPropertyChange(() => GeneratorUseUpper);
                GenerateNewPublicPassword();
            }
        }

        public bool GeneratorUseDigits
        {
            get => _publicGeneratorUseDigits;
            set
            {
                if (_publicGeneratorUseDigits == value)
                    return;

                _publicGeneratorUseDigits = value;
                NotifyOfPropertyChange(() => GeneratorUseDigits);
                GenerateNewPublicPassword();
            }
        }

        public bool GeneratorUseSymbols
        {
            get => _publicGeneratorUseSymbols;
            set
            {
                if (_publicGeneratorUseSymbols == value)
                    return;

                _publicGeneratorUseSymbols = value;
                NotifyOfPropertyChange(() => GeneratorUseSymbols);
                GenerateNewPublicPassword();
            }
        }

        /// <summary>
        /// Recomputed on every read from the generated password; nothing is stored.
        /// </summary>
        public string GeneratorStrength => EvaluateGeneratedPasswordStrength(GeneratedPublicPassword);

        /// <summary>
        /// EvaluateGeneratedPasswordStrength returns one of three labels for any input, including
        /// an empty one, so this reads true.
        /// </summary>
        public bool HasGeneratorStrength => !string.IsNullOrEmpty(GeneratorStrength);

        public string GeneratorStrengthLabel
        {
            get
            {
                switch (GeneratorStrength)
                {
                    case "Weak":
                        return "Weak Password";
                    case "Fair":
                        return "Fair Password";
                    case "Strong":
                        return "Strong Password";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Maps each rating to an image in the application's resources through a pack URI. "Fair"
        /// uses the weak_pass image, and "Weak" and any other value use the risky_pass image.
        /// </summary>
        public Uri GeneratorStrengthIconPath
        {
            get
            {
                switch (GeneratorStrength)
                {
                    case "Strong":
                        return new Uri("pack://application:,,,/Resources/Images/strong_pass.png");
                    case "Fair":
                        return new Uri("pack://application:,,,/Resources/Images/weak_pass.png");
                    default:
                        return new Uri("pack://application:,,,/Resources/Images/risky_pass.png");
                }
            }
        }

        public bool IsGeneratedPublicPasswordCopied
        {
            get => _isGeneratedPublicPasswordCopied;
            // Set to true by CopyGeneratedPublicPassword and reset by that method's two-second
            // timer.
            set
            {
                if (_isGeneratedPublicPasswordCopied == value)
                    return;

                _isGeneratedPublicPasswordCopied = value;
                NotifyOfPropertyChange(() => IsGeneratedPublicPasswordCopied);
            }
        }

        public bool IsPublicDownloadAllowed
        {
            get => _isPublicDownloadAllowed;
            set
            {
                if (_isPublicDownloadAllowed == value)
                    return;

                _isPublicDownloadAllowed = value;
                NotifyOfPropertyChange(() => IsPublicDownloadAllowed);
            }
        }

        public bool IsPublicCopyAllowed
        {
            get => _isPublicCopyAllowed;
            set
            {
                if (_isPublicCopyAllowed == value)
                    return;

                _isPublicCopyAllowed = value;
                NotifyOfPropertyChange(() => IsPublicCopyAllowed);
            }
        }

        public ExpirationOption SelectedPublicExpiration
        {
            get => _selectedPublicExpiration;
            set
            {
                _selectedPublicExpiration = value;
                NotifyOfPropertyChange(() => SelectedPublicExpiration);
            }
        }

        public MaxViewsOption SelectedMaxViews
        {
            get => _selectedMaxViews;
            // Pushes the option's value into PublicMaxViewsValue, which also rewrites the text
            // box. Typing into PublicMaxViewsText does not change this selection in return.
            set
            {
                _selectedMaxViews = value;
                PublicMaxViewsValue = value?.Value;
                NotifyOfPropertyChange(() => SelectedMaxViews);
            }
        }

        public int? PublicMaxViewsValue
        {
            get => _publicMaxViewsValue;
            // Values below 1 are raised to 1 and null stays unlimited. For example, 0 and -5 both
            // store 1. The text field is rewritten to match so both views agree.
            set
            {
                var normalized = value.HasValue ? Math.Max(1, value.Value) : (int?)null;
                if (_publicMaxViewsValue == normalized)
                    return;

                _publicMaxViewsValue = normalized;
                _publicMaxViewsText = normalized?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                NotifyOfPropertyChange(() => PublicMaxViewsValue);
                NotifyOfPropertyChange(() => PublicMaxViewsText);
                NotifyOfPropertyChange(() => IsUnlimitedPublicMaxViews);
            }
        }

        public string PublicMaxViewsText
        {
            get => _publicMaxViewsText;
            // NormalizePublicMaxViewsText decides both fields. For example, " 25 " becomes "25"
            // with 25, "0" becomes "1" with 1, and "abc" becomes empty with null (unlimited). Raw
            // text that already equals the stored pair raises nothing.
            set
            {
                var normalized = NormalizePublicMaxViewsText(value, out var parsedValue);
                if (string.Equals(_publicMaxViewsText, normalized, StringComparison.Ordinal)
                    && _publicMaxViewsValue == parsedValue)
                    return;

                _publicMaxViewsText = normalized;
                _publicMaxViewsValue = parsedValue;
                NotifyOfPropertyChange(() => PublicMaxViewsText);
                NotifyOfPropertyChange(() => PublicMaxViewsValue);
                NotifyOfPropertyChange(() => IsUnlimitedPublicMaxViews);
            }
        }

        public bool IsUnlimitedPublicMaxViews => !PublicMaxViewsValue.HasValue;

        public string UserEmail
        {
            get => _userEmail;
            set
            {
                _userEmail = value ?? string.Empty;
                NotifyOfPropertyChange(() => UserEmail);
            }
        }

        public string FamilyInviteEmail
        {
            get => _familyInviteEmail;
            set
            {
                _familyInviteEmail = value ?? string.Empty;
                NotifyOfPropertyChange(() => FamilyInviteEmail);
            }
        }

        public bool IsInviteEditorVisible
        {
            get => _isInviteEditorVisible;
            set
            {
                if (_isInviteEditorVisible == value)
                    return;

                _isInviteEditorVisible = value;
                NotifyOfPropertyChange(() => IsInviteEditorVisible);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            // The gate that ExecuteBusyAsync checks. It covers reloads, direct shares, folder
            // shares, revokes and family invites.
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        public bool IsCreatingPublicLink
        {
            get => _isCreatingPublicLink;
            // The gate that ExecutePublicActionAsync checks for creating, deleting and reading
            // logs of public links. It is separate from IsBusy, so a public action can run while a
            // direct-share action is in progress.
            set
            {
                if (_isCreatingPublicLink == value)
                    return;

                _isCreatingPublicLink = value;
                NotifyOfPropertyChange(() => IsCreatingPublicLink);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // Null is stored as empty. SetError, SetSuccess, ClearStatus and the dismiss timer
                // write this property.
                _statusMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => StatusMessage);
                NotifyOfPropertyChange(() => HasStatusMessage);
            }
        }

        public bool IsError
        {
            get => _isError;
            set
            {
                if (_isError == value)
                    return;

                _isError = value;
                NotifyOfPropertyChange(() => IsError);
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        /// <summary>
        /// A thin wrapper around ReloadAsync. The collections are only filled once the returned
        /// task completes.
        /// </summary>
        public async Task InitializeAsync()
        {
            await ReloadAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Needs a resolved ItemUuid; a folder share always has one from its override. The whole
        /// load runs inside ExecuteBusyAsync, so a call made while IsBusy is already true returns
        /// at once and loads nothing.
        /// </summary>
        public async Task ReloadAsync()
        {
            if (string.IsNullOrWhiteSpace(ItemUuid))
            {
                SetError("No vault item is selected.");
                return;
            }

            await ExecuteBusyAsync(async () =>
            {
                ClearStatus();
                // Marshalled to the Dispatcher because ExecuteBusyAsync may resume this code on a
                // pool thread after its first await.
                if (IsPasswordVaultPremiumUser)
                    await Application.Current.Dispatcher.InvokeAsync(() => IsFamilyMembersLoading = true);

                try
                {
                    if (IsPasswordVaultPremiumUser)
                    {
                        // Family access is settled first because CanUseFamilySharing, which is
                        // read below to decide whether to fetch members, depends on the
                        // HasFamilyAccess value set in this step.
                        var familyVaultResponse = await VaultApiCalls.VaultGetFamilyVaultAsync().ConfigureAwait(false);
                        var hasFamilyAccess = HasCurrentUserFamilyAccess(familyVaultResponse);
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            HasFamilyAccess = hasFamilyAccess;
                            if (hasFamilyAccess)
                            {
                                // Shows any cached members right away. PopulateFamilyMembers later
                                // replaces them with the server's list once the fetch finishes.
                                ApplyCachedFamilyMembersIfAvailable();
                                ActiveTab = "Family";
                            }
                            else
                            {
                                // Without access the list is emptied and marked resolved, so the
                                // empty state appears instead of a loading state that never ends.
                                FamilyMembers.Clear();
                                HasResolvedFamilyMembers = true;
                            }
                        });
                    }
                    else
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            HasFamilyAccess = false;
                            HasResolvedFamilyMembers = true;
                        });
                    }

                    if (_isFolderShare)
                    {
                        // Each request task is started before any await, so the requests run at
                        // the same time. If any of them throws, Task.WhenAll rethrows, nothing is
                        // populated and ExecuteBusyAsync shows its generic error.
                        var folderSharesTask = VaultApiCalls.VaultGetFolderSharesForFolderAsync(_overrideItemUuid);
                        if (CanUseFamilySharing)
                        {
                            var familyTask = VaultApiCalls.VaultGetFamilyMembersAsync();
                            await Task.WhenAll(familyTask, folderSharesTask).ConfigureAwait(false);
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // Result is read only after WhenAll has completed, so it does not
                                // block. Population runs on the UI thread because it changes bound
                                // collections.
                                PopulateFamilyMembers(familyTask.Result);
                                PopulateFolderShares(folderSharesTask.Result);
                            });
                        }
                        else
                        {
                            await folderSharesTask.ConfigureAwait(false);
                            await Application.Current.Dispatcher.InvokeAsync(() => PopulateFolderShares(folderSharesTask.Result));
                        }
                    }
                    else
                    {
                        // The item path fetches direct shares and public links together; family
                        // members are added to the batch only when family sharing is available.
                        var sharesTask = VaultApiCalls.VaultGetSharesForItemAsync(ItemUuid);
                        var publicTask = VaultApiCalls.VaultGetPublicSharesAsync(ItemUuid);

                        if (CanUseFamilySharing)
                        {
                            var familyTask = VaultApiCalls.VaultGetFamilyMembersAsync();
                            await Task.WhenAll(familyTask, sharesTask, publicTask).ConfigureAwait(false);
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                PopulateFamilyMembers(familyTask.Result);
                                PopulateExistingShares(sharesTask.Result);
                                PopulatePublicLinks(publicTask.Result);
                            });
                        }
                        else
                        {
                            await Task.WhenAll(sharesTask, publicTask).ConfigureAwait(false);
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                PopulateExistingShares(sharesTask.Result);
                                PopulatePublicLinks(publicTask.Result);
                            });
                        }
                    }
                }
                finally
                {
                    // Runs even when a request fails, so the family loading state cannot be left
                    // on.
                    if (IsPasswordVaultPremiumUser)
                        await Application.Current.Dispatcher.InvokeAsync(() => IsFamilyMembersLoading = false);
                }
            }).ConfigureAwait(false);
        }

        public void SelectTab(string tabName)
        {
            // A blank name picks the default tab. The ActiveTab setter then applies its own
            // corrections, such as turning Public into Users for a folder.
            ActiveTab = string.IsNullOrWhiteSpace(tabName) ? (CanUseFamilySharing ? "Family" : "Users") : tabName;
        }

        public async void ShareWithUser()
        {
            // Trimmed before the blank check, so an address of only spaces is rejected.
            var email = (UserEmail ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                SetError("Enter an email address first.");
                return;
            }

            // Passing no public key makes ShareWithRecipientAsync look the recipient up by email.
            await ShareWithRecipientAsync(email, null).ConfigureAwait(false);
        }

        public async void ShareWithFamilyMember(FamilyMemberItem member)
        {
            if (!CanUseFamilySharing)
            {
                SetError("Family sharing requires access to an active family vault.");
                return;
            }

            if (member == null || string.IsNullOrWhiteSpace(member.Email))
            {
                SetError("Select a family member to continue.");
                return;
            }

            // A family member's stored public key is passed along so the email lookup can be
            // skipped. A blank key still falls back to the lookup inside the share methods.
            if (_isFolderShare)
                await ShareFolderWithRecipientAsync(member.Email, member.PublicKey).ConfigureAwait(false);
            else
                await ShareWithRecipientAsync(member.Email, member.PublicKey).ConfigureAwait(false);
        }

        public void ShareWithSelectedFamilyMember()
        {
            // SelectedFamilyMember defaults to the first loaded member, so this shares with that
            // member unless the user picked another.
            ShareWithFamilyMember(SelectedFamilyMember);
        }

        public void ShowInviteFamilyEditor()
        {
            if (!CanUseFamilySharing)
            {
                SetError("Family sharing requires access to an active family vault.");
                return;
            }

            IsInviteEditorVisible = true;
            ClearStatus();
        }

        public void OpenFamilySubscriptionPage()
        {
            // Hides the overlay first, then opens the billing page and then the family share page.
            _homeViewModel.HideOverlay();
            _homeViewModel.OpenSubscriptionBillingPage();
            _homeViewModel.OpenPasswordVaultFamilySharePage();
        }

        public void CancelInviteFamily()
        {
            FamilyInviteEmail = string.Empty;
            IsInviteEditorVisible = false;
        }

        /// <summary>
        /// Checks access and a non-blank address before any network call. The invite itself and the
        /// steps after it run inside ExecuteBusyAsync.
        /// </summary>
        public async void InviteFamilyMember()
        {
            if (!CanUseFamilySharing)
            {
                SetError("Family sharing requires access to an active family vault.");
                return;
            }

            var email = (FamilyInviteEmail ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                SetError("Enter a family member email address.");
                return;
            }

            await ExecuteBusyAsync(async () =>
            {
                var response = await VaultApiCalls.VaultInviteFamilyMemberAsync(email).ConfigureAwait(false);
                if (response == null || !response.Success)
                {
                    // The server's message is shown when it has one; otherwise a fixed fallback
                    // text is used.
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not invite the family member." : response.Message);
                    return;
                }

                await ReloadAsync().ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The editor is cleared and closed only after a successful invite, so a failed
                    // invite keeps the typed address for another try.
                    FamilyInviteEmail = string.Empty;
                    IsInviteEditorVisible = false;
                });
                SetSuccess("Family invitation sent.");
            }).ConfigureAwait(false);
        }

        public async void DeleteShare(ExistingShareItem share)
        {
            // A row without a share uuid is ignored without any message.
            if (share == null || string.IsNullOrWhiteSpace(share.ShareUuid))
                return;

            await ExecuteBusyAsync(async () =>
            {
                // A folder share and an item share are revoked through different endpoints, chosen
                // by the share kind fixed at construction.
                var response = _isFolderShare
                    ? await VaultApiCalls.VaultRevokeFolderShareAsync(share.ShareUuid).ConfigureAwait(false)
                    : await VaultApiCalls.VaultRevokeShareAsync(share.ShareUuid).ConfigureAwait(false);

                if (response == null || !response.Success)
                {
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not revoke the share." : response.Message);
                    return;
                }

                // Refetches only the share list rather than calling ReloadAsync, so family and
                // public-link data are not loaded again.
                if (_isFolderShare)
                {
                    var updated = await VaultApiCalls.VaultGetFolderSharesForFolderAsync(_overrideItemUuid).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() => PopulateFolderShares(updated));
                }
                else
                {
                    var updated = await VaultApiCalls.VaultGetSharesForItemAsync(ItemUuid).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() => PopulateExistingShares(updated));
                }

                // Awaited before the success message so other vault views have refreshed by the
                // time the message appears.
                await _vaultViewModel.RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
                SetSuccess("Share revoked.");
            }).ConfigureAwait(false);
        }

        public async void ShareFolderWithUser()
        {
            var email = (UserEmail ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                SetError("Enter an email address first.");
                return;
            }

            await ShareFolderWithRecipientAsync(email, null).ConfigureAwait(false);
        }

        /// <summary>
        /// The session must be unlocked, because the private key is needed to unwrap each item key.
        /// </summary>
        private async Task ShareFolderWithRecipientAsync(string email, string publicKeyBase64)
        {
            if (!VaultSession.IsUnlocked)
            {
                SetError("Unlock the vault before sharing.");
                return;
            }

            await ExecuteBusyAsync(async () =>
            {
                // Captured before the work starts so the same tab can be restored after the list
                // is rebuilt.
                var startedFromFamilyTab = IsFamilyTabActive;
                ClearStatus();

                var resolvedPublicKey = publicKeyBase64;
                // Without a supplied key, the recipient must exist and have a vault public key;
                // the server's message is shown when the lookup fails.
                if (string.IsNullOrWhiteSpace(resolvedPublicKey))
                {
                    var recipient = await VaultApiCalls.VaultGetUserByEmailAsync(email).ConfigureAwait(false);
                    if (recipient == null || !recipient.Success || recipient.Data == null || string.IsNullOrWhiteSpace(recipient.Data.PublicKey))
                    {
                        SetError(string.IsNullOrWhiteSpace(recipient?.Message) ? "User not found or the user has no vault key." : recipient.Message);
                        return;
                    }
                    resolvedPublicKey = recipient.Data.PublicKey;
                }

                // The owner's own public key is parsed too, because unwrapping an item key takes
                // both it and the private key.
                var recipientPublicKeyBytes = VaultCrypto.ParsePublicKey(resolvedPublicKey);
                var ownerPublicKeyBytes = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                if (recipientPublicKeyBytes == null || ownerPublicKeyBytes == null)
                {
                    SetError("The recipient key could not be resolved.");
                    return;
                }

                // Maps item uuid to the item key wrapped for the recipient. An item seen again on
                // a later page overwrites its earlier entry.
                var itemKeys = new Dictionary<string, string>();
                var page = 1;
                var lastPage = 1;
                // Pages start at 1, and the last page comes from the response meta when it is
                // above zero. For example, LastPage 3 reads pages 1, 2 and 3; without meta only
                // page 1 is read. A failed page ends the loop, and the request then carries the
                // keys gathered so far.
                do
                {
                    var pageResp = await VaultApiCalls.VaultGetFolderItemsAsync(_overrideItemUuid, page).ConfigureAwait(false);
                    if (pageResp == null || pageResp.Success != true || pageResp.Data == null)
                        break;
                    if (pageResp.Meta != null && pageResp.Meta.LastPage > 0) lastPage = pageResp.Meta.LastPage;

                    foreach (var apiItem in pageResp.Data.Where(i => i != null &&
                                                                    !string.IsNullOrWhiteSpace(i.Uuid) &&
                                                                    !string.IsNullOrWhiteSpace(i.EncryptedItemKey)))
                    {
                        // An item whose key cannot be unwrapped, or whose rewrapped key comes back
                        // blank, is skipped rather than stopping the whole share.
                        var itemKey = VaultCrypto.UnwrapItemKey(apiItem.EncryptedItemKey,
                                                                ownerPublicKeyBytes,
                                                                VaultSession.PrivateKeyRaw);
                        if (itemKey == null)
                            continue;

                        var wrapped = VaultCrypto.WrapItemKeyForRecipient(itemKey,
                                                                          recipientPublicKeyBytes,
                                                                          VaultSession.PrivateKeyRaw,
                                                                          VaultSession.PublicKey);
                        if (!string.IsNullOrWhiteSpace(wrapped))
                            itemKeys[apiItem.Uuid] = wrapped;
                    }
                    page++;
                } while (page <= lastPage);

                // Folder shares always send view rights, never send reshare, and include
                // sub-items. With the "Never" option ExpiresInDays is null.
                var request = new VaultFolderShareCreateRequest
                {
                    VaultFolderUuid = _overrideItemUuid,
                    RecipientEmail = email,
                    ItemKeys = itemKeys,
                    CanView = true,
                    CanEdit = CanEditItems,
                    CanDelete = CanDeleteItems,
                    CanReshare = false,
                    IncludeSubitems = true,
                    ExpiresInDays = SelectedFolderExpiration?.Days
                };

                var response = await VaultApiCalls.VaultCreateFolderShareAsync(request).ConfigureAwait(false);
                if (response == null || !response.Success)
                {
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not share the folder." : response.Message);
                    return;
                }

                var updatedShares = await VaultApiCalls.VaultGetFolderSharesForFolderAsync(_overrideItemUuid).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Resets the form to its defaults after success: the email is cleared, the
                    // expiry goes back to its first option, and both permission flags are unset.
                    PopulateFolderShares(updatedShares);
                    UserEmail = string.Empty;
                    SelectedFolderExpiration = FolderExpirationOptions.FirstOrDefault();
                    CanEditItems = false;
                    CanDeleteItems = false;
                    ActiveTab = startedFromFamilyTab ? "Family" : "Users";
                });
                await _vaultViewModel.RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
                SetSuccess("Vault folder shared successfully.");
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs an item selected in the vault view, not just an item uuid. Runs under the
        /// public-action gate, not IsBusy.
        /// </summary>
        public async void CreatePublicLink()
        {
            if (_vaultViewModel?.SelectedEntry == null || string.IsNullOrWhiteSpace(ItemUuid))
            {
                SetError("No vault item is selected.");
                return;
            }

            await ExecutePublicActionAsync(async () =>
            {
                ClearStatus();

                // Loads the full item from the server, because the share package is built from the
                // server's copy and not from the local list entry.
                var itemResponse = await VaultApiCalls.VaultGetItemAsync(ItemUuid).ConfigureAwait(false);
                if (itemResponse == null || !itemResponse.Success || itemResponse.Data == null)
                {
                    SetError(string.IsNullOrWhiteSpace(itemResponse?.Message) ? "Could not load item details for the public link." : itemResponse.Message);
                    return;
                }

                // The package holds the encrypted key JSON for the server and a link secret that
                // stays on this client. Both must be present.
                var package = VaultCrypto.CreatePublicSharePackage(itemResponse.Data);
                if (package == null || string.IsNullOrWhiteSpace(package.EncryptedSharedKeyJson) || string.IsNullOrWhiteSpace(package.LinkSecretBase64Url))
                {
                    SetError("Could not prepare the public share package.");
                    return;
                }

                // This check runs after the package is built, so a missing password fails only
                // after the item has been fetched.
                if (IsPublicPasswordEnabled && string.IsNullOrWhiteSpace(PublicSharePassword))
                {
                    SetError("Please enter a password for the public link.");
                    return;
                }

                // The password is sent only when enabled. Expiry goes as minutes and hours, and a
                // null PublicMaxViewsValue means no view cap.
                var request = VaultPublicShareRequestFactory.Build(
                    ItemUuid,
                    package.EncryptedSharedKeyJson,
                    IsPublicPasswordEnabled ? PublicSharePassword : null,
                    SelectedPublicExpiration?.Minutes,
                    SelectedPublicExpiration?.Hours,
                    PublicMaxViewsValue,
                    IsPublicDownloadAllowed,
                    IsPublicCopyAllowed);

                var response = await VaultApiCalls.VaultCreatePublicShareAsync(request).ConfigureAwait(false);
                if (response == null || !response.Success)
                {
                    // When the server sent a message, FullErrorMessage is shown instead of
                    // Message; otherwise a fixed fallback text is used.
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not create the public link." : response.FullErrorMessage);
                    return;
                }

                var publicUrl = ExtractPublicSharePath(response);
                if (string.IsNullOrWhiteSpace(publicUrl))
                {
                    SetError("The public link was created, but the server did not return a public URL.");
                    return;
                }

                // The secret goes after "#key=" in the URL fragment. Browsers do not send
                // fragments in HTTP requests, so the secret stays on the client.
                var completeUrl = BuildPublicShareUrl(publicUrl, package.LinkSecretBase64Url);
                if (string.IsNullOrWhiteSpace(completeUrl))
                {
                    SetError("Could not construct the public link.");
                    return;
                }

                // If anything in this block throws, such as setting the clipboard, the catch block
                // refetches the links and shows a shorter success message. The link was already
                // created on the server at this point.
                try
                {
                    RunOnUiThread(() => Clipboard.SetText(completeUrl));
                    var updatedPublicLinks = await VaultApiCalls.VaultGetPublicSharesAsync(ItemUuid).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        PopulatePublicLinks(updatedPublicLinks);
                        ActiveTab = "Public";
                    });
                    SetSuccess("Public link created and copied. Save it now because the desktop app cannot reconstruct it later.");
                }
                catch (Exception)
                {
                    var updatedPublicLinks = await VaultApiCalls.VaultGetPublicSharesAsync(ItemUuid).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        PopulatePublicLinks(updatedPublicLinks);
                        ActiveTab = "Public";
                    });
                    SetSuccess("Public link created.");
                }
            }).ConfigureAwait(false);
        }

        public void TogglePublicPasswordVisibility()
        {
            IsPublicPasswordVisible = !IsPublicPasswordVisible;
        }

        /// <summary>
        /// Ignored while password protection is off. Creates a first password before opening so the
        /// panel never opens empty.
        /// </summary>
        public void TogglePublicPasswordGenerator()
        {
            if (!IsPublicPasswordEnabled)
                return;

            if (!IsPublicPasswordGeneratorOpen && string.IsNullOrWhiteSpace(GeneratedPublicPassword))
                GenerateNewPublicPassword();

            IsPublicPasswordGeneratorOpen = !IsPublicPasswordGeneratorOpen;
        }

        public void GenerateNewPublicPassword()
        {
            // Reads the fields directly. The public setters call this method after they change a
            // field, so calling them here would loop.
            GeneratedPublicPassword = BuildGeneratedPassword(_publicGeneratorLength, _publicGeneratorUseUpper, _publicGeneratorUseDigits, _publicGeneratorUseSymbols);
        }

        public void CopyGeneratedPublicPassword()
        {
            // Creates a password first if there is none, so there is always something to copy.
            if (string.IsNullOrWhiteSpace(GeneratedPublicPassword))
                GenerateNewPublicPassword();

            try
            {
                Clipboard.SetText(GeneratedPublicPassword);
                IsGeneratedPublicPasswordCopied = true;

                // Each copy starts its own two-second timer that resets the copied flag and then
                // stops itself. Clipboard errors are swallowed and leave the flag unchanged.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                timer.Tick += (sender, args) =>
                {
                    IsGeneratedPublicPasswordCopied = false;
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception)
            {
            }
        }

        public void UseGeneratedPublicPassword()
        {
            // Fills the password field from the generator and closes the panel.
            if (string.IsNullOrWhiteSpace(GeneratedPublicPassword))
                GenerateNewPublicPassword();

            PublicSharePassword = GeneratedPublicPassword;
            IsPublicPasswordGeneratorOpen = false;
        }

        public void IncreasePublicMaxViews()
        {
            // From unlimited the first step gives 1; otherwise it adds one, for example 5 becomes
            // 6.
            PublicMaxViewsValue = PublicMaxViewsValue.HasValue ? PublicMaxViewsValue.Value + 1 : 1;
        }

        public void DecreasePublicMaxViews()
        {
            // Unlimited stays unlimited, and a cap of 1 stays 1 because the setter clamps at 1.
            if (!PublicMaxViewsValue.HasValue)
                return;

            PublicMaxViewsValue = Math.Max(1, PublicMaxViewsValue.Value - 1);
        }

        public async void DeletePublicLink(PublicLinkItem item)
        {
            // IsDeleteEnabled is false for Revoked and Max Views Reached links, so those calls
            // return without a request.
            if (item == null || string.IsNullOrWhiteSpace(item.ShareUuid) || !item.IsDeleteEnabled)
                return;

            await ExecutePublicActionAsync(async () =>
            {
                var response = await VaultApiCalls.VaultRevokePublicShareAsync(item.ShareUuid).ConfigureAwait(false);
                if (response == null || !response.Success)
                {
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not delete the public link." : response.Message);
                    return;
                }

                // Calls the full ReloadAsync here. That method is gated by IsBusy, not
                // IsCreatingPublicLink, so it runs inside this public action unless a direct-share
                // action is running.
                await ReloadAsync().ConfigureAwait(false);
                SetSuccess("Public link deleted.");
            }).ConfigureAwait(false);
        }

        public void CopyPublicLink(PublicLinkItem item)
        {
            // PublicUrl already carries the "#key=" fragment when PublicLinkItem could derive a
            // secret, so the copied text is the complete link.
            if (item == null || string.IsNullOrWhiteSpace(item.PublicUrl))
            {
                SetError("No public link is available to copy.");
                return;
            }

            try
            {
                Clipboard.SetText(item.PublicUrl);
                SetSuccess("Public link copied.");
            }
            catch (Exception)
            {
                SetError("Could not copy the public link.");
            }
        }

        public void DownloadPublicLink(PublicLinkItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PublicUrl))
            {
                SetError("No public link is available.");
                return;
            }

            try
            {
                // Opens the link through the shell, so it goes to the system's default handler for
                // web addresses.
                Process.Start(new ProcessStartInfo(item.PublicUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                SetError("Could not open the public link.");
            }
        }

        public void TogglePublicShareMenu(PublicLinkItem item)
        {
            if (item == null)
                return;

            // The wanted state is read before every menu is closed. Clicking an open menu
            // therefore closes it, and clicking a closed one opens only that one.
            var shouldOpen = !item.IsShareMenuOpen;
            CloseAllPublicShareMenus();
            item.IsShareMenuOpen = shouldOpen;
        }

        public void SharePublicLinkByEmail(PublicLinkItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PublicUrl))
            {
                SetError("No public link is available to share.");
                return;
            }

            try
            {
                // Subject and body are percent-escaped so the link's "#" and "&" characters
                // survive inside the mailto address. The menu is closed only if the launch
                // succeeds.
                var mailto = "mailto:?subject=" + Uri.EscapeDataString("Shared public link") + "&body=" + Uri.EscapeDataString(item.PublicUrl);
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                CloseAllPublicShareMenus();
            }
            catch (Exception)
            {
                SetError("Could not open email sharing for the public link.");
            }
        }

        public void SharePublicLinkOnWhatsApp(PublicLinkItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PublicUrl))
            {
                SetError("No public link is available to share.");
                return;
            }

            try
            {
                // The link is escaped into the text parameter of a WhatsApp share address and
                // opened through the shell.
                var shareUrl = "https://wa.me/?text=" + Uri.EscapeDataString(item.PublicUrl);
                Process.Start(new ProcessStartInfo(shareUrl) { UseShellExecute = true });
                CloseAllPublicShareMenus();
            }
            catch (Exception)
            {
                SetError("Could not open WhatsApp sharing for the public link.");
            }
        }

        public async void OpenPublicAccessLogs(PublicLinkItem item)
        {
            // Written to a temp file before validation, so even calls without a link are recorded.
            WriteAccessLogsDiagnostic("OpenPublicAccessLogs invoked. ShareUuid=" + (item?.ShareUuid ?? "<null>"));
            if (item == null || string.IsNullOrWhiteSpace(item.ShareUuid))
            {
                SetError("No public link is available to load access logs.");
                return;
            }

            await ExecutePublicActionAsync(async () =>
            {
                ClearStatus();

                // Logs and the link list are fetched together, so the overlay shows a fresh view
                // count next to the logs.
                var logsTask = VaultApiCalls.VaultGetPublicShareLogsAsync(item.ShareUuid);
                var publicTask = VaultApiCalls.VaultGetPublicSharesAsync(ItemUuid);
                await Task.WhenAll(logsTask, publicTask).ConfigureAwait(false);

                var response = logsTask.Result;
                WriteAccessLogsDiagnostic("OpenPublicAccessLogs API completed. Success=" + (response?.Success.ToString() ?? "<null>"));
                if (response == null || !response.Success)
                {
                    SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not load access logs." : response.FullErrorMessage);
                    return;
                }

                // Writes the raw payload to the diagnostic file before parsing, so a payload that
                // parses badly can still be inspected.
                DebugPublicAccessLogsPayload(item, response.Data);
                var parsedLogs = ParsePublicShareLogs(response.Data);
                var updatedPublicLinks = publicTask.Result;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    PopulatePublicLinks(updatedPublicLinks);
                    PublicAccessLogEntries.Clear();
                    foreach (var entry in parsedLogs)
                        PublicAccessLogEntries.Add(entry);

                    // PopulatePublicLinks has just replaced every row object, so the fresh row is
                    // found by uuid (case-insensitive). The passed item is kept only if it is no
                    // longer in the list.
                    SelectedPublicAccessLogLink = ExistingPublicLinks.FirstOrDefault(link =>
                        string.Equals(link.ShareUuid, item.ShareUuid, StringComparison.OrdinalIgnoreCase)) ?? item;
                    // Raised again after the selection changes, because the collection handler
                    // raised the total views while the earlier link was still selected.
                    NotifyOfPropertyChange(() => HasPublicAccessLogEntries);
                    NotifyOfPropertyChange(() => PublicAccessLogsAttemptsLabel);
                    NotifyOfPropertyChange(() => PublicAccessLogsTotalViewsLabel);
                });
            }).ConfigureAwait(false);
        }

        public void ClosePublicAccessLogsOverlay()
        {
            // Clears the entries before removing the selection, so the overlay's counts are empty
            // before it closes.
            PublicAccessLogEntries.Clear();
            SelectedPublicAccessLogLink = null;
            NotifyOfPropertyChange(() => HasPublicAccessLogEntries);
            NotifyOfPropertyChange(() => PublicAccessLogsAttemptsLabel);
            NotifyOfPropertyChange(() => PublicAccessLogsTotalViewsLabel);
        }

        public void CloseOverlay()
        {
            _homeViewModel.HideOverlay();
        }

        public void Cancel()
        {
            _homeViewModel.HideOverlay();
        }

        /// <summary>
        /// Does the same as Cancel and CloseOverlay: it only hides the overlay. Shares are saved by
        /// their own actions as they happen.
        /// </summary>
        public void SaveChanges()
        {
            _homeViewModel.HideOverlay();
        }

        /// <summary>
        /// Takes one item key, unwraps it with the owner's keys, wraps it for the recipient,
        /// refuses to share twice with the same person, and then creates the share.
        /// </summary>
        private async Task ShareWithRecipientAsync(string email, string publicKeyBase64)
        {
            if (!VaultSession.IsUnlocked)
            {
                SetError("Unlock the vault before sharing.");
                return;
            }

            await ExecuteBusyAsync(async () =>
            {
                var startedFromFamilyTab = IsFamilyTabActive;
                ClearStatus();

                var resolvedPublicKey = publicKeyBase64;
                if (string.IsNullOrWhiteSpace(resolvedPublicKey))
                {
                    var recipient = await VaultApiCalls.VaultGetUserByEmailAsync(email).ConfigureAwait(false);
                    if (recipient == null || !recipient.Success || recipient.Data == null || string.IsNullOrWhiteSpace(recipient.Data.PublicKey))
                    {
                        SetError(string.IsNullOrWhiteSpace(recipient?.Message) ? "User not found or the user has no vault key." : recipient.Message);
                        return;
                    }

                    resolvedPublicKey = recipient.Data.PublicKey;
                }

                var recipientPublicKeyBytes = VaultCrypto.ParsePublicKey(resolvedPublicKey);
                var ownerPublicKeyBytes = VaultCrypto.ParsePublicKey(VaultSession.PublicKey);
                if (recipientPublicKeyBytes == null || ownerPublicKeyBytes == null)
                {
                    SetError("The recipient key could not be resolved.");
                    return;
                }

                var entry = _vaultViewModel.SelectedEntry;
                if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid))
                {
                    SetError("No vault item is selected.");
                    return;
                }

                // The entry must be in the current format and carry an encrypted item key; older
                // entries cannot be shared until they are saved again.
                if (!entry.IsCurrentFormat || string.IsNullOrWhiteSpace(entry.EncryptedItemKey))
                {
                    SetError("This item must be saved in the current format before sharing.");
                    return;
                }

                var itemKey = VaultCrypto.UnwrapItemKey(entry.EncryptedItemKey, ownerPublicKeyBytes, VaultSession.PrivateKeyRaw);
                if (itemKey == null)
                {
                    SetError("Could not unlock the item key.");
                    return;
                }

                // The loading flag is set on the UI thread because this code may now run on a pool
                // thread.
                var wrappedItemKey = VaultCrypto.WrapItemKeyForRecipient(itemKey, recipientPublicKeyBytes, VaultSession.PrivateKeyRaw, VaultSession.PublicKey);
                await Application.Current.Dispatcher.InvokeAsync(() => IsExistingSharesLoading = true);

                try
                {
                    // Checks for an existing share. For example, an active share to " Bob@Mail "
                    // matches "bob@mail" after trimming and ignoring case. Revoked, expired or
                    // rejected shares do not block a new one. A failed list request counts as no
                    // existing shares.
                    var sharesResponse = await VaultApiCalls.VaultGetSharesForItemAsync(ItemUuid).ConfigureAwait(false);
                    var existingShares = sharesResponse != null && sharesResponse.Success && sharesResponse.Data != null
                        ? sharesResponse.Data.Where(share => IsMatchingActiveDirectShare(share, email)).ToList()
                        : new List<VaultShareItem>();

                    if (existingShares.Count > 0)
                    {
                        SetError("This item is already shared with this user.");
                        // Returning here still runs the finally block, so the loading flag is
                        // cleared.
                        return;
                    }

                    // The expiry comes from SelectedFolderExpiration, the Never/1 Day/.../1 Year
                    // list, not from SelectedExpiration.
                    var request = new VaultShareCreateRequest
                    {
                        VaultItemUuid = entry.Uuid,
                        RecipientEmail = email,
                        EncryptedItemKeyForRecipient = wrappedItemKey,
                        CanView = true,
                        CanEdit = CanEditItems,
                        CanReshare = CanReshareItems,
                        CanDelete = CanDeleteItems,
                        ExpiresInDays = SelectedFolderExpiration?.Days
                    };

                    var response = await VaultApiCalls.VaultCreateShareAsync(request).ConfigureAwait(false);
                    if (response == null || !response.Success)
                    {
                        SetError(string.IsNullOrWhiteSpace(response?.Message) ? "Could not create the share." : response.Message);
                        return;
                    }

                    var updatedShares = await VaultApiCalls.VaultGetSharesForItemAsync(ItemUuid).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        PopulateExistingShares(updatedShares);
                        UserEmail = string.Empty;
                        SelectedFolderExpiration = FolderExpirationOptions.FirstOrDefault();
                        CanEditItems = false;
                        CanDeleteItems = false;
                        CanReshareItems = false;
                        ActiveTab = startedFromFamilyTab ? "Family" : "Users";
                    });
                    await _vaultViewModel.RefreshSharedViewsAfterMutationAsync().ConfigureAwait(false);
                    SetSuccess("Vault item shared successfully.");
                }
                finally
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => IsExistingSharesLoading = false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// A share matches when it has a uuid, the same recipient email after trimming and ignoring
        /// case, and is not flagged expired. A blank status counts as active; otherwise revoked,
        /// expired and rejected are excluded.
        /// </summary>
        private static bool IsMatchingActiveDirectShare(VaultShareItem share, string recipientEmail)
        {
            if (share == null || string.IsNullOrWhiteSpace(share.Uuid))
                return false;

            if (!string.Equals((share.RecipientEmail ?? string.Empty).Trim(), (recipientEmail ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return false;

            if (share.IsExpired)
                return false;

            var status = (share.Status ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(status))
                return true;

            return !string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(status, "rejected", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the share's email with itself, so the email test always passes. In effect this
        /// keeps shares that have a uuid, are not flagged expired and are not revoked, expired or
        /// rejected.
        /// </summary>
        private static bool IsActiveDirectShare(VaultShareItem share)
        {
            return IsMatchingActiveDirectShare(share, share?.RecipientEmail);
        }

        private void ApplyCachedFamilyMembersIfAvailable()
        {
            if (!CanUseFamilySharing)
                return;

            // Missing or null cached members are skipped quietly; the server fetch in ReloadAsync
            // fills the list in that case.
            if (!_homeViewModel.TryGetCachedVaultFamilyMembers(out var cachedMembers) || cachedMembers == null)
                return;

            // Cached data is not written back to the cache.
            PopulateFamilyMembers(cachedMembers, updateCache: false);
        }

        private void PopulateFamilyMembers(VaultFamilyMembersResponse response)
        {
            // On a failed or null response the current list, possibly cached members, is kept. It
            // is only marked resolved so the loading state ends.
            if (response?.Success == true)
            {
                PopulateFamilyMembers(response.Data, updateCache: true);
                return;
            }

            HasResolvedFamilyMembers = true;
            NotifyOfPropertyChange(() => HasFamilyMembers);
            NotifyOfPropertyChange(() => HasNoFamilyMembers);
            NotifyOfPropertyChange(() => FamilyCountLabel);
        }

        /// <summary>
        /// Rebuilds the list from scratch and selects its first member, or null when it is empty.
        /// Null members are dropped before both the list and the cache are filled.
        /// </summary>
        private void PopulateFamilyMembers(IEnumerable<VaultFamilyMember> members, bool updateCache)
        {
            FamilyMembers.Clear();

            var materializedMembers = members?
                .Where(member => member != null)
                .ToList() ?? new List<VaultFamilyMember>();

            foreach (var member in materializedMembers)
            {
                FamilyMembers.Add(new FamilyMemberItem(member));
            }

            SelectedFamilyMember = FamilyMembers.FirstOrDefault();
            HasResolvedFamilyMembers = true;

            if (updateCache)
                _homeViewModel.SetCachedVaultFamilyMembers(materializedMembers);

            NotifyOfPropertyChange(() => HasFamilyMembers);
            NotifyOfPropertyChange(() => HasNoFamilyMembers);
            NotifyOfPropertyChange(() => FamilyCountLabel);
            NotifyOfPropertyChange(() => ShowFamilyMembersLoadingState);
        }

        /// <summary>
        /// Grants access only when the family vault response succeeded and its status is not
        /// inactive, disabled, revoked or expired. The current user must then be the admin, or an
        /// accepted member matched by any of six identity fields.
        /// </summary>
        private static bool HasCurrentUserFamilyAccess(VaultFamilyVaultResponse response)
        {
            var data = response?.Data;
            if (!(response?.Success == true) || data == null)
                return false;

            var adminStatus = (data.Status ?? string.Empty).Trim();
            if (adminStatus.Equals("inactive", StringComparison.OrdinalIgnoreCase)
                || adminStatus.Equals("disabled", StringComparison.OrdinalIgnoreCase)
                || adminStatus.Equals("revoked", StringComparison.OrdinalIgnoreCase)
                || adminStatus.Equals("expired", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The signed-in subscriber's Username is the only identity compared. Without it,
            // access is denied.
            var currentIdentity = (AuthSession.CurrentSubscriber?.Username ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(currentIdentity))
                return false;

            if (IdentityMatches(currentIdentity, data.AdminVaultUser?.Username))
                return true;

            return data.Members?.Any(member =>
            {
                if (member == null)
                    return false;

                var memberStatus = (member.Status ?? string.Empty).Trim();
                // A blank member status counts as accepted, the same as "accepted" and "active".
                // Any other status, such as pending, excludes the member.
                var isAcceptedMember = string.IsNullOrWhiteSpace(memberStatus)
                    || memberStatus.Equals("accepted", StringComparison.OrdinalIgnoreCase)
                    || memberStatus.Equals("active", StringComparison.OrdinalIgnoreCase);
                if (!isAcceptedMember)
                    return false;

                return IdentityMatches(currentIdentity, member.Username)
                       || IdentityMatches(currentIdentity, member.Email)
                       || IdentityMatches(currentIdentity, member.RecipientEmail)
                       || IdentityMatches(currentIdentity, member.Subscriber?.Username)
                       || IdentityMatches(currentIdentity, member.Subscriber?.Email)
                       || IdentityMatches(currentIdentity, member.VaultUser?.Username);
            }) == true;
        }

        /// <summary>
        /// Both sides are trimmed and compared ignoring case. A blank candidate never matches, even
        /// against a blank identity.
        /// </summary>
        private static bool IdentityMatches(string currentIdentity, string candidate)
        {
            return !string.IsNullOrWhiteSpace(candidate)
                   && string.Equals(currentIdentity, candidate.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool ResolvePasswordVaultPremiumUser()
        {
            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;
            if (subscriptions == null || subscriptions.Count == 0)
                return false;

            // Keeps subscriptions whose business domain slug contains "vault" or "password". If
            // none do, every subscription is checked instead, so a premium plan in another domain
            // can count.
            var vaultSubscriptions = subscriptions
                .Where(s => s?.BusinessDomain?.Slug != null
                            && (s.BusinessDomain.Slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0
                                || s.BusinessDomain.Slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            var candidates = vaultSubscriptions.Count > 0 ? vaultSubscriptions : subscriptions;
            return candidates.Any(IsActivePremiumSubscription);
        }

        private static bool IsActivePremiumSubscription(NewSubscription subscription)
        {
            if (subscription == null)
                return false;

            // A subscription must be active, not expired and not free.
            if (!subscription.IsActive || subscription.IsExpired)
                return false;

            return !AuthSession.IsFreeSubscription(subscription);
        }

        private void PopulateExistingShares(VaultShareListResponse response)
        {
            ExistingShares.Clear();

            // Only active direct shares are listed; a failed response leaves the list empty.
            if (response?.Success == true && response.Data != null)
            {
                foreach (var share in response.Data.Where(IsActiveDirectShare))
                    ExistingShares.Add(new ExistingShareItem(share));
            }

            NotifyOfPropertyChange(() => HasExistingShares);
            NotifyOfPropertyChange(() => HasExistingSharesCount);
            NotifyOfPropertyChange(() => UsersCountLabel);
        }

        private void PopulateFolderShares(VaultFolderShareListResponse response)
        {
            ExistingShares.Clear();

            if (response?.Success == true && response.Data != null)
            {
                // Folder shares are filtered on their status text only. Their IsExpired flag is
                // not checked here but shows up in the row's expiry label.
                foreach (var share in response.Data.Where(s => s != null && IsActiveFolderShare(s)))
                    ExistingShares.Add(new ExistingShareItem(share));
            }

            NotifyOfPropertyChange(() => HasExistingShares);
            NotifyOfPropertyChange(() => HasExistingSharesCount);
            NotifyOfPropertyChange(() => UsersCountLabel);
        }

        /// <summary>
        /// A blank status passes as active. The caller already drops null shares, so this method
        /// never sees one.
        /// </summary>
        private static bool IsActiveFolderShare(VaultFolderShareItem share)
        {
            var status = (share.Status ?? string.Empty).Trim();
            return !status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                && !status.Equals("rejected", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank text gives empty text and null. An integer gives at least 1, returned as text, for
        /// example "-3" becomes "1". Anything else, including numbers too large for int, gives
        /// empty text and null.
        /// </summary>
        private static string NormalizePublicMaxViewsText(string value, out int? numericValue)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                numericValue = null;
                return string.Empty;
            }

            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                numericValue = Math.Max(1, parsed);
                return numericValue.Value.ToString(CultureInfo.InvariantCulture);
            }

            numericValue = null;
            return string.Empty;
        }

        /// <summary>
        /// Lists every non-null link, whatever its status. Active and inactive links are counted
        /// separately by the summary and the active-link properties.
        /// </summary>
        private void PopulatePublicLinks(VaultPublicShareListResponse response)
        {
            ExistingPublicLinks.Clear();

            if (response?.Success == true && response.Data != null)
            {
                foreach (var item in response.Data.Where(p => p != null))
                    ExistingPublicLinks.Add(new PublicLinkItem(item));
            }

            NotifyOfPropertyChange(() => HasPublicLinks);
            NotifyOfPropertyChange(() => PublicCountLabel);
            NotifyOfPropertyChange(() => PublicLinksSummaryLabel);
        }

        /// <summary>
        /// These three properties have no backing field, so any change to the collection must raise
        /// them here.
        /// </summary>
        private void ExistingPublicLinks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => ActiveSecurePublicLinks);
            NotifyOfPropertyChange(() => HasActiveSecurePublicLinks);
            NotifyOfPropertyChange(() => ActivePublicCountLabel);
        }

        private void PublicAccessLogEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => HasPublicAccessLogEntries);
            NotifyOfPropertyChange(() => PublicAccessLogsAttemptsLabel);
            NotifyOfPropertyChange(() => PublicAccessLogsTotalViewsLabel);
        }

        /// <summary>
        /// Accepts a bare array or an object holding a "logs" or "data" array. Entries that parse
        /// to null are dropped, and the rest are sorted newest first; entries with unreadable times
        /// get MinValue and end up last.
        /// </summary>
        private static List<PublicAccessLogEntry> ParsePublicShareLogs(Newtonsoft.Json.Linq.JToken data)
        {
            var logsArray = data as Newtonsoft.Json.Linq.JArray
                            ?? data?["logs"] as Newtonsoft.Json.Linq.JArray
                            ?? data?["data"] as Newtonsoft.Json.Linq.JArray;
            if (logsArray == null || logsArray.Count == 0)
                return new List<PublicAccessLogEntry>();

            return logsArray.OfType<Newtonsoft.Json.Linq.JToken>()
                .Select(ParsePublicShareLogEntry)
                .Where(entry => entry != null)
                .OrderByDescending(entry => entry.SortTime)
                .ToList();
        }

        /// <summary>
        /// Writes the link's uuid, its URL with the secret fragment removed, the whole payload, and
        /// each entry's raw and resolved fields to the diagnostic file. Any failure is written as
        /// one line and does not reach the caller.
        /// </summary>
        private static void DebugPublicAccessLogsPayload(PublicLinkItem item, Newtonsoft.Json.Linq.JToken data)
        {
            try
            {
                var logsArray = data as Newtonsoft.Json.Linq.JArray
                                ?? data?["logs"] as Newtonsoft.Json.Linq.JArray
                                ?? data?["data"] as Newtonsoft.Json.Linq.JArray;

                WriteAccessLogsDiagnostic("==== RAW PAYLOAD START ====");
                WriteAccessLogsDiagnostic($"ShareUuid: {item?.ShareUuid ?? "<null>"}");
                WriteAccessLogsDiagnostic($"PublicUrl: {RemoveLinkSecret(item?.PublicUrl) ?? "<null>"}");
                WriteAccessLogsDiagnostic($"LogCount: {logsArray?.Count ?? 0}");
                WriteAccessLogsDiagnostic("Payload:");
                WriteAccessLogsDiagnostic(data?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "<null>");

                if (logsArray != null)
                {
                    for (var i = 0; i < logsArray.Count; i++)
                    {
                        var log = logsArray[i];
                        var status = FirstNonEmptyValue(log, "status", "action", "event", "result", "type");
                        var message = FirstNonEmptyValue(log, "message", "reason", "error", "description");
                        var ip = ResolvePublicAccessLogIpAddress(log);
                        var time = FirstNonEmptyValue(log, "created_at", "accessed_at", "visited_at", "timestamp");
                        var resolvedStatus = ResolvePublicAccessLogStatus(log);
                        var confirmedSuccessfulView = ResolveConfirmedSuccessfulPublicAccess(log, resolvedStatus);
                        WriteAccessLogsDiagnostic($"Entry {i}: " + JsonConvert.SerializeObject(
                            new
                            {
                                status,
                                message,
                                ip,
                                time,
                                resolvedStatus,
                                confirmedSuccessfulView,
                                success = log?["success"]?.ToString(Newtonsoft.Json.Formatting.None),
                                allowed = log?["allowed"]?.ToString(Newtonsoft.Json.Formatting.None),
                                granted = log?["granted"]?.ToString(Newtonsoft.Json.Formatting.None),
                                blocked = log?["blocked"]?.ToString(Newtonsoft.Json.Formatting.None),
                                is_blocked = log?["is_blocked"]?.ToString(Newtonsoft.Json.Formatting.None),
                                password_valid = log?["password_valid"]?.ToString(Newtonsoft.Json.Formatting.None),
                                is_password_valid = log?["is_password_valid"]?.ToString(Newtonsoft.Json.Formatting.None),
                                raw = log
                            },
                            Newtonsoft.Json.Formatting.Indented));
                    }
                }

                WriteAccessLogsDiagnostic("==== RAW PAYLOAD END ====");
            }
            catch (Exception ex)
            {
                WriteAccessLogsDiagnostic($"Debug print failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Cuts everything from the first "#", for example "path#key=s" becomes "path", so the link
        /// secret is not written to the diagnostic file.
        /// </summary>
        private static string RemoveLinkSecret(string url)
        {
            if (url == null)
                return null;

            var fragmentIndex = url.IndexOf('#');
            return fragmentIndex >= 0 ? url.Substring(0, fragmentIndex) : url;
        }

        private static void WriteAccessLogsDiagnostic(string message)
        {
            // Appends one line per call to a fixed file name in the user's temp folder.
            var text = $"[VaultItemShareOverlay.AccessLogs] {message ?? string.Empty}";
            try
            {
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObdavexPublicAccessLogsDebug.txt");
                System.IO.File.AppendAllText(path, text + Environment.NewLine);
            }
            catch
            {
                // Diagnostics must never affect the shared access flow.
            }
        }

        /// <summary>
        /// Combines the resolved status, IP address, display time, sort time and success verdict
        /// into one row. A null token gives null, and the list parser drops it.
        /// </summary>
        private static PublicAccessLogEntry ParsePublicShareLogEntry(Newtonsoft.Json.Linq.JToken log)
        {
            if (log == null)
                return null;

            var status = ResolvePublicAccessLogStatus(log);
            var ip = ResolvePublicAccessLogIpAddress(log);
            var timeRaw = FirstNonEmptyValue(log, "created_at", "accessed_at", "visited_at", "timestamp");
            var timeLabel = FormatPublicAccessLogTimestamp(timeRaw);
            var sortTime = ResolvePublicAccessLogTime(timeRaw);
            var confirmedSuccessfulView = ResolveConfirmedSuccessfulPublicAccess(log, status);
            if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(timeLabel))
                return null;

            return new PublicAccessLogEntry(status, ip, timeLabel, sortTime, confirmedSuccessfulView);
        }

        /// <summary>
        /// Tried in order: access_granted "no" returns the formatted denial reason; password
        /// wording returns "Wrong password"; denial words return "Blocked"; explicit false success
        /// flags or true block flags return "Blocked"; view or access words return "view";
        /// otherwise the raw status is normalized.
        /// </summary>
        private static string ResolvePublicAccessLogStatus(Newtonsoft.Json.Linq.JToken log)
        {
            var rawStatus = FirstNonEmptyValue(log, "status", "action", "event", "result", "type", "access_type");
            var accessGranted = FirstNonEmptyValue(log, "access_granted");
            var denialReason = FirstNonEmptyValue(log, "denial_reason");
            var rawMessage = FirstNonEmptyValue(log, "message", "reason", "error", "description");

            // Joins every non-blank field with " | " so the keyword checks below search all of
            // them at once; for example {"status":"failed"} gives "failed", which returns
            // "Blocked".
            var raw = string.Join(" | ", new[]
            {
                rawStatus,
                accessGranted,
                denialReason,
                rawMessage,
                log?["success"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["allowed"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["granted"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["blocked"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["is_blocked"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["password_valid"]?.ToString(Newtonsoft.Json.Formatting.None),
                log?["is_password_valid"]?.ToString(Newtonsoft.Json.Formatting.None)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            // For example access_granted "no" with denial_reason "max_views_exceeded" returns "Max
            // Views Exceeded"; with no reason it returns "Blocked".
            if (string.Equals(accessGranted, "no", StringComparison.OrdinalIgnoreCase))
                return FormatPublicAccessLogDenialReason(string.IsNullOrWhiteSpace(denialReason) ? "blocked" : denialReason);

            if (ContainsAny(raw, "wrong password", "invalid password", "password mismatch", "incorrect password"))
                return "Wrong password";

            if (ContainsAny(raw, "wrong password", "invalid password", "password mismatch", "incorrect password", "unauthorized", "forbidden", "denied", "blocked", "rejected", "failed"))
                return "Blocked";

            // Catches entries that have only flags, for example {"success":false}. Its raw text
            // "false" contains none of the keywords above, but the explicit false flag makes it
            // Blocked.
            if (IsExplicitFalse(log, "success", "allowed", "granted", "password_valid", "is_password_valid")
                || IsExplicitTrue(log, "blocked", "is_blocked"))
                return "Blocked";

            if (ContainsAny(raw, "view", "access", "visit", "success", "granted", "allowed"))
                return "view";

            return NormalizePublicAccessLogStatus(rawStatus);
        }

        /// <summary>
        /// Decides whether an entry counts as a successful view. An explicit access_granted answer
        /// wins; then denial words and flags give false; then view or access words give true;
        /// otherwise explicit success flags decide. For example an entry with only
        /// {"type":"download"} has no matching word or flag and gives false.
        /// </summary>
        private static bool ResolveConfirmedSuccessfulPublicAccess(Newtonsoft.Json.Linq.JToken log, string resolvedStatus)
        {
            var accessGranted = FirstNonEmptyValue(log, "access_granted");
            // The resolved status is part of the evidence, so a status already resolved to
            // "Blocked" or "Wrong password" leads to false here.
            var evidence = string.Join(" | ", new[]
            {
                resolvedStatus,
                FirstNonEmptyValue(log, "status", "action", "event", "result", "type", "access_type"),
                accessGranted,
                FirstNonEmptyValue(log, "denial_reason"),
                FirstNonEmptyValue(log, "message", "reason", "error", "description")
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            if (string.Equals(accessGranted, "no", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(accessGranted, "yes", StringComparison.OrdinalIgnoreCase))
                return true;

            if (ContainsAny(evidence, "wrong password", "invalid password", "password mismatch", "incorrect password", "unauthorized", "forbidden", "denied", "blocked", "rejected", "failed"))
                return false;

            if (IsExplicitFalse(log, "success", "allowed", "granted", "password_valid", "is_password_valid")
                || IsExplicitTrue(log, "blocked", "is_blocked"))
                return false;

            if (ContainsAny(evidence, "view", "access", "visit", "success", "granted", "allowed"))
                return true;

            return IsExplicitTrue(log, "success", "allowed", "granted");
        }

        /// <summary>
        /// Splits on underscore, hyphen and space and capitalizes each part. For example
        /// "password_required" becomes "Password Required" and "IP-blocked" becomes "Ip Blocked".
        /// Blank input gives "Blocked".
        /// </summary>
        private static string FormatPublicAccessLogDenialReason(string raw)
        {
            var normalized = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return "Blocked";

            var parts = normalized
                .Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Length == 0 ? string.Empty : char.ToUpperInvariant(part[0]) + part.Substring(1).ToLowerInvariant());

            var label = string.Join(" ", parts).Trim();
            return string.IsNullOrWhiteSpace(label) ? "Blocked" : label;
        }

        private static string ResolvePublicAccessLogIpAddress(Newtonsoft.Json.Linq.JToken log)
        {
            // Top-level keys are tried in this order, and the first non-blank value wins.
            var directIp = FirstNonEmptyValue(
                log,
                "ip_address",
                "ip",
                "visitor_ip",
                "ipAddress",
                "remote_ip",
                "remoteIp",
                "client_ip",
                "clientIp",
                "request_ip",
                "requestIp");

            if (!string.IsNullOrWhiteSpace(directIp))
                return directIp;

            var nestedCandidates = new[]
            {
                "meta.ip_address",
                "meta.ip",
                "metadata.ip_address",
                "metadata.ip",
                "request.ip_address",
                "request.ip",
                "visitor.ip_address",
                "visitor.ip",
                "access.ip_address",
                "access.ip"
            };

            foreach (var candidate in nestedCandidates)
            {
                // SelectToken follows the dotted path through nested objects, for example
                // "meta.ip" reads the "ip" property inside "meta". A missing path yields null and
                // is skipped.
                var token = log.SelectToken(candidate);
                if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    continue;

                // Non-string tokens such as numbers are serialized compactly, and any surrounding
                // quotes are trimmed from the result.
                var value = token.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? token.Value<string>()
                    : token.ToString(Newtonsoft.Json.Formatting.None);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim().Trim('"');
            }

            return string.Empty;
        }

        /// <summary>
        /// Used only when no keyword matched. Blank gives "view"; text containing block, deny or
        /// reject gives "Blocked"; text containing view, access, visit or success gives "view". For
        /// example "download" is returned unchanged.
        /// </summary>
        private static string NormalizePublicAccessLogStatus(string rawStatus)
        {
            var value = (rawStatus ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return "view";

            if (value.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("deny", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Blocked";
            }

            if (value.IndexOf("view", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("visit", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "view";
            }

            return value;
        }

        /// <summary>
        /// Case-insensitive substring test, with blank search words ignored. For example "Access
        /// Denied" contains "denied".
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            var source = text ?? string.Empty;
            return values != null && values.Any(value =>
                !string.IsNullOrWhiteSpace(value)
                && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// True when any of the named properties holds a true value as IsBooleanToken reads it. The
        /// false variant below works the same way with false.
        /// </summary>
        private static bool IsExplicitTrue(Newtonsoft.Json.Linq.JToken token, params string[] propertyNames)
        {
            return propertyNames != null && propertyNames.Any(propertyName => IsBooleanToken(token?[propertyName], true));
        }

        private static bool IsExplicitFalse(Newtonsoft.Json.Linq.JToken token, params string[] propertyNames)
        {
            return propertyNames != null && propertyNames.Any(propertyName => IsBooleanToken(token?[propertyName], false));
        }

        /// <summary>
        /// Accepts JSON booleans, the text "true" or "false", and integers where non-zero means
        /// true. For example "1" counts as true and "0" as false. Other text such as "yes" matches
        /// neither side.
        /// </summary>
        private static bool IsBooleanToken(Newtonsoft.Json.Linq.JToken token, bool expected)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return false;

            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                return token.Value<bool>() == expected;

            var raw = token.ToString(Newtonsoft.Json.Formatting.None).Trim().Trim('"');
            if (bool.TryParse(raw, out var parsedBool))
                return parsedBool == expected;

            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
                return (parsedInt != 0) == expected;

            return false;
        }

        /// <summary>
        /// A value without an offset is read as UTC and shown in local time, day first. Blank gives
        /// "-", and text that cannot be parsed is shown as it is.
        /// </summary>
        private static string FormatPublicAccessLogTimestamp(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "-";

            var value = raw.Trim().Trim('"');
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
                return dto.ToLocalTime().ToString("d/M/yyyy, hh:mm:ss tt", CultureInfo.InvariantCulture);

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return dt.ToLocalTime().ToString("d/M/yyyy, hh:mm:ss tt", CultureInfo.InvariantCulture);

            return value;
        }

        /// <summary>
        /// Unparseable or blank values become MinValue, so they sort last when the list is ordered
        /// newest first.
        /// </summary>
        private static DateTimeOffset ResolvePublicAccessLogTime(string raw)
        {
            var value = (raw ?? string.Empty).Trim().Trim('"');
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
                return dto;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return new DateTimeOffset(dt.ToUniversalTime());

            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Builds a plain-text block with a heading and one line per entry listing time, IP,
        /// location and agent. When no entry has any of these, the result is empty.
        /// </summary>
        private static string FormatPublicShareLogs(PublicLinkItem item, Newtonsoft.Json.Linq.JToken data)
        {
            var logsArray = data as Newtonsoft.Json.Linq.JArray
                            ?? data?["logs"] as Newtonsoft.Json.Linq.JArray
                            ?? data?["data"] as Newtonsoft.Json.Linq.JArray;
            if (logsArray == null || logsArray.Count == 0)
                return string.Empty;

            var lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "Access Logs for {0}", item.PublicUrl)
            };

            foreach (var log in logsArray.OfType<Newtonsoft.Json.Linq.JToken>())
            {
                var time = FirstNonEmptyValue(log, "created_at", "accessed_at", "visited_at", "timestamp");
                var ip = ResolvePublicAccessLogIpAddress(log);
                var location = FirstNonEmptyValue(log, "location", "country", "region", "city");
                var userAgent = FirstNonEmptyValue(log, "user_agent", "browser", "device");

                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(time)) parts.Add(time);
                if (!string.IsNullOrWhiteSpace(ip)) parts.Add("IP: " + ip);
                if (!string.IsNullOrWhiteSpace(location)) parts.Add("Location: " + location);
                if (!string.IsNullOrWhiteSpace(userAgent)) parts.Add("Agent: " + userAgent);

                if (parts.Count > 0)
                    lines.Add("- " + string.Join(" | ", parts));
            }

            return lines.Count > 1 ? string.Join(Environment.NewLine, lines) : string.Empty;
        }

        /// <summary>
        /// Returns the first listed property that is present and non-blank, trimmed. Non-string
        /// values are serialized compactly, for example true becomes "true" and 5 becomes "5".
        /// Returns empty when nothing matches or the token is null.
        /// </summary>
        private static string FirstNonEmptyValue(Newtonsoft.Json.Linq.JToken token, params string[] propertyNames)
        {
            if (token == null || propertyNames == null)
                return string.Empty;

            foreach (var propertyName in propertyNames)
            {
                var candidate = token[propertyName];
                if (candidate == null || candidate.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    continue;

                var value = candidate.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? candidate.Value<string>()
                    : candidate.ToString(Newtonsoft.Json.Formatting.None);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// The top-level PublicUrl is preferred; otherwise the "public_url" string inside Data is
        /// used. Any other token type gives empty text.
        /// </summary>
        private static string ExtractPublicSharePath(VaultBaseResponse response)
        {
            if (response == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(response.PublicUrl))
                return response.PublicUrl.Trim();

            var token = response.Data?["public_url"];
            return token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.String ? (token.Value<string>() ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// An absolute http or https URL gets the fragment added directly. A relative path first
        /// gets a leading slash and the fixed host, for example "s/abc" becomes "/s/abc" before
        /// "#key=" and the secret are added. A blank URL or secret gives empty text.
        /// </summary>
        private static string BuildPublicShareUrl(string publicUrl, string linkSecretBase64Url)
        {
            var normalizedUrl = (publicUrl ?? string.Empty).Trim();
            var normalizedSecret = (linkSecretBase64Url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedUrl) || string.IsNullOrWhiteSpace(normalizedSecret))
                return string.Empty;

            if (normalizedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                normalizedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedUrl + "#key=" + normalizedSecret;
            }

            if (!normalizedUrl.StartsWith("/", StringComparison.Ordinal))
                normalizedUrl = "/" + normalizedUrl;

            return "https://links.example" + normalizedUrl + "#key=" + normalizedSecret;
        }

        /// <summary>
        /// Returns at once while IsBusy is true, including when it is called from inside another
        /// busy action. Any exception from the action is replaced by a generic error message.
        /// IsBusy is always cleared on the UI thread.
        /// </summary>
        private async Task ExecuteBusyAsync(Func<Task> action)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception)
            {
                SetError("An unexpected error occurred.");
            }
            finally
            {
                await Application.Current.Dispatcher.InvokeAsync(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Works like ExecuteBusyAsync but with its own flag, so public-link actions and
        /// direct-share actions do not block each other.
        /// </summary>
        private async Task ExecutePublicActionAsync(Func<Task> action)
        {
            if (IsCreatingPublicLink)
                return;

            IsCreatingPublicLink = true;

            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception)
            {
                SetError("An unexpected error occurred.");
            }
            finally
            {
                await Application.Current.Dispatcher.InvokeAsync(() => IsCreatingPublicLink = false);
            }
        }

        private void CloseAllPublicShareMenus()
        {
            // Closes every row's menu. TogglePublicShareMenu relies on this to keep at most one
            // menu open.
            foreach (var link in ExistingPublicLinks)
                link.IsShareMenuOpen = false;
        }

        private void ClearStatus()
        {
            // Also stops the dismiss timer, so an older timer cannot clear a message that is set
            // later.
            RunOnUiThread(() =>
            {
                StopStatusDismissTimer();
                StatusMessage = string.Empty;
                IsError = false;
            });
        }

        public void DismissStatus()
        {
            ClearStatus();
        }

        private void SetError(string message)
        {
            // Errors and successes both clear themselves after three seconds, unless a newer
            // message restarts the timer first.
            RunOnUiThread(() =>
            {
                StatusMessage = message;
                IsError = true;
                StartStatusDismissTimer();
            });
        }

        private void SetSuccess(string message)
        {
            RunOnUiThread(() =>
            {
                StatusMessage = message;
                IsError = false;
                StartStatusDismissTimer();
            });
        }

        private void StartStatusDismissTimer()
        {
            // Stopping first guarantees a single live timer. Without an application dispatcher no
            // timer is created, and the message stays until it is cleared.
            StopStatusDismissTimer();

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            // Created on the application dispatcher, so Tick runs on the UI thread even when this
            // method is reached from a pool thread.
            _statusDismissTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            _statusDismissTimer.Tick += OnStatusDismissTick;
            _statusDismissTimer.Start();
        }

        private void OnStatusDismissTick(object sender, EventArgs e)
        {
            // Fires once: it stops and drops the timer before clearing the message.
            StopStatusDismissTimer();
            StatusMessage = string.Empty;
            IsError = false;
        }

        private void StopStatusDismissTimer()
        {
            if (_statusDismissTimer == null)
                return;

            _statusDismissTimer.Stop();
            // Unsubscribing before dropping the reference means a stopped timer cannot call
            // OnStatusDismissTick again.
            _statusDismissTimer.Tick -= OnStatusDismissTick;
            _statusDismissTimer = null;
        }

        private static void RunOnUiThread(Action action)
        {
            if (action == null)
                return;

            var dispatcher = Application.Current?.Dispatcher;
            // Runs inline when already on the UI thread or when there is no dispatcher. Otherwise
            // it uses a synchronous Invoke, so the calling pool thread waits until the action has
            // run.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        /// <summary>
        /// One point each for length of at least 12, length of at least 16, an upper-case letter, a
        /// lower-case letter, a digit and a symbol from the generator's set. For example "abcdefgh"
        /// scores 1 (Weak); twelve characters of letters and digits score 3 (Fair); sixteen
        /// characters of all classes score 6 (Strong).
        /// </summary>
        private static string EvaluateGeneratedPasswordStrength(string password)
        {
            password = password ?? string.Empty;
            if (password.Length == 0)
                return "Weak";

            var score = 0;
            var hasUpper = password.Any(char.IsUpper);
            var hasLower = password.Any(char.IsLower);
            var hasDigit = password.Any(char.IsDigit);
            var hasSymbol = password.Any(ch => "!@#$%^&*()-_=+[]{}|;:,.<>?".Contains(ch));

            if (password.Length >= 12) score++;
            if (password.Length >= 16) score++;
            if (hasUpper) score++;
            if (hasLower) score++;
            if (hasDigit) score++;
            if (hasSymbol) score++;

            if (score <= 2) return "Weak";
            if (score <= 4) return "Fair";
            return "Strong";
        }

        /// <summary>
        /// Builds the pool from lower case plus the enabled classes and picks one required
        /// character from each enabled class. It fills the clamped length from the pool, puts the
        /// required characters at the front, then shuffles. For example, length 8 with all classes
        /// on places four required characters before the shuffle.
        /// </summary>
        private static string BuildGeneratedPassword(int length, bool useUpper, bool useDigits, bool useSymbols)
        {
            const string lowercase = "abcdefghijklmnopqrstuvwxyz";
            const string uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            const string digits = "0123456789";
            const string symbols = "!@#$%^&*()-_=+[]{}|;:,.<>?";

            var alphabet = lowercase;
            if (useUpper) alphabet += uppercase;
            if (useDigits) alphabet += digits;
            if (useSymbols) alphabet += symbols;

            var mandatory = new List<char>
            {
                lowercase[GetRandomInt(lowercase.Length)]
            };

            if (useUpper)
                mandatory.Add(uppercase[GetRandomInt(uppercase.Length)]);
            if (useDigits)
                mandatory.Add(digits[GetRandomInt(digits.Length)]);
            if (useSymbols)
                mandatory.Add(symbols[GetRandomInt(symbols.Length)]);

            var normalizedLength = Math.Max(PublicGeneratorMinLength, Math.Min(PublicGeneratorMaxLength, length));
            var chars = new List<char>(normalizedLength);

            while (chars.Count < normalizedLength)
                chars.Add(alphabet[GetRandomInt(alphabet.Length)]);

            // There are at most four required characters and the length is at least 8, so every
            // required character fits.
            for (var i = 0; i < mandatory.Count && i < chars.Count; i++)
                chars[i] = mandatory[i];

            // A Fisher-Yates shuffle: each position swaps with a random index at or before it, so
            // the required characters do not stay at the front.
            for (var i = chars.Count - 1; i > 0; i--)
            {
                var j = GetRandomInt(i + 1);
                var tmp = chars[i];
                chars[i] = chars[j];
                chars[j] = tmp;
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Draws four bytes from a new cryptographic generator on each call and reduces them modulo
        /// the bound. A bound of zero or less returns 0.
        /// </summary>
        private static int GetRandomInt(int maxExclusive)
        {
            if (maxExclusive <= 0)
                return 0;

            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                rng.GetBytes(bytes);
                return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
            }
        }

        /// <summary>
        /// A key and label pair for a permission choice; it holds no behavior.
        /// </summary>
        public class SharePermissionOption
        {
            public SharePermissionOption(string key, string label)
            {
                Key = key;
                Label = label;
            }

            public string Key { get; }
            public string Label { get; }
        }

        public class PublicPermissionOption
        {
            public PublicPermissionOption(string key, string label, bool canDownload, bool allowCopy)
            {
                Key = key;
                Label = label;
                CanDownload = canDownload;
                AllowCopy = allowCopy;
            }

            public string Key { get; }
            public string Label { get; }
            public bool CanDownload { get; }
            public bool AllowCopy { get; }
        }

        /// <summary>
        /// Carries the same span in up to three units. Each unit is null when the span has no whole
        /// value in it, for example 6 hours has no whole days.
        /// </summary>
        public class ExpirationOption
        {
            public ExpirationOption(string key, string label, int? minutes = null, int? hours = null, int? days = null)
            {
                Key = key;
                Label = label;
                Minutes = minutes;
                Hours = hours;
                Days = days;
            }

            public string Key { get; }
            public string Label { get; }
            public string CompactLabel
            {
                get
                {
                    // Shortens item expiry keys, for example "24h" becomes "1d". Keys without a
                    // case fall back to the label, so the folder option "1d" shows "1 Day" and
                    // "90d" shows "90 Days", while folder "7d" and "30d" match a case.
                    switch ((Key ?? string.Empty).ToLowerInvariant())
                    {
                        case "1h":
                            return "1h";
                        case "6h":
                            return "6h";
                        case "24h":
                            return "1d";
                        case "3d":
                            return "3d";
                        case "7d":
                            return "7d";
                        case "30d":
                            return "30d";
                        default:
                            return string.IsNullOrWhiteSpace(Label) ? string.Empty : Label;
                    }
                }
            }
            public int? Minutes { get; }
            public int? Hours { get; }
            public int? Days { get; }
        }

        /// <summary>
        /// A null Value stands for unlimited views.
        /// </summary>
        public class MaxViewsOption
        {
            public MaxViewsOption(string key, string label, int? value = null)
            {
                Key = key;
                Label = label;
                Value = value;
            }

            public string Key { get; }
            public string Label { get; }
            public int? Value { get; }
        }

        /// <summary>
        /// A read-only row for one family member. The share methods refuse a member whose Email is
        /// blank.
        /// </summary>
        public class FamilyMemberItem
        {
            public FamilyMemberItem(VaultFamilyMember member)
            {
                Uuid = member.Uuid;
                // Takes the first non-blank of six fields, so Email can hold a username when no
                // address is present.
                Email = FirstNonEmpty(
                    member.Email,
                    member.RecipientEmail,
                    member.Username,
                    member.Subscriber?.Email,
                    member.Subscriber?.Username,
                    member.VaultUser?.Username) ?? string.Empty;
                Status = member.Status ?? string.Empty;
                PublicKey = member.PublicKey ?? string.Empty;
            }

            public string Uuid { get; }
            public string Email { get; }
            public string Status { get; }
            public string PublicKey { get; }
            public string DisplayName => Email;
            public string StatusLabel => string.IsNullOrWhiteSpace(Status) ? "Member" : Status;

            private static string FirstNonEmpty(params string[] values)
            {
                foreach (var value in values)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                return null;
            }
        }

        /// <summary>
        /// One row type for both item and folder shares. Source is set only by the item-share
        /// constructor and stays null for folder shares.
        /// </summary>
        public class ExistingShareItem
        {
            public ExistingShareItem(VaultShareItem share)
            {
                Source = share;
                ShareUuid = share.Uuid;
                Email = share.RecipientEmail ?? string.Empty;
                var permissions = new List<string> { "Can view" };
                if (share.CanEdit) permissions.Add("Can edit");
                if (share.CanDelete) permissions.Add("Can delete");
                if (share.CanReshare) permissions.Add("Can reshare");
                PermissionLabel = string.Join(", ", permissions);
                ExpiryLabel = BuildItemExpiryLabel(share);
            }

            /// <summary>
            /// ExpiredAt is read before ExpiresAt. A share flagged expired, or one with status
            /// "expired", shows "Expired"; a blank date otherwise shows "Expires: Never".
            /// </summary>
            private static string BuildItemExpiryLabel(VaultShareItem share)
            {
                var expiresAt = FirstNonEmpty(share.ExpiredAt, share.ExpiresAt);
                var expired = share.IsExpired || string.Equals(share.Status, "expired", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(expiresAt))
                    return expired ? "Expired" : "Expires: Never";

                return expired || IsPastDate(expiresAt) ? "Expired" : ("Expires: " + FormatShareDate(expiresAt));
            }

            public ExistingShareItem(VaultFolderShareItem share)
            {
                ShareUuid = share.Uuid;
                Email = share.RecipientEmail ?? string.Empty;
                var permissions = new List<string> { "Can view" };
                if (share.CanEdit) permissions.Add("Can edit");
                if (share.CanDelete) permissions.Add("Can delete");
                PermissionLabel = string.Join(", ", permissions);
                ExpiryLabel = BuildFolderExpiryLabel(share);
            }

            /// <summary>
            /// Unlike the item version, this ignores the status text and uses only the IsExpired
            /// flag and the date.
            /// </summary>
            private static string BuildFolderExpiryLabel(VaultFolderShareItem share)
            {
                var expiresAt = FirstNonEmpty(share.ExpiredAt, share.ExpiresAt);
                if (string.IsNullOrWhiteSpace(expiresAt))
                    return share.IsExpired ? "Expired" : "Expires: Never";

                return share.IsExpired || IsPastDate(expiresAt) ? "Expired" : ("Expires: " + FormatShareDate(expiresAt));
            }

            private static string FirstNonEmpty(params string[] values)
            {
                foreach (var value in values)
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                return null;
            }

            /// <summary>
            /// A date that cannot be parsed counts as not past, so the raw text is shown after
            /// "Expires: ".
            /// </summary>
            private static bool IsPastDate(string raw)
            {
                return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed)
                    && parsed.ToUniversalTime() < DateTime.UtcNow;
            }

            /// <summary>
            /// Formats with the current culture, not the invariant one, and returns the raw text
            /// when parsing fails.
            /// </summary>
            private static string FormatShareDate(string raw)
            {
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed))
                    return parsed.ToLocalTime().ToString("M/d/yyyy, h:mm:ss tt");
                return raw;
            }

            public VaultShareItem Source { get; }

            public string ShareUuid { get; }

            public string Email { get; }

            public string PermissionLabel { get; }

            public string ExpiryLabel { get; }
        }

        public class PublicAccessLogEntry
        {
            /// <summary>
            /// A blank status becomes "view", and a blank IP or time becomes "-".
            /// </summary>
            public PublicAccessLogEntry(string status, string ipAddress, string timestampLabel, DateTimeOffset sortTime, bool isConfirmedSuccessfulView)
            {
                Status = string.IsNullOrWhiteSpace(status) ? "view" : status;
                IpAddress = string.IsNullOrWhiteSpace(ipAddress) ? "-" : ipAddress;
                TimestampLabel = string.IsNullOrWhiteSpace(timestampLabel) ? "-" : timestampLabel;
                SortTime = sortTime;
                IsConfirmedSuccessfulView = isConfirmedSuccessfulView;
            }

            public string Status { get; }

            public string IpAddress { get; }

            public string TimestampLabel { get; }

            public DateTimeOffset SortTime { get; }

            public bool IsConfirmedSuccessfulView { get; }

            /// <summary>
            /// Shown as blocked when the status mentions "block" or when the view is not confirmed.
            /// For example, an entry with status "view" but no confirming evidence still gets the
            /// blocked styling.
            /// </summary>
            public bool IsBlockedStatus => Status.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0 || !IsConfirmedSuccessfulView;

            public bool IsViewStatus => !IsBlockedStatus;

            /// <summary>
            /// A new brush is created on each read, chosen by IsBlockedStatus.
            /// </summary>
            public Brush StatusBackgroundBrush => IsBlockedStatus
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E2D2D"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#272727"));

            public string StatusIconKind => "Globe";
        }

        /// <summary>
        /// Every value except IsShareMenuOpen is computed once in the constructor. An updated link
        /// therefore needs a new row, which PopulatePublicLinks provides.
        /// </summary>
        public class PublicLinkItem : PropertyChangedBase
        {
            private bool _isShareMenuOpen;

            public PublicLinkItem(VaultPublicShareListItem item)
            {
                Source = item;
                ShareUuid = item.Uuid;
                Token = item.Token ?? string.Empty;
                // The server's public URL comes first, then the fixed prefix plus the token, and
                // empty text when neither exists.
                var baseUrl = !string.IsNullOrWhiteSpace(item.PublicUrl)
                    ? item.PublicUrl.Trim()
                    : string.IsNullOrWhiteSpace(Token)
                        ? string.Empty
                        : PublicShareBaseUrl + Token;
                // The secret is derived from the stored encrypted key. Without a secret, PublicUrl
                // is the base URL with no "#key=" fragment.
                var secret = VaultCrypto.GetPublicShareLinkSecret(item.EncryptedSharedKey);
                PublicUrl = !string.IsNullOrWhiteSpace(secret)
                    ? BuildPublicShareUrl(baseUrl, secret)
                    : baseUrl;
                // Expired if the server says so, if the status text is "expired", or if the expiry
                // date has passed.
                IsExpired = item.IsExpired || string.Equals(item.Status, "expired", StringComparison.OrdinalIgnoreCase) || IsPastExpiry(item.ExpiresAt);
                // A cap of zero or less means no cap. For example, 10 views with a cap of 10
                // counts as reached.
                IsMaxViewsReached = item.MaxViews.HasValue && item.MaxViews.Value > 0 && item.ViewCount >= item.MaxViews.Value;
                // ResolveStatus gives revoked first priority, then the view cap, then expiry. All
                // the flags below derive from this one status string.
                Status = ResolveStatus(item, IsExpired, IsMaxViewsReached);
                IsActiveStatus = string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
                IsDeleteEnabled = !string.Equals(Status, "Revoked", StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(Status, "Max Views Reached", StringComparison.OrdinalIgnoreCase);
                // The three brushes are chosen by the resolved status: Active and Revoked each
                // have their own colors, and every other status shares a third set.
                StatusBadgeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetStatusBadgeColor(Status)));
                StatusBadgeBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetStatusBadgeBorderColor(Status)));
                StatusDotBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetStatusDotColor(Status)));
                // Pads to two digits. For example 3 of 50 shows "03/50", an uncapped 7 shows "07",
                // and 120 shows "120".
                ViewCount = item.MaxViews.HasValue && item.MaxViews.Value > 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0:00}/{1:00}", item.ViewCount, item.MaxViews.Value)
                    : item.ViewCount.ToString("00", CultureInfo.InvariantCulture);
                ExpiresLabel = FormatDate(item.ExpiresAt, "Never", "M/d/yyyy");
                CreatedLabel = FormatDate(item.CreatedAt, "-", "M/d/yyyy");
                var lastAccessed = FormatDate(item.LastAccessedAt, null, "M/d/yyyy, h:mm:ss tt");
                // A missing or blank last-access date shows "Not accessed yet" instead of an empty
                // label.
                LastAccessedLabel = string.IsNullOrWhiteSpace(lastAccessed) ? "Not accessed yet" : "Last accessed: " + lastAccessed;
                // Joins the main fields into a multi-line text, one "Name: value" pair per line,
                // ending with the full link.
                DisplaySummary = string.Format(CultureInfo.InvariantCulture,
                    "Status: {0}{1}Views: {2}{1}Expires: {3}{1}Created: {4}{1}Link: {5}",
                    Status,
                    Environment.NewLine,
                    item.ViewCount,
                    ExpiresLabel,
                    CreatedLabel,
                    PublicUrl);
            }

            public VaultPublicShareListItem Source { get; }

            public string ShareUuid { get; }

            public string Token { get; }

            public string PublicUrl { get; }

            public string Status { get; }

            public bool IsExpired { get; }

            public bool IsMaxViewsReached { get; }

            public bool IsActiveStatus { get; }

            public bool IsDeleteEnabled { get; }

            public Brush StatusBadgeBrush { get; }

            public Brush StatusBadgeBorderBrush { get; }

            public Brush StatusDotBrush { get; }

            public string ViewCount { get; }

            public string ExpiresLabel { get; }

            public string CreatedLabel { get; }

            public string LastAccessedLabel { get; }

            public string DisplaySummary { get; }

            public bool IsShareMenuOpen
            {
                get => _isShareMenuOpen;
                set
                {
                    if (_isShareMenuOpen == value)
                        return;

                    _isShareMenuOpen = value;
                    NotifyOfPropertyChange(() => IsShareMenuOpen);
                }
            }

            /// <summary>
            /// A parsed date is shown in local time with the given format. Text that cannot be
            /// parsed is shown as it is, and blank text gives the fallback.
            /// </summary>
            private static string FormatDate(string raw, string fallback, string format)
            {
                var parsed = ParseShareDate(raw, true);
                return !parsed.HasValue
                    ? (string.IsNullOrWhiteSpace(raw) ? fallback : raw)
                    : parsed.Value.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// True when the parsed expiry is at or before the current time. An expiry that cannot
            /// be parsed never counts as past.
            /// </summary>
            private static bool IsPastExpiry(string raw)
            {
                var parsed = ParseShareDate(raw, true);
                return parsed.HasValue && parsed.Value <= DateTimeOffset.Now;
            }

            /// <summary>
            /// Tried in order: a DateTimeOffset parse, an exact "yyyy-MM-dd" parse placed at the
            /// start or end of that local day, then DateTime parses assuming local and then UTC.
            /// Blank or unreadable input gives null.
            /// </summary>
            private static DateTimeOffset? ParseShareDate(string raw, bool useEndOfDayForDateOnly)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    return null;

                var trimmed = raw.Trim();
                if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedOffset))
                    return parsedOffset;

                if (trimmed.Length == 10 && DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDateOnly))
                {
                    var localDateTime = (useEndOfDayForDateOnly ? parsedDateOnly.Date.AddDays(1).AddTicks(-1) : parsedDateOnly.Date);
                    return new DateTimeOffset(localDateTime, TimeZoneInfo.Local.GetUtcOffset(localDateTime));
                }

                if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedLocal))
                    return new DateTimeOffset(parsedLocal);

                if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedUtc))
                    return new DateTimeOffset(parsedUtc.ToLocalTime());

                return null;
            }

            /// <summary>
            /// The priority order is revoked, max views reached, expired, then disabled, inactive
            /// and pending as given by the API. A blank or "active" status gives "Active", and any
            /// other text is turned into a display label.
            /// </summary>
            private static string ResolveStatus(VaultPublicShareListItem item, bool isExpired, bool isMaxViewsReached)
            {
                var apiStatus = (item.Status ?? string.Empty).Trim();
                if (string.Equals(apiStatus, "revoked", StringComparison.OrdinalIgnoreCase))
                    return "Revoked";

                if (isMaxViewsReached)
                    return "Max Views Reached";

                if (isExpired)
                    return "Expired";

                if (string.Equals(apiStatus, "disabled", StringComparison.OrdinalIgnoreCase))
                    return "Disabled";

                if (string.Equals(apiStatus, "inactive", StringComparison.OrdinalIgnoreCase))
                    return "Inactive";

                if (string.Equals(apiStatus, "pending", StringComparison.OrdinalIgnoreCase))
                    return "Pending";

                return string.IsNullOrWhiteSpace(apiStatus) || string.Equals(apiStatus, "active", StringComparison.OrdinalIgnoreCase) ? "Active" : ToDisplayLabel(apiStatus);
            }

            private static string GetStatusBadgeBorderColor(string status)
            {
                switch (status)
                {
                    case "Active":
                        return "#202020";
                    case "Revoked":
                        return "#B91C1C";
                    default:
                        return "#F59E0B";
                }
            }

            private static string GetStatusBadgeColor(string status)
            {
                switch (status)
                {
                    case "Active":
                        return "#272727";
                    case "Revoked":
                        return "#7F1D1D";
                    default:
                        return "#9F5B16";
                }
            }

            private static string GetStatusDotColor(string status)
            {
                switch (status)
                {
                    case "Active":
                        return "#FAFAFA";
                    case "Revoked":
                        return "#F87171";
                    default:
                        return "#F6C66B";
                }
            }

            /// <summary>
            /// Splits on hyphens, underscores and spaces and capitalizes each word, for example
            /// "suspended_by_owner" becomes "Suspended By Owner". Blank input gives "Unknown".
            /// </summary>
            private static string ToDisplayLabel(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    return "Unknown";

                var parts = raw.Replace("-", " ").Replace("_", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < parts.Length; i++)
                {
                    var part = parts[i];
                    parts[i] = char.ToUpperInvariant(part[0]) + part.Substring(1).ToLowerInvariant();
                }
                return string.Join(" ", parts);
            }
        }
    }
}
