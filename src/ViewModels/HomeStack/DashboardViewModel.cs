/*
 * Backs a dashboard tab that mirrors two other tabs: the server tab's most recent server and VPN
 * status, and the password vault tab's lock state and entries. It finds those tabs through the Set
 * methods or lazily from the home view model. It subscribes to their PropertyChanged events and to
 * the vault's entry collection, then re-raises its own computed properties on the UI thread when
 * they change. VPN status comes from the server tab when one exists and from the VPN manager
 * otherwise. Card actions hand off to the server tab, the vault tab or the home view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using ReactiveUI;
using CaliburnScreen = Caliburn.Micro.Screen;
using CaliburnExecute = Caliburn.Micro.Execute;
using Obdavex.Controller;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.ServerStack;
using Obdavex.Views;

namespace Obdavex.ViewModels.HomeStack
{
    public class DashboardViewModel : CaliburnScreen, IMainScreenTabItem 
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly VPNManager _vpnManager;
        private ServerViewModel _attachedServerTab;
        /// <summary>
        /// Holds the same reference as _attachedServerTab; AttachServerTab keeps the two in step so
        /// PropertyChanged is removed from the same instance it was added to.
        /// </summary>
        private INotifyPropertyChanged _attachedServerNotifier;
        private PasswordVaultViewModel _attachedPasswordVaultTab;
        private INotifyPropertyChanged _attachedPasswordVaultNotifier;

        /// <summary>
        /// The card shows the first recent server, not the selected one; null when there is no
        /// server tab or no recent servers, which selects the fallback texts below.
        /// </summary>
        private RecentItemViewModel DashboardRecentServer => ServerTab?.RecentServers?.FirstOrDefault();

        public string Title => "Dashboard";
        public Style Icon => null;

        /// <summary>
        /// An attached tab wins; otherwise this reads the home view model's tab without subscribing
        /// to it, so its changes are not observed until it is attached.
        /// </summary>
        private ServerViewModel ServerTab => _attachedServerTab ?? _homeViewModel?.ServerTab;

        private PasswordVaultViewModel PasswordVaultTab => _attachedPasswordVaultTab ?? _homeViewModel?.PasswordVaultTab;

        private string _vpnStatus = "Disconnected";
        public string VPNStatus
        {
            get => _vpnStatus;
            set
            {
                // Status is synced from several sources, so repeated equal values would otherwise
                // raise redundant change notifications.
                if (_vpnStatus == value)
                    return;

                _vpnStatus = value;
                NotifyOfPropertyChange(() => VPNStatus);
            }
        }

        public string SelectedCountryName => string.IsNullOrWhiteSpace(DashboardRecentServer?.CountryName)
            ? "No server selected"
            : DashboardRecentServer.CountryName;
        public string SelectedCity => string.IsNullOrWhiteSpace(DashboardRecentServer?.ServerCity)
            ? "Choose a server"
            : DashboardRecentServer.ServerCity;
        /// <summary>
        /// With no cached server the code falls back to "USA" rather than an empty code.
        /// </summary>
        public string CountryCode => string.IsNullOrWhiteSpace(DashboardRecentServer?.CountryCode)
            ? "USA"
            : DashboardRecentServer.CountryCode;
        public bool HasCachedServer => DashboardRecentServer != null;
        /// <summary>
        /// A missing vault tab counts as locked.
        /// </summary>
        public bool IsPasswordVaultLocked => !(PasswordVaultTab?.IsVaultUnlocked ?? false);
        /// <summary>
        /// Together with the two lines below, exactly one of locked, preview or empty state is
        /// true: locked shows only the locked state, unlocked with 3 items shows the preview,
        /// unlocked with 0 items shows the empty state.
        /// </summary>
        public bool ShowPasswordVaultPreview => !IsPasswordVaultLocked && PasswordVaultPreviewItems.Count > 0;
        public bool ShowPasswordVaultEmptyState => !IsPasswordVaultLocked && PasswordVaultPreviewItems.Count == 0;
        public bool ShowPasswordVaultLockedState => IsPasswordVaultLocked;
        public string PasswordVaultPrimaryButtonText => ShowPasswordVaultEmptyState ? "Add Password" : "Open Password Vault";

        public ObservableCollection<DashboardVaultPreviewItem> PasswordVaultPreviewItems { get; } = new ObservableCollection<DashboardVaultPreviewItem>();
        /// <summary>
        /// Read from the vault tab's own count, not from PasswordVaultPreviewItems, which skips
        /// null entries.
        /// </summary>
        public int PasswordVaultItemCount => PasswordVaultTab?.DashboardAllItemsCount ?? 0;
        /// <summary>
        /// "D2" pads to at least two digits: 3 gives "03", 12 gives "12", 125 gives "125".
        /// </summary>
        public string PasswordVaultItemCountText => PasswordVaultItemCount.ToString("D2", CultureInfo.InvariantCulture);
        /// <summary>
        /// The leading space lets the label follow the count text directly; 1 gives " Credential",
        /// 0 gives " Credentials".
        /// </summary>
        public string PasswordVaultItemLabel => PasswordVaultItemCount == 1 ? " Credential" : " Credentials";

        public Uri IconPath { get; } = new Uri("pack://application:,,,/Resources/Icons/DashboardIcon.svg");
        public Uri IconPathSelected { get; } = new Uri("pack://application:,,,/Resources/Icons/DashboardIconSelected.svg");

        /// <summary>
        /// Both arguments may be null, in which case the card shows its fallback texts and
        /// "Disconnected".
        /// </summary>
        public DashboardViewModel(HomeViewModel homeViewModel = null, VPNManager vpnManager = null)
        {
            _homeViewModel = homeViewModel;
            _vpnManager = vpnManager;
            DisplayName = "Dashboard";
            NotifyServerSelectionChanged();
            RefreshPasswordVaultCard();

            if (_vpnManager != null)
            {
                VPNStatus = _vpnManager.Status.ToString();
                _vpnManager.StatusChanged += VPNManager_StatusChanged;
            }

            EnsureServerTabBinding();
            // AttachServerTab only syncs when the tab reference changes, so this explicit sync
            // covers the case where none was attached; a server tab's status overrides the
            // manager's value set above.
            SyncVpnStatusFromServerTab();
        }

        public void GeneratePassword()
        {
            _homeViewModel?.OpenPasswordGeneratorPage();
        }

        /// <summary>
        /// Navigates to the server tab even when already connected; only the connect step is
        /// skipped then.
        /// </summary>
        public void ConnectVPN()
        {
            EnsureServerTabBinding();

            if (ServerTab is null)
                return;

            _homeViewModel?.OpenPrimaryTab(ServerTab);

            if (_vpnManager?.Status == Obdavex.Controller.VPNStatus.Connected)
                return;

            // A server is selected first so the queued connect has a target; Background priority
            // runs it after higher-priority pending dispatcher work, and nothing is queued when
            // there is no current Application.
            ServerTab.EnsureDefaultSelectedServer();
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // ServerTab is re-read when the callback runs, not captured when it is queued.
                ServerTab?.ConnectOnlyVPN();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Only a Connected status disconnects; any other status, including having no manager, goes
        /// through ConnectVPN.
        /// </summary>
        public async void ToggleVPNFromCard()
        {
            if (_vpnManager?.Status == Obdavex.Controller.VPNStatus.Connected)
            {
                await _vpnManager.Disconnect();
                return;
            }

            ConnectVPN();
        }

        /// <summary>
        /// Delegates entirely to the server tab's ReconnectCurrentServer.
        /// </summary>
        public void ShuffleServers()
        {
            EnsureServerTabBinding();
            ServerTab?.ReconnectCurrentServer();
        }

        public void OpenPasswordVault()
        {
            EnsurePasswordVaultTabBinding();

            if (PasswordVaultTab is null)
                return;

            PasswordVaultTab.OpenPasswordVaultNormally();
        }

        public void AddPassword()
        {
            EnsurePasswordVaultTabBinding();

            if (PasswordVaultTab is null)
                return;

            PasswordVaultTab.BeginDashboardAddPasswordFlow();
        }

        /// <summary>
        /// Mirrors PasswordVaultPrimaryButtonText: the empty state adds a password, while the
        /// locked and preview states open the vault.
        /// </summary>
        public void OpenPasswordVaultPrimaryAction()
        {
            if (ShowPasswordVaultEmptyState)
            {
                AddPassword();
                return;
            }

            OpenPasswordVault();
        }

        private void VPNManager_StatusChanged(object sender, Obdavex.Controller.VPNStatus e)
        {
            // The event can be raised off the UI thread, so the update is marshalled; when a
            // server tab exists its status string takes precedence over the event value.
            CaliburnExecute.OnUIThread(() =>
            {
                if (ServerTab != null)
                {
                    SyncVpnStatusFromServerTab();
                    return;
                }

                VPNStatus = e.ToString();
            });
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            // Rebinding on load picks up tabs the home view model created after this view model
            // was built.
            EnsureServerTabBinding();
            EnsurePasswordVaultTabBinding();
            NotifyServerSelectionChanged();
            RefreshPasswordVaultCard();
        }

        public void SetServerTab(ServerViewModel serverTab)
        {
            // Passing null detaches, after which ServerTab falls back to the home view model's
            // tab; attaching only syncs VPN status, so the selection properties are re-raised
            // here.
            AttachServerTab(serverTab);
            NotifyServerSelectionChanged();
        }

        public void SetPasswordVaultTab(PasswordVaultViewModel passwordVaultTab)
        {
            AttachPasswordVaultTab(passwordVaultTab);
            RefreshPasswordVaultCard();
        }

        public void RefreshPasswordVaultSnapshot()
        {
            RefreshPasswordVaultCard();
        }

        /// <summary>
        /// Runs only while nothing is attached, so a later replacement of the home view model's tab
        /// is not picked up without SetServerTab.
        /// </summary>
        private void EnsureServerTabBinding()
        {
            if (_attachedServerTab == null)
                AttachServerTab(_homeViewModel?.ServerTab);
        }

        private void EnsurePasswordVaultTabBinding()
        {
            if (_attachedPasswordVaultTab == null)
                AttachPasswordVaultTab(_homeViewModel?.PasswordVaultTab);
        }

        private void AttachServerTab(ServerViewModel serverTab)
        {
            // Returning on the same reference prevents subscribing the handler twice.
            if (ReferenceEquals(_attachedServerTab, serverTab))
                return;

            // The old tab is unsubscribed before the swap so it stops driving this card.
            if (_attachedServerNotifier != null)
                _attachedServerNotifier.PropertyChanged -= ServerTab_PropertyChanged;

            _attachedServerTab = serverTab;
            _attachedServerNotifier = serverTab;

            if (_attachedServerNotifier != null)
                _attachedServerNotifier.PropertyChanged += ServerTab_PropertyChanged;

            SyncVpnStatusFromServerTab();
        }

        /// <summary>
        /// Tracks both property changes and the DashboardAllEntries collection; unlike
        /// AttachServerTab it does no refresh, leaving that to callers.
        /// </summary>
        private void AttachPasswordVaultTab(PasswordVaultViewModel passwordVaultTab)
        {
            if (ReferenceEquals(_attachedPasswordVaultTab, passwordVaultTab))
                return;

            if (_attachedPasswordVaultNotifier != null)
                _attachedPasswordVaultNotifier.PropertyChanged -= PasswordVaultTab_PropertyChanged;

            if (_attachedPasswordVaultTab != null)
                _attachedPasswordVaultTab.DashboardAllEntries.CollectionChanged -= DashboardAllEntries_CollectionChanged;

            _attachedPasswordVaultTab = passwordVaultTab;
            _attachedPasswordVaultNotifier = passwordVaultTab;

            if (_attachedPasswordVaultNotifier != null)
                _attachedPasswordVaultNotifier.PropertyChanged += PasswordVaultTab_PropertyChanged;

            if (_attachedPasswordVaultTab != null)
                _attachedPasswordVaultTab.DashboardAllEntries.CollectionChanged += DashboardAllEntries_CollectionChanged;
        }

        private void NotifyServerSelectionChanged()
        {
            NotifyOfPropertyChange(() => SelectedCountryName);
            NotifyOfPropertyChange(() => SelectedCity);
            NotifyOfPropertyChange(() => CountryCode);
            NotifyOfPropertyChange(() => HasCachedServer);
        }

        private void SyncVpnStatusFromServerTab()
        {
            // Fallback order is the server tab's string, then the manager's status, then
            // "Disconnected"; a server tab whose VpnStatus is null still falls through to the
            // manager.
            VPNStatus = ServerTab?.VpnStatus ?? _vpnManager?.Status.ToString() ?? "Disconnected";
        }

        private void RefreshPasswordVaultCard()
        {
            // Binds the vault tab first, which lets the constructor and the collection handlers
            // refresh without a prior attach.
            EnsurePasswordVaultTabBinding();

            // The list is rebuilt from scratch each time, so every refresh raises one reset for
            // Clear and one add per item.
            PasswordVaultPreviewItems.Clear();

            var previewItems = PasswordVaultTab == null
                ? Enumerable.Empty<DashboardVaultPreviewItem>()
                : PasswordVaultTab.DashboardAllEntries
                    .Where(entry => entry != null)
                    .Select(entry =>
                    {
                        var iconPath = ResolveDashboardPreviewIconPath(entry);

                        return new DashboardVaultPreviewItem
                        {
                            Title = string.IsNullOrWhiteSpace(entry.SiteName) ? "Untitled item" : entry.SiteName,
                            Username = !string.IsNullOrWhiteSpace(entry.Username)
                                ? entry.Username
                                : (!string.IsNullOrWhiteSpace(entry.SecondaryText) ? entry.SecondaryText : "No username"),
                            LastUsedText = string.IsNullOrWhiteSpace(entry.LastUsed) ? "Recently used" : entry.LastUsed,
                            TypeLabel = entry.TypeBadgeText,
                            LucideIcon = entry.LucideIcon,
                            IconPath = iconPath,
                            HasIcon = !string.IsNullOrWhiteSpace(iconPath),
                            Initial = entry.Initial
                        };
                    })
                    .ToList();

            // The query was materialized with ToList, so entries are read once before the bound
            // collection is filled.
            foreach (var item in previewItems)
                PasswordVaultPreviewItems.Add(item);

            // These computed properties have no notifications of their own and depend on the lock
            // state and item count, so all are re-raised after each rebuild.
            NotifyOfPropertyChange(() => IsPasswordVaultLocked);
            NotifyOfPropertyChange(() => ShowPasswordVaultPreview);
            NotifyOfPropertyChange(() => ShowPasswordVaultEmptyState);
            NotifyOfPropertyChange(() => ShowPasswordVaultLockedState);
            NotifyOfPropertyChange(() => PasswordVaultPrimaryButtonText);
            NotifyOfPropertyChange(() => PasswordVaultItemCount);
            NotifyOfPropertyChange(() => PasswordVaultItemCountText);
            NotifyOfPropertyChange(() => PasswordVaultItemLabel);
        }

        /// <summary>
        /// An entry's custom icon wins, then the vault tab's template icon URL; an empty result
        /// makes HasIcon false for that preview item.
        /// </summary>
        private string ResolveDashboardPreviewIconPath(PasswordEntry entry)
        {
            if (entry == null)
                return string.Empty;

            var customIconPath = entry.ItemIconPath;
            if (!string.IsNullOrWhiteSpace(customIconPath))
                return customIconPath;

            return PasswordVaultTab?.ResolveTemplateIconUrl(entry.TemplateId) ?? string.Empty;
        }

        private void ServerTab_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // RecentServerCount is included because the card reads the first recent server, which
            // can change without a selection change.
            if (e.PropertyName == nameof(ServerViewModel.SelectedCountryName) ||
                e.PropertyName == nameof(ServerViewModel.SelectedCity) ||
                e.PropertyName == nameof(ServerViewModel.CountryCode) ||
                e.PropertyName == nameof(ServerViewModel.SelectedServer) ||
                e.PropertyName == nameof(ServerViewModel.RecentServerCount))
            {
                CaliburnExecute.OnUIThread(() =>
                {
                    NotifyServerSelectionChanged();
                });
            }

            if (e.PropertyName == nameof(ServerViewModel.VpnStatus))
            {
                CaliburnExecute.OnUIThread(SyncVpnStatusFromServerTab);
            }
        }

        private void PasswordVaultTab_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Lock changes and count changes both rebuild the whole card, since either can switch
            // between the three card states.
            if (e.PropertyName == nameof(PasswordVaultViewModel.IsVaultUnlocked) ||
                e.PropertyName == nameof(PasswordVaultViewModel.DashboardAllItemsCount))
            {
                CaliburnExecute.OnUIThread(RefreshPasswordVaultCard);
            }
        }

        /// <summary>
        /// Any add, remove or reset in the vault's entries rebuilds the full preview on the UI
        /// thread.
        /// </summary>
        private void DashboardAllEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CaliburnExecute.OnUIThread(RefreshPasswordVaultCard);
        }
    }
}
