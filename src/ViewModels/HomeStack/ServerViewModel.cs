/*
 * Drives the VPN home screen: it keeps a master server list fetched from the API and filters it
 * into the bound Servers collection by favourites, category and search text, and it turns
 * VPNManager status events into a string status, status-panel visuals, a session clock and a ping
 * reading. User selections pass through the SelectedServer setter into SaveAndConnect, which
 * either records the chosen location or starts a connect or server switch. A switch sets Reconnect
 * and related flags and disconnects first, so the Disconnected event that follows calls ConnectVPN
 * with the new server. Changes to application settings (login, protocol, category, favourites)
 * arrive through Settings_PropertyChanged. initiate has to be called once after construction to
 * hook settings, fetch the public IP and load servers, and the server cache is static, so every
 * instance shares it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Controller;
using Obdavex.Model;
using Obdavex.Properties;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.ViewModels.HomeStack.ServerStack;
using Obdavex.ViewModels;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// Serves as the Home tab; Icon and Title supply the tab header, and the VPN state lives in the
    /// flags declared below.
    /// </summary>
    public class ServerViewModel : Screen, IMainScreenTabItem, IViewAware

    {

        /// <summary>
        /// Looks up the "HomeIcon" style from application resources on every read, so it relies on
        /// that resource being loaded before the tab is drawn.
        /// </summary>
        public System.Windows.Style Icon => Obdavex.Helpers.Resource.Get<System.Windows.Style>("HomeIcon");

        public string Title => "Home";



        private ObservableCollection<ServerItemViewModel> _servers;

        /// <summary>
        /// The list the view binds to. callServerList refills the existing instance in place, so
        /// this setter only runs when the collection is null or is first created in the
        /// constructor.
        /// </summary>
        public ObservableCollection<ServerItemViewModel> Servers
        {
            get => _servers;
            set
            {
                _servers = value;
                NotifyOfPropertyChange(() => Servers);
            }
        }

        /// <summary>
        /// Clears and re-adds into the same instance so existing bindings keep their reference; a
        /// null target does nothing and null items leave the target empty.
        /// </summary>
        private static void ReplaceCollectionContents<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            if (target == null) return;

            target.Clear();
            foreach (var item in items ?? Enumerable.Empty<T>())
                target.Add(item);
        }

        /// <summary>
        /// Set after a successful fetch so LoadServersAsync can skip the network; cleared on login
        /// refresh and logout. It is static, so every instance sees the same value.
        /// </summary>
        private static bool _serversCachedForSession;
        /// <summary>
        /// Master list that callServerList filters and that findSuitableServer and
        /// GetAllServersForSearch read; it is static and is swapped for a new empty list on logout.
        /// </summary>
        private static List<ServerInfo> serverListCache = new List<ServerInfo>();
        /// <summary>
        /// One shared client for the public IP lookup; an 8 second timeout surfaces as an exception
        /// that RefreshPublicIpAsync swallows.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        /// <summary>
        /// Overlay created in the constructor and shown or hidden through _homeVM by
        /// ToggleStatusPopup; its Closed event clears IsStatusPopupVisible.
        /// </summary>
        public OverLayStack.InternetStatusViewModel internetStatusVM { get; private set; }
        private OverLayStack.UserLimitViewModel userLimitVM { get; set; }

        /// <summary>
        /// Server restored at start-up: the saved setting, or the first usable server in the cache
        /// when the saved one is missing or not allowed.
        /// </summary>
        private ServerInfo lastServer { get; set; }
        /// <summary>
        /// Result of the last fetch; after LoadServersAsync it is the same list object as
        /// serverListCache, so clearing it also empties that cache.
        /// </summary>
        public List<ServerInfo> serverList { get; private set; } = new List<ServerInfo>();
        /// <summary>
        /// Makes a Protocol change that arrives during the one-second wait in
        /// Settings_PropertyChanged return at once instead of running the reselection twice.
        /// </summary>
        bool _isProtocolChanging = false;
        /// <summary>
        /// Keeps RefreshAuthenticatedSessionAsync from overlapping, since both the isLoggedIn and
        /// the isStartedApp setting events can start it.
        /// </summary>
        bool _isSessionRefreshInProgress = false;
        /// <summary>
        /// One-shot flag read and cleared by the SelectedServer setter; only the user-selection
        /// paths set it, so only those selections connect.
        /// </summary>
        bool _connectOnNextSelection = false;
        /// <summary>
        /// While true, a Disconnecting event from the manager is shown as "Connecting", so the UI
        /// stays on Connecting throughout a server switch.
        /// </summary>
        bool _suppressDisconnectingStatusForReconnect = false;
        /// <summary>
        /// Ensures a switch issues a single Disconnect even if several selections arrive before it
        /// completes; cleared by the Disconnected event or by a cancel press.
        /// </summary>
        bool _isSwitchDisconnectRequested = false;
        /// <summary>
        /// Marks a "Connecting" status that is only visual while the manager is still Disconnected
        /// and a reconnect is pending; ConnectVPN uses it to tell that case from a second press
        /// meant to cancel.
        /// </summary>
        bool _keepConnectingVisualState = false;
        /// <summary>
        /// Makes initiate run its body once per instance.
        /// </summary>
        bool Initialized = false;
        /// <summary>
        /// Also set by server switches and ReconnectCurrentServer; the Connected handler reads it
        /// to spot a connect that finished for an outdated selection, and the Disconnected handler
        /// consumes it.
        /// </summary>
        private bool Reconnect { get; set; } = false;//when this is true , it means the connect was send due to protocol changed. since we can usually "connectonly", its disconnected and when its done, it will reconnect with new protocol

        int processNumber = 0;
        /// <summary>
        /// One-shot veto that SaveAndConnect consumes and resets; programmatic selections set it so
        /// that they only record the location.
        /// </summary>
        private bool doNotConnect { get; set; } = false;
        private static readonly Random _random = new Random();

        public string ArrowDownIconPath => "/Resources/Images/arrow_down.png";
        public string ArrowUpIconPath => "/Resources/Images/arrow_up.png";

        /// <summary>
        /// Public IP seen without the tunnel; "—" means unknown, in which case the panel falls back
        /// to Settings.Default.LocalIP.
        /// </summary>
        private string _localIp = "—";
        /// <summary>
        /// Host part of the selected server address, stripped of any port, shown on the panel while
        /// protected.
        /// </summary>
        private string _lastServerIp = "—";

        private string _vpnStatus = "Disconnected";
        /// <summary>
        /// String state holding "Connected", "Connecting", "Disconnecting", "Disconnected" or
        /// "Error". The setter captures whether the old value was Connected before overwriting it,
        /// so UpdateConnectionMetrics can tell a fresh connect from a repeated Connected.
        /// </summary>
        public string VpnStatus
        {
            get => _vpnStatus;
            set
            {
                var wasConnected = string.Equals(_vpnStatus, "Connected", StringComparison.OrdinalIgnoreCase);
                _vpnStatus = value;
                NotifyOfPropertyChange(() => VpnStatus);
                UpdateStatusPanel();
                UpdateConnectionMetrics(wasConnected);
            }
        }

        /// <summary>
        /// Goes through the property setter so the panel and metric side effects run.
        /// </summary>
        public void SetVpnStatus(string status) => VpnStatus = status;

        public string VpnStatusText { get; set; } = "Unprotected Internet";
        public string VpnStatusIcon { get; set; } = "/Resources/Images/unprotected_circle.png";
        public System.Windows.Media.Brush VpnStatusColor { get; set; } =
            new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#334C59"));

        // Panel background and images
        private System.Windows.Media.Brush _statusPanelBackground;
        /// <summary>
        /// Written by UpdateStatusPanel and RestoreStatusPanel with one of three brushes chosen
        /// from VpnStatus.
        /// </summary>
        public System.Windows.Media.Brush StatusPanelBackground
        {
            get => _statusPanelBackground;
            set
            {
                _statusPanelBackground = value;
                NotifyOfPropertyChange(nameof(StatusPanelBackground));
            }
        }

        private string _statusPanelImage = "/Resources/Images/unprotected-server.png";
        public string StatusPanelImage
        {
            get => _statusPanelImage;
            set
            {
                _statusPanelImage = value;
                NotifyOfPropertyChange(() => StatusPanelImage);
            }
        }

        private string _statusPanelLabel = "Unprotected";
        public string StatusPanelLabel
        {
            get => _statusPanelLabel;
            set
            {
                _statusPanelLabel = value;
                NotifyOfPropertyChange(() => StatusPanelLabel);
            }
        }

        private string _statusPanelIp = "—";
        public string StatusPanelIp
        {
            get => _statusPanelIp;
            set
            {
                _statusPanelIp = value;
                NotifyOfPropertyChange(() => StatusPanelIp);
            }
        }

        /// <summary>
        /// Ticks every second on the dispatcher thread to redraw the session clock; it runs only
        /// between a Connected status and the next Disconnected or Error.
        /// </summary>
        private readonly DispatcherTimer _connectionSessionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        private string _connectionPingText = "—";
        public string ConnectionPingText
        {
            get => _connectionPingText;
            private set
            {
                _connectionPingText = value;
                NotifyOfPropertyChange(() => ConnectionPingText);
            }
        }

        private string _connectionSessionText = "—";
        public string ConnectionSessionText
        {
            get => _connectionSessionText;
            private set
            {
                _connectionSessionText = value;
                NotifyOfPropertyChange(() => ConnectionSessionText);
            }
        }

        /// <summary>
        /// On Connected, the start time is kept if the previous status was already Connected,
        /// otherwise it is reset to now. Connecting and Disconnecting leave the timer alone, so
        /// during a switch the old clock keeps running until the new Connected resets it;
        /// Disconnected and Error clear both readings.
        /// </summary>
        private void UpdateConnectionMetrics(bool wasConnected)
        {
            if (string.Equals(VpnStatus, "Connected", StringComparison.OrdinalIgnoreCase))
            {
                if (!wasConnected || !_connectedAt.HasValue)
                    _connectedAt = DateTime.UtcNow;

                UpdateConnectionSessionText();
                if (!_connectionSessionTimer.IsEnabled)
                    _connectionSessionTimer.Start();

                // Fire-and-forget; the ping result lands on ConnectionPingText when it returns.
                _ = RefreshSelectedServerPingAsync();
            }
            else if (string.Equals(VpnStatus, "Disconnected", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(VpnStatus, "Error", StringComparison.OrdinalIgnoreCase))
            {
                _connectionSessionTimer.Stop();
                _connectedAt = null;
                ConnectionSessionText = "—";
                ConnectionPingText = "—";
            }
        }

        private void UpdateConnectionSessionText()
        {
            if (!_connectedAt.HasValue)
            {
                ConnectionSessionText = "—";
                return;
            }

            // Hours come from TotalHours so they do not wrap after a day: 26 h 3 min 9 s elapsed
            // gives "26:03:09", and 1 h 2 min 5 s gives "01:02:05".
            var elapsed = DateTime.UtcNow - _connectedAt.Value;
            ConnectionSessionText =
                $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }

        /// <summary>
        /// Pings the selected server once with a 3000 ms timeout and shows the round trip, or "—"
        /// for no server, a failed reply or any exception.
        /// </summary>
        private async Task RefreshSelectedServerPingAsync()
        {
            string host = SelectedServer?.Server?.Ip;
            if (string.IsNullOrWhiteSpace(host))
            {
                ConnectionPingText = "—";
                return;
            }

            // Drops a port suffix, so "host:51820" pings "host"; a string that starts with a colon
            // has index 0 and is kept whole.
            int colonIndex = host.IndexOf(':');
            if (colonIndex > 0)
                host = host.Substring(0, colonIndex);

            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(host, 3000);
                    ConnectionPingText = reply.Status == IPStatus.Success
                        ? $"{reply.RoundtripTime} ms"
                        : "—";
                }
            }
            catch
            {
                ConnectionPingText = "—";
            }
        }

        // Call this after changing VpnStatus
        private void UpdateStatusPanel()
        {
            // Error and Disconnected both count as neither protected nor transitioning, so they
            // share the unprotected look.
            bool isProtected = VpnStatus == "Connected";
            bool isTransitioning = VpnStatus == "Connecting" || VpnStatus == "Disconnecting";

            // Marshalled to the UI thread because status events from the manager can arrive on
            // other threads.
            Execute.OnUIThread(() =>
            {
                StatusPanelBackground = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        isProtected ? "#B6E9D1" : isTransitioning ? "#F7F7F7" : "#DBDBDB"));

                StatusPanelImage = isProtected
                    ? "/Resources/Images/protected-server.png"
                    : "/Resources/Images/unprotected-server.png";

                // Show server IP when connected, local IP when not
                StatusPanelIp = isProtected
                    ? _lastServerIp
                    : (!string.IsNullOrEmpty(_localIp) && _localIp != "—"
                        ? _localIp
                        : Settings.Default.LocalIP ?? "—");

                StatusPanelLabel = isProtected ? "Protected" : "Unprotected";
            });
        }



        private bool _isSearchMode;

        /// <summary>
        /// Also raises IsTitleVisible, which is derived from this value and has no setter of its
        /// own.
        /// </summary>
        public bool IsSearchMode
        {
            get => _isSearchMode;
            set
            {
                _isSearchMode = value;
                NotifyOfPropertyChange(() => IsSearchMode);
                NotifyOfPropertyChange(() => IsTitleVisible);
            }
        }

        /// <summary>
        /// Computed from IsSearchMode; its notification comes from that setter.
        /// </summary>
        public bool IsTitleVisible => !IsSearchMode;

        private string _searchText;

        /// <summary>
        /// An unchanged value returns early, so repeated assignments do not rebuild the list; every
        /// real change rebuilds Servers from the cached master list.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (string.Equals(_searchText, value, StringComparison.Ordinal))
                    return;

                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);

                // Search list directly from cached master list on every keystroke.
                callServerList();
            }
        }

        public void ToggleSearchMode()
        {
            // Clear text when entering or exiting search mode
            SearchText = "";
            IsSearchMode = !IsSearchMode;
        }

        private string _title = "Server List";
        public string TitleText
        {
            get => _title;
            set
            {
                _title = value;
                NotifyOfPropertyChange(() => TitleText);
            }
        }

        private bool _isFavSelected;

        public bool IsFavSelected
        {
            get => _isFavSelected;
            set
            {
                _isFavSelected = value;
                NotifyOfPropertyChange(() => IsFavSelected);
            }
        }


        private bool _isAllSelected = true;
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                _isAllSelected = value;
                NotifyOfPropertyChange(() => IsAllSelected);
            }
        }


        private ServerCategoryItemViewModel _selectedCategory;
        /// <summary>
        /// Every assignment rebuilds the list, so callers that also call callServerList rebuild it
        /// twice.
        /// </summary>
        public ServerCategoryItemViewModel SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                _selectedCategory = value;
                NotifyOfPropertyChange(() => SelectedCategory);
                callServerList();

            }
        }

        private int _allServerCount = 0;
        public int AllServerCount
        {
            get => _allServerCount;
            set
            {
                _allServerCount = value;
                NotifyOfPropertyChange(() => AllServerCount);
            }
        }

        private int _favServerCount = 0;
        public int FavServerCount
        {
            get => _favServerCount;
            set
            {
                _favServerCount = value;
                NotifyOfPropertyChange(() => FavServerCount);
            }
        }

        private int _recentServerCount = 0;
        public int RecentServerCount
        {
            get => _recentServerCount;
            set
            {
                _recentServerCount = value;
                NotifyOfPropertyChange(() => RecentServerCount);
            }
        }

        /// <summary>
        /// Fixed set of counter keys; SetCategoryCount ignores any other name. The key is
        /// "AdBlocker" while the category item is labelled "Ad Blocker".
        /// </summary>
        private readonly Dictionary<string, int> _categoryCounts =
    new Dictionary<string, int>
    {
        ["Fastest"] = 0,
        ["Streaming"] = 0,
        ["Gaming"] = 0,
        ["AdBlocker"] = 0
    };

        public int FastestCount => GetCategoryCount("Fastest");
        public int StreamingCount => GetCategoryCount("Streaming");
        public int GamingCount => GetCategoryCount("Gaming");
        public int AdBlockerCount => GetCategoryCount("AdBlocker");

        public int GetCategoryCount(string category)
        {
            // Unknown category names give 0 rather than throwing.
            return _categoryCounts.TryGetValue(category, out int value) ? value : 0;
        }

        /// <summary>
        /// Stores the value and raises change only for the one matching count property; a name
        /// outside the four keys changes nothing.
        /// </summary>
        private void SetCategoryCount(string category, int value)
        {
            if (!_categoryCounts.ContainsKey(category))
                return;

            _categoryCounts[category] = value;

            switch (category)
            {
                case "Fastest":
                    NotifyOfPropertyChange(() => FastestCount);
                    break;
                case "Streaming":
                    NotifyOfPropertyChange(() => StreamingCount);
                    break;
                case "Gaming":
                    NotifyOfPropertyChange(() => GamingCount);
                    break;
                case "AdBlocker":
                    NotifyOfPropertyChange(() => AdBlockerCount);
                    break;
            }
        }



        //--------------------Server Selection-------------
        private ServerItemViewModel _selectedServer;
        /// <summary>
        /// The order matters: the value is stored first, then the one-shot connect flag is consumed
        /// before SaveAndConnect reads it, and change is raised last. Assigning from code without
        /// that flag only updates the location labels. SaveAndConnect is async void, so any code
        /// after its first await runs after this setter has returned.
        /// </summary>
        public ServerItemViewModel SelectedServer
        {
            get => _selectedServer;
            set
            {
                _selectedServer = value;
                bool shouldConnect = _connectOnNextSelection;
                _connectOnNextSelection = false;

                SaveAndConnect(value, shouldConnect);
                NotifyOfPropertyChange(() => SelectedServer);
            }
        }

        private RecentItemViewModel _selectedRecentServer;

        /// <summary>
        /// Finds the recent entry's server in the current Servers view by IpID; if the entry is
        /// filtered out of that view nothing happens, and a locked server shows a message without
        /// being selected.
        /// </summary>
        public RecentItemViewModel SelectedRecentServer
        {
            get => _selectedRecentServer;
            set
            {
                _selectedRecentServer = value;
                NotifyOfPropertyChange(() => SelectedRecentServer);
                if (value != null)
                {
                    // Matches only against the filtered Servers collection, not against the master
                    // cache.
                    var matchingServer = Servers.FirstOrDefault(s => s.IpID == value.ServerIpID);
                    if (matchingServer != null)
                    {
                        if (matchingServer.IsLockedForCurrentUser)
                        {
                            ShowLockedServerMessage();
                            return;
                        }

                        doNotConnect = false;
                        _connectOnNextSelection = true;
                        SelectedServer = matchingServer;
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for a click in the list: locked servers only show a message, and any other
        /// value, null included, becomes the selection with a connect requested.
        /// </summary>
        public void SelectServerFromUser(ServerItemViewModel value)
        {
            if (value != null && value.IsLockedForCurrentUser)
            {
                ShowLockedServerMessage();
                return;
            }

            doNotConnect = false;
            _connectOnNextSelection = true;
            SelectedServer = value;
        }

        /// <summary>
        /// Chooses the message by cause: no active subscription at all, or a plan that does not
        /// include premium servers.
        /// </summary>
        private static void ShowLockedServerMessage()
        {
            if (!AuthSession.HasActiveVpnSubscription())
            {
                MessageBox.Show(
                    "An active VPN subscription is required to use this server.",
                    "VPN Subscription",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            MessageBox.Show(
                "This server requires a premium plan.",
                "Premium Server",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Updates the location labels, then decides how to connect. While the manager is
        /// disconnecting it only sets the switch flags, because the Disconnected event will call
        /// ConnectVPN. While connected or connecting it sets the same flags and disconnects once.
        /// Otherwise it connects directly.
        /// </summary>
        private async void SaveAndConnect(ServerItemViewModel value, bool shouldConnect)
        {
            if (value == null) return;

            SelectedCountryName = value.CountryName;
            SelectedCity = value.ServerCity;
            // A missing country code falls back to "USA" for the flag display.
            CountryCode = value.CountryCode ?? "USA";

            // doNotConnect is reset here even when no connect was requested, so the veto covers
            // just one selection.
            if (!shouldConnect || doNotConnect)
            {
                doNotConnect = false;
                return;
            }

            // Recorded as recent before any connection attempt, so it stays in the recent list
            // even if the connect fails.
            AddRecentServer(value);
            if (VpnStatus == "Disconnecting")
            {
                _suppressDisconnectingStatusForReconnect = true;
                _keepConnectingVisualState = true;
                VpnStatus = "Connecting";
                IsConnecting = true;
                Reconnect = true;
                return;
            }

            if (VpnStatus == "Connected" || VpnStatus == "Connecting")
            {
                _suppressDisconnectingStatusForReconnect = true;
                _keepConnectingVisualState = true;
                VpnStatus = "Connecting";
                IsConnecting = true;
                Reconnect = true;
                // Further selections during a switch skip a second Disconnect; ConnectVPN reads
                // SelectedServer when Disconnected arrives, so the latest selection is the one
                // used.
                if (!_isSwitchDisconnectRequested)
                {
                    _isSwitchDisconnectRequested = true;
                    await _vpnManager.Disconnect();
                }
                return;
            }

            ConnectVPN();
        }

        /// <summary>
        /// True only when both IDs are present and differ ignoring case; a missing ID on either
        /// side counts as no mismatch.
        /// </summary>
        private bool IsCurrentVpnServerSelectionMismatch()
        {
            string selectedId = SelectedServer?.IpID;
            string currentId = _vpnManager?.CurrentServer?.IpID;
            return !string.IsNullOrWhiteSpace(selectedId) &&
                   !string.IsNullOrWhiteSpace(currentId) &&
                   !string.Equals(selectedId, currentId, StringComparison.OrdinalIgnoreCase);
        }

        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private string _selectedCountryName = "";
        public string SelectedCountryName
        {
            get => _selectedCountryName;
            set { _selectedCountryName = value; NotifyOfPropertyChange(() => SelectedCountryName); }
        }

        private string _selectedCity = "";
        public string SelectedCity
        {
            get => _selectedCity;
            set { _selectedCity = value; NotifyOfPropertyChange(() => SelectedCity); }
        }

        private string _countryCode = "USA";
        public string CountryCode
        {
            get => _countryCode;
            set { _countryCode = value; NotifyOfPropertyChange(() => CountryCode); }
        }






        public string ConnectionStatusText { get; set; } = "Unsecured Internet";
        public System.Windows.Media.Brush StatusContainerColor { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 244, 225));

        public System.Windows.Media.Brush StatusTextColor { get; set; } = System.Windows.Media.Brushes.Orange;
        public string Location { get; set; } = "Melbourne, Australia";
        public string IP { get; set; } = "222.345.678";

        public string SpeedText { get; set; } = "↑03.19 ↓1.09";

        /// <summary>
        /// Set by RefreshPublicIpAsync after both local and tunnel lookups, so it tracks whichever
        /// address the internet currently sees.
        /// </summary>
        private string _currentLocation = "—";
        public string CurrentLocation
        {
            get => _currentLocation;
            set { _currentLocation = value; NotifyOfPropertyChange(() => CurrentLocation); }
        }

        private string _currentIp = "—";
        public string CurrentIp
        {
            get => _currentIp;
            set { _currentIp = value; NotifyOfPropertyChange(() => CurrentIp); }
        }

        private string _uploadSpeed = "0 Bps";
        /// <summary>
        /// Formatted speed strings pushed by the manager's speed events through the UI thread.
        /// </summary>
        public string UploadSpeed { get => _uploadSpeed; set { _uploadSpeed = value; NotifyOfPropertyChange(() => UploadSpeed); } }

        private string _downloadSpeed = "0 Bps";
        public string DownloadSpeed { get => _downloadSpeed; set { _downloadSpeed = value; NotifyOfPropertyChange(() => DownloadSpeed); } }

        public string ConnectButtonText { get; set; } = "Connect to VPN";
        public System.Windows.Media.Brush ConnectButtonColor { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 0, 255));
        public string BackgroundBrush { get; set; } = "#FFFFFF"; // light by default

        public bool IsStatusVisible { get; set; }
        public bool IsConnecting { get; set; } = false;
        public ImageBrush ConnectButtonBackground
        {
            get => _connectButtonBackground;
            set
            {
                _connectButtonBackground = value;
                OnPropertyChanged(nameof(ConnectButtonBackground));
            }
        }


        /// <summary>
        /// Owns the actual tunnel; this class only requests Connect and Disconnect and reacts to
        /// its StatusChanged events.
        /// </summary>
        private readonly VPNManager _vpnManager;
        /// <summary>
        /// Hosts the overlay area used for the internet status popup.
        /// </summary>
        private readonly HomeViewModel _homeVM;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subscribes to manager events and builds the popups. The status-panel backing fields are
        /// written directly, so no change notifications are raised during construction; network
        /// work waits for initiate.
        /// </summary>
        public ServerViewModel(VPNManager vPNManager, HomeViewModel homeVM)
        {
            _vpnManager = vPNManager;
            _homeVM = homeVM;
            _connectionSessionTimer.Tick += (sender, args) => UpdateConnectionSessionText();

            // INIT THE POPUP VIEWMODEL
            internetStatusVM = new InternetStatusViewModel(_homeVM, _vpnManager);
            internetStatusVM.Closed += () => IsStatusPopupVisible = false;

            userLimitVM = new UserLimitViewModel(_homeVM, "Upgrade for Premium VPN",
                "Unlock premium VPN servers and advanced protection with an upgraded plan.",
                "Free plan", "Premium VPN access");

            _vpnManager.StatusChanged += _vpnManager_StatusChanged;
            // Speed events may come from a background thread, so each update is pushed onto the UI
            // thread.
            _vpnManager.UploadSpeedChanged += speed => Execute.OnUIThread(() => UploadSpeed = speed);
            _vpnManager.DownloadSpeedChanged += speed => Execute.OnUIThread(() => DownloadSpeed = speed);

            // Created before LoadCategories and before any event can call callServerList.
            Servers = new ObservableCollection<ServerItemViewModel>();
            LoadCategories();

            // Default to unprotected state at startup
            _statusPanelImage = "/Resources/Images/unprotected-server.png";
            _statusPanelLabel = "Unprotected";
            _statusPanelIp = "—"; // will update when fetched

        }

        /// <summary>
        /// Runs once and is async void. The protocol defaults to "WireGuard" when unset, the
        /// settings handler is hooked, and the last server is restored. A cached local IP is shown
        /// at once and refreshed in the background; without a cache the labels read "Loading..."
        /// until the lookup completes. Servers load only when logged in with an access token.
        /// </summary>
        public async void initiate()
        {
            if (Initialized) return;
            Initialized = true;

            if (string.IsNullOrEmpty(Settings.Default.Protocol))
            {
                Settings.Default.Protocol = "WireGuard";
                Settings.Default.Save();
            }

            RestoreStatusPanel();
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            // Runs before any server fetch in this method, so the Servers match usually finds
            // nothing and only the location labels are restored.
            loadLastServer();

            string cached = Settings.Default.LocalIP;
            if (!string.IsNullOrEmpty(cached))
            {
                _localIp = cached;
                if (VpnStatus == "Disconnected")
                {
                    StatusPanelIp = _localIp;
                    StatusPanelLabel = "Unprotected";
                }
                _ = RefreshPublicIpAsync(isLocalFetch: true);
            }
            else
            {
                StatusPanelIp = "Loading...";
                CurrentIp = "Loading...";
                CurrentLocation = "Loading...";
                await RefreshPublicIpAsync(isLocalFetch: true);
            }

            if (Settings.Default.isLoggedIn && !string.IsNullOrWhiteSpace(AuthSession.AccessToken))
            {
                // Not forced, so a list already cached by an earlier instance in this session is
                // reused without a network call.
                _ = LoadServersAsync(forceRefresh: false);
            }
        }

        /// <summary>
        /// Applies the same mapping as UpdateStatusPanel, for start-up when VpnStatus still holds
        /// its initial value.
        /// </summary>
        private void RestoreStatusPanel()
        {
            Execute.OnUIThread(() =>
            {
                bool isProtected = VpnStatus == "Connected";
                bool isTransitional = VpnStatus == "Connecting" || VpnStatus == "Disconnecting";

                StatusPanelBackground = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        isProtected ? "#B6E9D1" : isTransitional ? "#F7F7F7" : "#DBDBDB"));

                StatusPanelImage = isProtected
                    ? "/Resources/Images/protected-server.png"
                    : "/Resources/Images/unprotected-server.png";

                if (isProtected)
                {
                    StatusPanelIp = _lastServerIp;
                    StatusPanelLabel = "Protected";
                }
                else
                {
                    StatusPanelIp = !string.IsNullOrEmpty(_localIp) && _localIp != "—"
                        ? _localIp
                        : Settings.Default.LocalIP ?? "—";
                    StatusPanelLabel = "Unprotected";
                }
            });
        }

        /// <summary>
        /// Picks the saved server if CanUseServer allows it, otherwise the first usable cached
        /// server. It matches that server against Servers and sets the backing field directly, so
        /// SaveAndConnect does not run. doNotConnect stays set until the next SaveAndConnect
        /// consumes it; the user-selection paths clear it first.
        /// </summary>
        private void loadLastServer()
        {
            lastServer = Settings.Default.SelectedServer;
            if (lastServer == null || !CanUseServer(lastServer))
                lastServer = findSuitableServer();
            if (lastServer == null) return;

            SelectedCountryName = lastServer.CountryName;
            SelectedCity = lastServer.ServerCity;
            CountryCode = lastServer.CountryCode ?? "USA";

            var match = Servers.FirstOrDefault(s => s.IpID == lastServer.IpID && !s.IsLockedForCurrentUser);
            if (match != null)
            {
                doNotConnect = true;
                _selectedServer = match;
                NotifyOfPropertyChange(() => SelectedServer);
            }
        }

        /// <summary>
        /// No subscription means no server; with a subscription, a free plan may use only servers
        /// that are not premium-only, and any other plan may use all.
        /// </summary>
        private static bool CanUseServer(ServerInfo server)
        {
            if (server == null || !AuthSession.HasActiveVpnSubscription())
                return false;

            return !AuthSession.IsVpnFreePlan() || !server.IsPremiumOnly;
        }

        /// <summary>
        /// Returns null when the cache is empty or holds no usable server.
        /// </summary>
        ServerInfo findSuitableServer() =>
            serverListCache.FirstOrDefault(CanUseServer);

        /// <summary>
        /// Looks up the current public IP and location with one GET. A status other than "success"
        /// or any exception leaves every label as it was. The location is "city, country" when both
        /// are present, for example "Paris, France", then whichever one exists, else "—". Only a
        /// local fetch saves the result as the machine's own IP.
        /// </summary>
        private async Task RefreshPublicIpAsync(bool isLocalFetch = false)
        {
            try
            {
                // Uses a public geolocation service and asks only for status, message, country,
                // city and the queried IP.
                string json = await _httpClient.GetStringAsync("http://ip-api.com/json/?fields=status,message,country,city,query");
                JObject obj = JObject.Parse(json);
                if ((string)obj["status"] != "success") return;

                string ip = (string)obj["query"] ?? "—";
                string city = (string)obj["city"] ?? "";
                string country = (string)obj["country"] ?? "";
                string loc = (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(country)) ? city + ", " + country :
                             (!string.IsNullOrEmpty(city)) ? city :
                             (!string.IsNullOrEmpty(country)) ? country : "—";

                // The calls scheduled with Task.Run after status changes run on a pool thread, so
                // the property writes are moved to the UI thread.
                Execute.OnUIThread(() =>
                {
                    CurrentIp = ip;
                    CurrentLocation = loc;

                    // Tunnel-time lookups skip this branch, so the saved local IP is never
                    // overwritten by the server's address.
                    if (isLocalFetch)
                    {
                        _localIp = ip;
                        Settings.Default.LocalIP = ip;
                        Settings.Default.LocalLocation = loc;
                        Settings.Default.Save();

                        StatusPanelIp = _localIp;
                        StatusPanelLabel = "Unprotected";
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Maps manager status events onto VpnStatus and the panel, and finishes switches: a
        /// Disconnected event with Reconnect set starts the pending connect. Any exception inside
        /// is swallowed.
        /// </summary>
        private void _vpnManager_StatusChanged(object sender, VPNStatus e)
        {
            try
            {
                switch (e)
                {
                    case VPNStatus.Disconnected:
                        // Cleared first so that a later switch may issue its own Disconnect.
                        _isSwitchDisconnectRequested = false;
                        // The pending switch continues: VpnStatus stays "Connecting" with the keep
                        // flag set while the manager reports Disconnected, which ConnectVPN treats
                        // as a start, not a cancel.
                        if (Reconnect)
                        {
                            _suppressDisconnectingStatusForReconnect = false;
                            _keepConnectingVisualState = true;
                            VpnStatus = "Connecting";
                            IsConnecting = true;
                            Reconnect = false;
                            ConnectVPN();
                        }
                        else
                        {
                            _keepConnectingVisualState = false;
                            VpnStatus = "Disconnected";
                            IsConnecting = false;
                        }

                        // The panel shows the local IP even on the reconnect path until the next
                        // Connected event replaces it.
                        Execute.OnUIThread(() =>
                        {
                            StatusPanelIp = _localIp;
                            StatusPanelLabel = "Unprotected";
                        });

                        // Waits 1.5 s for the network route to settle before asking which IP the
                        // internet sees.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(1500);
                            await RefreshPublicIpAsync(isLocalFetch: false);
                        });
                        break;

                    case VPNStatus.Connecting:
                        VpnStatus = "Connecting";
                        IsConnecting = true;
                        if (SelectedServer != null)
                        {
                            // A null address becomes "—", and a "host:port" value keeps only
                            // "host".
                            var rawIp = SelectedServer.Server.Ip ?? "—";
                            var serverIp = rawIp.IndexOf(":", StringComparison.Ordinal) >= 0
                                            ? rawIp.Split(':')[0]
                                            : rawIp;
                            _lastServerIp = serverIp;

                            Execute.OnUIThread(() =>
                            {
                            });
                        }
                        break;

                    case VPNStatus.Connected:
                        _keepConnectingVisualState = false;
                        // A connect finished for a server the user has since moved away from; it
                        // is torn down while Reconnect stays set, so the Disconnected event
                        // connects to the current selection.
                        if (Reconnect && IsCurrentVpnServerSelectionMismatch())
                        {
                            VpnStatus = "Connecting";
                            IsConnecting = true;
                            if (!_isSwitchDisconnectRequested)
                            {
                                _isSwitchDisconnectRequested = true;
                                // Not awaited, because this handler is synchronous; the outcome
                                // comes back as a later status event.
                                _vpnManager.Disconnect();
                            }
                            break;
                        }

                        VpnStatus = "Connected";
                        IsConnecting = false;

                        if (SelectedServer != null)
                        {
                            var rawIp = SelectedServer.Server.Ip ?? "—";
                            var serverIp = rawIp.IndexOf(":", StringComparison.Ordinal) >= 0
                                            ? rawIp.Split(':')[0]
                                            : rawIp;
                            _lastServerIp = serverIp;

                            Execute.OnUIThread(() =>
                            {
                                StatusPanelIp = serverIp;
                                StatusPanelLabel = "Protected";
                            });
                        }

                        // Waits 2 s after connecting, then refreshes the visible IP, which should
                        // now be the tunnel's exit address.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(2000);
                            await RefreshPublicIpAsync(isLocalFetch: false);
                        });
                        break;

                    case VPNStatus.Disconnecting:
                        // During a switch or reconnect the Disconnecting phase stays on
                        // "Connecting", so the UI does not briefly show a disconnect.
                        if (_suppressDisconnectingStatusForReconnect)
                        {
                            _keepConnectingVisualState = true;
                            VpnStatus = "Connecting";
                            IsConnecting = true;
                        }
                        else
                        {
                            VpnStatus = "Disconnecting";
                            if (SelectedServer != null)
                            {
                                var rawIp = SelectedServer.Server.Ip ?? "—";
                                var serverIp = rawIp.IndexOf(":", StringComparison.Ordinal) >= 0
                                                ? rawIp.Split(':')[0]
                                                : rawIp;
                                _lastServerIp = serverIp;

                                Execute.OnUIThread(() =>
                                {
                                    StatusPanelIp = serverIp;
                                    StatusPanelLabel = "Protected";
                                });
                            }
                            UpdateStatusPanel();
                        }
                        break;

                    // The next ConnectVPN call checks for "Error" and clears any leftover tunnel
                    // before trying again.
                    case VPNStatus.Error:
                        _keepConnectingVisualState = false;
                        VpnStatus = "Error";
                        IsConnecting = false;
                        UpdateStatusPanel();
                        break;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// async void handler for every settings change. When the dispatcher helper reports that it
        /// deferred the call, this invocation returns and the deferred one does the work.
        /// </summary>
        private async void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Obdavex.Helpers.UiDispatcher.DeferIfRequired(() => Settings_PropertyChanged(sender, e)))
                return;

            // Checked with its own if, so the chain below is still evaluated for the same event.
            if (e.PropertyName == "SelectedCategory")
            {
                var selected = Settings.Default.SelectedCategory;
                OnSelectedCategoryChanged(selected);
            }
            if (e.PropertyName == "isLoggedIn")
            {
                if (Settings.Default.isLoggedIn)
                {
                    // Every sign-in (form, two-factor, restored session) sets the username before
                    // this flag, so the favourite and recent lists follow it here.
                    if (!string.IsNullOrWhiteSpace(Settings.Default.Username))
                    {
                        FavoriteServerHelper.SetCurrentUser(Settings.Default.Username);
                        RecentServersHelper.SetCurrentUser(Settings.Default.Username);
                    }
                    await RefreshAuthenticatedSessionAsync();
                }
                else
                {
                    await ResetLoggedOutSessionAsync();
                }
            }
            else if (e.PropertyName == "isStartedApp" &&
                     Settings.Default.isStartedApp &&
                     Settings.Default.isLoggedIn)
            {
                await RefreshAuthenticatedSessionAsync();
            }
            else if (e.PropertyName == "Protocol")
            {
                // A protocol change resets the category to "all", reloads recents, waits a second,
                // then selects the first unlocked server without connecting and saves it. Saving
                // the category raises its own settings event, which rebuilds the list for "all".
                if (_isProtocolChanging) return;
                _isProtocolChanging = true;
                try
                {
                    Settings.Default.SelectedCategory = "all";
                    Settings.Default.Save();

                    LoadRecentServers();
                    await Task.Delay(1000);
                    doNotConnect = true;
                    // When Servers is empty this assigns null; SaveAndConnect returns on null
                    // without consuming doNotConnect.
                    SelectedServer = Servers.FirstOrDefault(server => !server.IsLockedForCurrentUser);
                    if (SelectedServer != null)
                    {
                        Settings.Default.SelectedServer = SelectedServer.Server;
                        Settings.Default.Save();
                    }
                }
                finally
                {
                    _isProtocolChanging = false;
                }
            }
            else if (e.PropertyName == "FavoriteServers")
            {
                // Rebuilds so the favourite count and the favourites filter reflect the new set.
                callServerList();
            }
        }

        /// <summary>
        /// "all" clears the category filter; any other name is looked up among Categories. An
        /// unknown name leaves the filter null with the default title while IsAllSelected is false.
        /// </summary>
        private void OnSelectedCategoryChanged(string selectedCategory)
        {
            if (selectedCategory == "all")
            {
                IsAllSelected = true;
                SelectedCategory = null;
                TitleText = "Server List";
            }
            else
            {
                IsAllSelected = false;
                SelectedCategory = Categories.FirstOrDefault(c => c.CategoryName == selectedCategory);
                TitleText = SelectedCategory?.CategoryName ?? "Server List";
            }
            callServerList();
        }

        /// <summary>
        /// The order matters: the cache flag is cleared so the fetch is forced, the IP is looked up
        /// before the list loads, and recents are rebuilt last because LoadRecentServers matches
        /// against the filled Servers collection.
        /// </summary>
        private async Task RefreshAuthenticatedSessionAsync()
        {
            if (_isSessionRefreshInProgress)
                return;

            _isSessionRefreshInProgress = true;
            try
            {
                _serversCachedForSession = false;
                _localIp = "—";
                StatusPanelIp = "Loading...";
                StatusPanelLabel = "Unprotected";

                await RefreshPublicIpAsync(isLocalFetch: true);
                await LoadServersAsync(forceRefresh: true);
                EnsureDefaultSelectedServer();
                LoadRecentServers();
            }
            finally
            {
                _isSessionRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Disconnects an active or starting tunnel and waits a second before clearing the server
        /// state, so the list is emptied only after the teardown has been requested.
        /// </summary>
        private async Task ResetLoggedOutSessionAsync()
        {
            if (VpnStatus == "Connected" || VpnStatus == "Connecting")
            {
                await _vpnManager.Disconnect();
                await Task.Delay(1000);
            }

            _serversCachedForSession = false;
            serverList.Clear();
            // Replaced with a new empty list, so the next login starts from an empty cache.
            serverListCache = new List<ServerInfo>();
            // A null selection makes SaveAndConnect return at once, so no connect is attempted.
            SelectedServer = null;
            doNotConnect = false;
            callServerList();
            LoadRecentServers();
            IsServerListEmpty = true;
            _localIp = "—";
            StatusPanelIp = "—";
            StatusPanelLabel = "Unprotected";
        }

        /// <summary>
        /// Acts only when the manager reports Disconnected; it first forces VpnStatus to
        /// "Disconnected", so a leftover "Error" or "Connecting" label cannot divert ConnectVPN
        /// away from its start path.
        /// </summary>
        public void ConnectOnlyVPN()
        {
            if (_vpnManager.Status != VPNStatus.Disconnected) return;
            // Ensure visual state is correct before connecting
            if (VpnStatus != "Disconnected") VpnStatus = "Disconnected";

            ConnectVPN();
        }
        /// <summary>
        /// Works as a toggle on the connect button: a press while "Connecting" cancels, a press
        /// while "Connected" disconnects, and otherwise a connection starts after the internet,
        /// subscription and server checks. It is async void, so callers do not wait for it.
        /// </summary>
        public async void ConnectVPN()
        {



            // An error with a tunnel type still set only disconnects and stops; with no tunnel
            // type the status resets and the press falls through to a normal start.
            if (VpnStatus == "Error")
            {
                if (_vpnManager.CurrentVPNType != VPNType.None)
                {
                    await _vpnManager.Disconnect();
                    return;
                }
                else
                    VpnStatus = "Disconnected";
            }


            // A second press while showing "Connecting" means cancel. Every reconnect flag is
            // cleared so that the Disconnected event which follows does not start a new connect.
            // A connect left pending by a switch or reconnect is not a second press.
            if (VpnStatus == "Connecting" && !(_keepConnectingVisualState && _vpnManager.Status == VPNStatus.Disconnected))
            {
                // Incrementing the version makes any start that is still waiting on the internet
                // check stop when it resumes.
                _connectRequestVersion++;
                Reconnect = false;
                _suppressDisconnectingStatusForReconnect = false;
                _keepConnectingVisualState = false;
                _isSwitchDisconnectRequested = false;
                IsConnecting = false;

                // A manager that is already disconnecting needs nothing here; its Disconnected
                // event sets the status because Reconnect is now false.
                if (_vpnManager.Status == VPNStatus.Connecting || _vpnManager.Status == VPNStatus.Connected)
                    await _vpnManager.Disconnect();
                else if (_vpnManager.Status == VPNStatus.Disconnected)
                    VpnStatus = "Disconnected";

            }
            else
            {
                // Captured so the start can tell, after the ping, whether a newer press has
                // superseded it.
                var requestVersion = ++_connectRequestVersion;
                // True for a plain "Disconnected" status, or for a pending reconnect where
                // VpnStatus shows "Connecting" but the manager is Disconnected. For
                // "Disconnecting" it is false, so the checks still run but no connect is issued.
                bool shouldStartConnection =
                    VpnStatus == "Disconnected" ||
                    (_keepConnectingVisualState && _vpnManager.Status == VPNStatus.Disconnected);

                if (VpnStatus == "Connected")
                    await _vpnManager.Disconnect();
                else if (_vpnManager.Status != VPNStatus.Connecting)
                {
                    // Given the outer condition, only a Disconnecting manager returns here.
                    if (_vpnManager.Status == VPNStatus.Connecting ||
                        _vpnManager.Status == VPNStatus.Disconnecting)
                        return;

                    bool internetAvailable = await IsInternetAvailableAsync();
                    // A cancel or another press during the ping changes the version, so this start
                    // is abandoned without changing any state.
                    if (requestVersion != _connectRequestVersion)
                        return;

                    if (!internetAvailable)
                    {
                        _keepConnectingVisualState = false;
                        VpnStatus = "Disconnected";
                        MessageBox.Show("Please check your internet connection and try again.");
                        return;
                    }

                    if (!AuthSession.HasActiveVpnSubscription())
                    {
                        _keepConnectingVisualState = false;
                        VpnStatus = "Disconnected";
                        MessageBox.Show("An active VPN subscription is required to connect.", "VPN Subscription", MessageBoxButton.OK);
                        return;
                    }

                    string targetProtocol = Settings.Default.Protocol;
                    string currentProtocol = _vpnManager.CurrentVPNType.ToString();

                    // With no selection, the first unlocked server is chosen; the setter records
                    // it without connecting, and this method continues with it.
                    if (SelectedServer == null)
                    {
                        SelectedServer = Servers.FirstOrDefault(server => !server.IsLockedForCurrentUser);
                        if (SelectedServer == null)
                        {
                            _keepConnectingVisualState = false;
                            VpnStatus = "Disconnected";
                            MessageBox.Show("No server selected. Please select a server and try again.", "No Server Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    if (SelectedServer.IsLockedForCurrentUser)
                    {
                        _keepConnectingVisualState = false;
                        VpnStatus = "Disconnected";
                        ShowLockedServerMessage();
                        return;
                    }

                    if (shouldStartConnection)
                    {
                        _keepConnectingVisualState = false;
                        IsConnecting = true;
                        AddRecentServer(SelectedServer);

                        // Only "WireGuard" and "Shadowsocks" map to a tunnel type; any other
                        // protocol setting connects nothing and just resets IsConnecting.
                        if (targetProtocol == "WireGuard")
                            await _vpnManager.Connect(SelectedServer.Server, VPNType.WireGuard);
                        else if (targetProtocol == "Shadowsocks")
                            await _vpnManager.Connect(SelectedServer.Server, VPNType.Shadowsocks);

                        // Reset once Connect returns; the real state arrives through StatusChanged
                        // events.
                        IsConnecting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reconnects to the current or default server using the same flags as a server switch: it
        /// waits for a pending disconnect, tears down a live or starting tunnel once, or connects
        /// at once when nothing is up.
        /// </summary>
        public async void ReconnectCurrentServer()
        {
            EnsureDefaultSelectedServer();
            if (SelectedServer == null) return;

            _suppressDisconnectingStatusForReconnect = true;
            _keepConnectingVisualState = true;
            VpnStatus = "Connecting";
            IsConnecting = true;
            Reconnect = true;

            if (_vpnManager.Status == VPNStatus.Disconnecting)
                return;

            if (_vpnManager.Status == VPNStatus.Connecting || _vpnManager.Status == VPNStatus.Connected)
            {
                if (!_isSwitchDisconnectRequested)
                {
                    _isSwitchDisconnectRequested = true;
                    await _vpnManager.Disconnect();
                }
                return;
            }

            // Reached with the manager Disconnected and the keep flag set, so ConnectVPN takes its
            // start path.
            ConnectVPN();
        }
        /// <summary>
        /// Pings the configured check address with a 3 s timeout; a failed reply or any exception,
        /// such as a missing or invalid address, gives false.
        /// </summary>
        private static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(Settings.Default.InternetCheckAddress, 3000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Pack URIs for the tab icon in its normal and selected states.
        /// </summary>
        public Uri IconPath { get; } = new Uri("pack://application:,,,/Resources/Icons/home.svg");
        public Uri IconPathSelected { get; } = new Uri("pack://application:,,,/Resources/Icons/home_active.svg");



        /// <summary>
        /// Holds the four main category tiles, rebuilt by LoadCategories only while the saved
        /// category is "all".
        /// </summary>
        public ObservableCollection<ServerCategoryItemViewModel> Categories { get; private set; } = new ObservableCollection<ServerCategoryItemViewModel>();
        public ObservableCollection<RecentItemViewModel> RecentServers { get; set; } = new ObservableCollection<RecentItemViewModel>();
        public ObservableCollection<ServerItemViewModel> FavoriteServers { get; set; } = new ObservableCollection<ServerItemViewModel>();

        /// <summary>
        /// Disposes any old items that implement IDisposable, then recreates the four tiles with
        /// the current counts. The counts are copied into the items when they are built, so each
        /// list rebuild recreates them to show new numbers.
        /// </summary>
        private void LoadCategories()
        {
            if (Categories == null) Categories = new ObservableCollection<ServerCategoryItemViewModel>();

            string selected = Settings.Default.SelectedCategory;

            if (selected == "all")
            {
                // Show only main categories
                foreach (var item in Categories.OfType<IDisposable>())
                    item.Dispose();

                Categories.Clear();

                // Main categories with counts
                Categories.Add(new ServerCategoryItemViewModel("Fastest", GetCategoryCount("Fastest"), this));
                Categories.Add(new ServerCategoryItemViewModel("Streaming", GetCategoryCount("Streaming"), this));
                Categories.Add(new ServerCategoryItemViewModel("Gaming", GetCategoryCount("Gaming"), this));
                Categories.Add(new ServerCategoryItemViewModel("Ad Blocker", GetCategoryCount("AdBlocker"), this));
            }
        }

        /// <summary>
        /// Clears search, category and title back to the full list and saves "all"; saving raises
        /// the settings event, which rebuilds again when the value changed.
        /// </summary>
        public void GoBack()
        {
            IsSearchMode = false;
            SearchText = "";
            SelectedCategory = null;

            IsAllSelected = true;
            TitleText = "Server List";

            Settings.Default.SelectedCategory = "all";
            Settings.Default.Save();

            callServerList();
            LoadRecentServers();
        }

        /// <summary>
        /// Turns on the favourites filter and rebuilds the list.
        /// </summary>
        public void setFav()
        {
            IsFavSelected = true;
            callServerList();
        }
        /// <summary>
        /// Turns off the favourites filter and rebuilds the list.
        /// </summary>
        public void resetFav()
        {
            IsFavSelected = false;
            callServerList();
        }

        /// <summary>
        /// Rebuilds Servers from the master cache. Counters are reset, then every non-null server
        /// is counted whatever the filters, so the badges show totals. Servers are then dropped by
        /// the favourites filter, the category flag and the search prefix, grouped by country code
        /// and written into the existing collection on the UI thread. Any exception keeps the
        /// current collection and marks the list empty.
        /// </summary>
        public void callServerList()
        {
            if (Categories == null) Categories = new ObservableCollection<ServerCategoryItemViewModel>();

            AllServerCount = 0;
            FavServerCount = 0;
            SetCategoryCount("Fastest", 0);
            SetCategoryCount("Streaming", 0);
            SetCategoryCount("Gaming", 0);
            SetCategoryCount("AdBlocker", 0);
            // Refresh in place so the current page (Home/Search/Favorites) updates immediately.
            try
            {
                var filtered = new List<ServerInfo>();
                // Lower-cased prefix match, so "ger" matches the country "Germany" but not a city
                // that only contains those letters further in.
                string searchKeyword = string.IsNullOrWhiteSpace(SearchText)
                    ? ""
                        : SearchText.Trim().ToLower();

                // The category filter matches by name prefix, so a tile labelled "Ad Blocker"
                // filters on IsAdblock.
                string selectedCategory = SelectedCategory?.CategoryName ?? string.Empty;

                var servers = serverListCache;
                foreach (var server in servers ?? Enumerable.Empty<ServerInfo>())
                {
                    if (server == null) continue;
                    AllServerCount++;

                    // Increments the dictionary directly; the reset above already raised change
                    // for these counts.
                    if (server.IsFast) _categoryCounts["Fastest"]++;
                    if (server.IsStreaming) _categoryCounts["Streaming"]++;
                    if (server.IsGaming) _categoryCounts["Gaming"]++;
                    if (server.IsAdblock) _categoryCounts["AdBlocker"]++;

                    bool isFav = FavoriteServerHelper.IsFavorite(server);
                    if (isFav) FavServerCount++;

                    if (IsFavSelected && !isFav)
                            continue;

                    if (SelectedCategory != null)
                    {
                        if (selectedCategory.StartsWith("Fastest", StringComparison.OrdinalIgnoreCase) && !server.IsFast)
                            continue;

                        if (selectedCategory.StartsWith("Gaming", StringComparison.OrdinalIgnoreCase) && !server.IsGaming)
                            continue;

                        if (selectedCategory.StartsWith("Streaming", StringComparison.OrdinalIgnoreCase) && !server.IsStreaming)
                            continue;

                        if (selectedCategory.StartsWith("Ad Blocker", StringComparison.OrdinalIgnoreCase) && !server.IsAdblock)
                            continue;
                    }

                    if (!string.IsNullOrEmpty(searchKeyword))
                    {
                        string city = (server.ServerCity ?? string.Empty).ToLower();
                        string country = (server.CountryName ?? string.Empty).ToLower();

                        if (!city.StartsWith(searchKeyword, StringComparison.Ordinal) &&
                            !country.StartsWith(searchKeyword, StringComparison.Ordinal))
                            continue;
                    }

                    filtered.Add(server);
                }

                // A null country code groups under the empty key, which sorts first; codes "USA"
                // and "DEU" list the DEU group before USA.
                var groupedServers = filtered
                    .GroupBy(s => s?.CountryCode ?? string.Empty)
                    .OrderBy(g => g.Key)
                    .ToList();

                var rebuilt = new ObservableCollection<ServerItemViewModel>();

                foreach (var group in groupedServers)
                {
                    var countryItems = group.Where(server => server != null).ToList();
                    for (int i = 0; i < countryItems.Count; i++)
                    {
                        // A separator line follows every server except the last in its country:
                        // with three servers, the first two show a line.
                        bool isLast = i == countryItems.Count - 1;
                        bool showLine = !isLast;

                        rebuilt.Add(new ServerItemViewModel(countryItems[i], showLine));
                    }
                }

                var dispatcher = System.Windows.Application.Current?.Dispatcher;

                // Off the UI thread the update is run synchronously through Invoke, so the
                // collection is replaced before this method returns.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() =>
                    {
                        if (Servers == null)
                        {
                            Servers = new ObservableCollection<ServerItemViewModel>();
                        }

                        ReplaceCollectionContents(Servers, rebuilt);

                        LoadCategories();
                        // While a fetch is running, an empty list is not reported as empty.
                        IsServerListEmpty = Servers == null || (Servers.Count == 0 && !IsLoading);
                    });
                }
                else
                {
                    // Already on UI thread
                    if (Servers == null)
                    {
                        Servers = new ObservableCollection<ServerItemViewModel>();
                    }

                    ReplaceCollectionContents(Servers, rebuilt);

                    LoadCategories();
                    IsServerListEmpty = Servers == null || (Servers.Count == 0 && !IsLoading);
                }

            }
            catch (Exception ex)
            {
                Servers = Servers ?? new ObservableCollection<ServerItemViewModel>();
                IsServerListEmpty = true;
            }

        }


        /// <summary>
        /// Stores the server's IpID through the helper, then rebuilds RecentServers so the list and
        /// its count update.
        /// </summary>
        public void AddRecentServer(ServerItemViewModel selectedServer)
        {
            if (selectedServer == null) return;

            RecentServersHelper.Add(selectedServer.IpID);

            LoadRecentServers();
        }

        /// <summary>
        /// Drops null entries and blank IDs, then keeps the first server for each IpID ignoring
        /// case, in cache order.
        /// </summary>
        public IReadOnlyList<ServerInfo> GetAllServersForSearch()
        {
            return (serverListCache ?? new List<ServerInfo>())
                .Where(server => server != null && !string.IsNullOrWhiteSpace(server.IpID))
                .GroupBy(server => server.IpID, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Clears every filter first, so the chosen server is present in Servers, then selects it
        /// without connecting; locked servers only show a message.
        /// </summary>
        public void SelectServerFromSearch(string serverIpId)
        {
            if (string.IsNullOrWhiteSpace(serverIpId)) return;

            IsSearchMode = false;
            SearchText = string.Empty;
            IsFavSelected = false;
            IsAllSelected = true;
            SelectedCategory = null;
            TitleText = "Server List";
            Settings.Default.SelectedCategory = "all";
            callServerList();

            var matchingServer = Servers.FirstOrDefault(server => server != null &&
                string.Equals(server.IpID, serverIpId, StringComparison.OrdinalIgnoreCase));
            if (matchingServer == null) return;

            if (matchingServer.IsLockedForCurrentUser)
            {
                ShowLockedServerMessage();
                return;
            }

            // Clears any pending connect request and sets the veto, so the setter records the
            // choice without connecting.
            _connectOnNextSelection = false;
            doNotConnect = true;
            SelectedServer = matchingServer;
        }

        /// <summary>
        /// Lists recents in the helper's order, keeping only IDs that appear in the current Servers
        /// view, so an active filter also hides the recents it excludes.
        /// </summary>
        public void LoadRecentServers()
        {
            RecentServers.Clear();

            if (Servers == null)
            {
                RecentServerCount = 0;
                return;
            }

            foreach (var id in RecentServersHelper.RecentServers)
            {
                var match = Servers
                            .FirstOrDefault(s => s.Server.IpID == id);

                if (match != null)
                    RecentServers.Add(new RecentItemViewModel(match.Server));
            }

            RecentServerCount = RecentServers.Count;
        }


        /// <summary>
        /// Without forceRefresh and with a cached list from this session, it rebuilds only when
        /// Servers is empty and skips the network. Otherwise it fetches, stores the result as the
        /// shared cache, rebuilds and picks a default server; any failure marks the list empty, and
        /// IsLoading is cleared in every case.
        /// </summary>
        public async Task LoadServersAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && _serversCachedForSession && serverListCache?.Count > 0)
            {
                if (Servers == null || Servers.Count == 0)
                    callServerList();

                IsServerListEmpty = Servers == null || Servers.Count == 0;
                return;
            }

            try
            {
                IsLoading = true;
                IsServerListEmpty = false;

                serverList = await ApiCalls.FetchServerListAsync();
                
                serverListCache = serverList;
                _serversCachedForSession = true;

                if (serverListCache != null && Servers != null)
                {
                    callServerList();
                    EnsureDefaultSelectedServer();
                }

                IsServerListEmpty = serverListCache == null || serverListCache.Count == 0 || Servers.Count == 0;

            }
            catch (Exception ex)
            {
                IsServerListEmpty = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Keeps a current selection that is not locked. Otherwise it prefers the most recent
        /// server, then the saved one, then the first unlocked, each taken from the current Servers
        /// view. It sets the backing field and the location labels itself because SaveAndConnect
        /// does not run.
        /// </summary>
        public void EnsureDefaultSelectedServer()
        {
            if (SelectedServer != null && !SelectedServer.IsLockedForCurrentUser) return;
            if (Servers == null || Servers.Count == 0)
                return;

            // Prefer the most recently used server, then the saved one, then the first available
            string recentServerId = RecentServersHelper.RecentServers.FirstOrDefault();
            var saved = Settings.Default.SelectedServer;

            ServerItemViewModel preferred = null;
            if (!string.IsNullOrWhiteSpace(recentServerId))
                preferred = Servers.FirstOrDefault(s => s.IpID == recentServerId && !s.IsLockedForCurrentUser);
            if (saved != null)
                preferred = preferred ?? Servers.FirstOrDefault(s => s.IpID == saved.IpID && !s.IsLockedForCurrentUser);
            var candidate = preferred ?? Servers.FirstOrDefault(s => !s.IsLockedForCurrentUser);

            // No unlocked server is visible, so the selection is cleared rather than left on a
            // locked server.
            if (candidate == null)
            {
                _selectedServer = null;
                NotifyOfPropertyChange(() => SelectedServer);
                return;
            }

            // Set SelectedServer directly WITHOUT triggering SaveAndConnect.
            doNotConnect = true;
            _selectedServer = candidate;
            NotifyOfPropertyChange(() => SelectedServer);
            SelectedCountryName = candidate.CountryName;
            SelectedCity = candidate.ServerCity;
            CountryCode = candidate.CountryCode ?? "USA";
        }

        /// <summary>
        /// Closes the popup only when the overlay is currently showing this popup; any other
        /// overlay is replaced by it.
        /// </summary>
        public void ToggleStatusPopup()
        {
            if (_homeVM.IsOverlayVisible && _homeVM.OverlayContent == internetStatusVM)
            {
                CloseStatusPopup();
            }
            else
            {
                IsStatusPopupVisible = true;
                _homeVM.ShowOverlay(internetStatusVM);
            }
        }

        /// <summary>
        /// Hides whatever overlay _homeVM is showing, not only this popup.
        /// </summary>
        public void CloseStatusPopup()
        {
            IsStatusPopupVisible = false;
            _homeVM.HideOverlay();
        }




        /// <summary>
        /// Incremented on every ConnectVPN press and compared after the internet check completes.
        /// </summary>
        private int _connectRequestVersion = 0;              // prevents old async reconnects from interrupting new selections

        private bool _isLoading;
        private bool _isServerListEmpty;
        /// <summary>
        /// Read by callServerList so that an empty list is not flagged while a fetch is running.
        /// </summary>
        public bool IsLoading { get => _isLoading; set { _isLoading = value; NotifyOfPropertyChange(() => IsLoading); } }
        public bool IsServerListEmpty { get => _isServerListEmpty; set { _isServerListEmpty = value; NotifyOfPropertyChange(() => IsServerListEmpty); } }

        /// <summary>
        /// UTC start of the current session; null while not connected, which the session text shows
        /// as "—".
        /// </summary>
        private DateTime? _connectedAt;

        private bool _isStatusPopupVisible;
        public bool IsStatusPopupVisible
        {
            get => _isStatusPopupVisible;
            set { _isStatusPopupVisible = value; NotifyOfPropertyChange(() => IsStatusPopupVisible); }
        }

        /// <summary>
        /// Raises the PropertyChanged event declared in this class, using the caller's member name
        /// when none is given.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }





        private ImageBrush _connectButtonBackground;

        /// <summary>
        /// Picks no new server; it reconnects to the current or default one through
        /// ReconnectCurrentServer.
        /// </summary>
        public void ShuffleServers()
        {
            ReconnectCurrentServer();
        }
    }
}
