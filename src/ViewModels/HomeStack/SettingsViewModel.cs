/*
 * Backs the settings screen: the VPN protocol choice, the auto-lock option, an import/export
 * status banner and a few toggles, all exposed as properties that notify the view. The protocol
 * and auto-lock choices are read from application settings at construction and saved back on each
 * change. A handler on the VPN manager's StatusChanged event keeps a coarse connection state, and
 * that state blocks protocol switching unless the VPN is disconnected. Actions that open panels or
 * overlays go through a HomeViewModel, which must be supplied through SetHomeViewModel after
 * construction; until then those actions return without effect. Import and export call
 * VaultImportExportService and report through the banner, an overlay or a message box.
 */
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Obdavex.Interfaces;
using Obdavex.Controller;
using Obdavex.ViewModels.HomeStack.SettingsStack;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.ViewModels.HomeStack
{
    public class SettingsViewModel : Screen, IMainScreenTabItem
    {
        private readonly VPNManager _vpnManager;
        private HomeViewModel _homeViewModel;
        private bool _isProtocolVisible;
        private string _selectedProtocol;
        private string _importExportStatusTitle = string.Empty;
        private string _importExportStatusMessage = string.Empty;
        private bool _isImportExportStatusWarning;
        private bool _isMultiFactorEnabled = true;
        private bool _isAutoFillAndAutoSaveEnabled = true;
        private bool _isAutoLockDropdownOpen;
        private string _selectedAutoLockOption = "Never";
        public System.Windows.Style Icon => Obdavex.Helpers.Resource.Get<System.Windows.Style>("SettingsIcon");
        public string Title => "Settings";
        public Uri IconPath { get; } = new Uri("pack://application:,,,/Resources/Images/settings.svg");
        public Uri IconPathSelected { get; } = new Uri("pack://application:,,,/Resources/Images/settings_selected.svg");

        /// <summary>
        /// Coarse VPN state: 0 means disconnected or error, 1 means connecting or disconnecting,
        /// and 2 means connected. It starts at 0, so protocol switching is allowed until a status
        /// event says otherwise.
        /// </summary>
        private int m_state = 0;

        public SettingsViewModel(VPNManager vpnManager)
        {
            // Writes the field directly, so loading the stored value neither saves it again nor
            // raises notifications.
            _selectedProtocol = Obdavex.Properties.Settings.Default.Protocol;
            _selectedAutoLockOption = GetInitialAutoLockOption();
            _isProtocolVisible = false;

            _vpnManager = vpnManager;
            _vpnManager.StatusChanged += _vpnManager_StatusChanged;
            // With no stored protocol, WireGuard becomes the default through the setter, which
            // saves it. m_state is still its initial 0 here, so the guard in SelectWireGuard lets
            // this through.
            if (Obdavex.Properties.Settings.Default.Protocol == null || Obdavex.Properties.Settings.Default.Protocol == "")
                SelectWireGuard();
        }
        /// <summary>
        /// Maps each VPN status to m_state. Error counts as disconnected, so the user can switch
        /// protocol after a failure. A status not listed here leaves m_state unchanged.
        /// </summary>
        private void _vpnManager_StatusChanged(object sender, VPNStatus e)
        {
            try
            {
                if (e == VPNStatus.Disconnected)
                    m_state = 0;
                else if (e == VPNStatus.Connecting || e == VPNStatus.Disconnecting)
                    m_state = 1;
                else if (e == VPNStatus.Connected)
                    m_state = 2;
                else if (e == VPNStatus.Error)
                    m_state = 0;
            }
            catch (Exception)
            {
            }
        }
        public bool IsProtocolVisible
        {
            get => _isProtocolVisible;
            set
            {
                if (_isProtocolVisible != value)
                {
                    _isProtocolVisible = value;
                    NotifyOfPropertyChange(() => IsProtocolVisible);
                }
            }
        }

        /// <summary>
        /// Saves to application settings only on a real change. It also raises notifications for
        /// the two icon properties, because their values are derived from this one.
        /// </summary>
        public string SelectedProtocol
        {
            get => _selectedProtocol;
            set
            {
                if (_selectedProtocol != value)
                {
                    _selectedProtocol = value;
                    NotifyOfPropertyChange(() => SelectedProtocol);
                    NotifyOfPropertyChange(() => ShadowsocksIcon);
                    NotifyOfPropertyChange(() => WireGuardIcon);

                    Obdavex.Properties.Settings.Default.Protocol = _selectedProtocol;
                    Obdavex.Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// The selected protocol shows the filled ring. Any other value, including null, leaves
        /// both protocols showing the empty ring.
        /// </summary>
        public string ShadowsocksIcon => SelectedProtocol == "Shadowsocks" ?
            "/Resources/Images/ring_fill.png" : "/Resources/Images/ring.png";

        public string WireGuardIcon => SelectedProtocol == "WireGuard" ?
            "/Resources/Images/ring_fill.png" : "/Resources/Images/ring.png";

        /// <summary>
        /// Most actions below depend on this reference. OpenRecoveryCode, OpenTwoFaSetup and
        /// ExportItems return early while it is null, and the others skip their call through a
        /// null-conditional.
        /// </summary>
        public void SetHomeViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        public string ImportExportStatusTitle
        {
            get => _importExportStatusTitle;
            private set
            {
                if (_importExportStatusTitle == value)
                    return;

                _importExportStatusTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ImportExportStatusTitle);
            }
        }

        public string ImportExportStatusMessage
        {
            get => _importExportStatusMessage;
            private set
            {
                if (_importExportStatusMessage == value)
                    return;

                _importExportStatusMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => ImportExportStatusMessage);
                // HasImportExportStatus depends only on the message, so only this setter needs to
                // raise its notification.
                NotifyOfPropertyChange(() => HasImportExportStatus);
            }
        }

        public bool IsImportExportStatusWarning
        {
            get => _isImportExportStatusWarning;
            private set
            {
                if (_isImportExportStatusWarning == value)
                    return;

                _isImportExportStatusWarning = value;
                NotifyOfPropertyChange(() => IsImportExportStatusWarning);
            }
        }

        /// <summary>
        /// A title with a blank message does not count as a status, so the banner is hidden.
        /// </summary>
        public bool HasImportExportStatus => !string.IsNullOrWhiteSpace(ImportExportStatusMessage);

        public void DismissImportExportStatus()
        {
            ImportExportStatusTitle = string.Empty;
            ImportExportStatusMessage = string.Empty;
            IsImportExportStatusWarning = false;
        }

        /// <summary>
        /// Sets the title before the message. By the time HasImportExportStatus turns true, the
        /// title is already in place.
        /// </summary>
        private void ShowImportExportStatus(string title, string message, bool isWarning = false)
        {
            ImportExportStatusTitle = title;
            ImportExportStatusMessage = message;
            IsImportExportStatusWarning = isWarning;
        }

        /// <summary>
        /// Held only in memory and starting as true; unlike the protocol and auto-lock choice,
        /// nothing here saves it.
        /// </summary>
        public bool IsMultiFactorEnabled
        {
            get => _isMultiFactorEnabled;
            set
            {
                if (_isMultiFactorEnabled == value)
                    return;

                _isMultiFactorEnabled = value;
                NotifyOfPropertyChange(() => IsMultiFactorEnabled);
            }
        }

        public bool IsAutoFillAndAutoSaveEnabled
        {
            get => _isAutoFillAndAutoSaveEnabled;
            set
            {
                if (_isAutoFillAndAutoSaveEnabled == value)
                    return;

                _isAutoFillAndAutoSaveEnabled = value;
                NotifyOfPropertyChange(() => IsAutoFillAndAutoSaveEnabled);
            }
        }

        public bool IsAutoLockDropdownOpen
        {
            get => _isAutoLockDropdownOpen;
            set
            {
                if (_isAutoLockDropdownOpen == value)
                    return;

                _isAutoLockDropdownOpen = value;
                NotifyOfPropertyChange(() => IsAutoLockDropdownOpen);
            }
        }

        /// <summary>
        /// This setter does not save. Only SetAutoLockOption writes the choice to settings, so a
        /// direct binding write is lost on restart.
        /// </summary>
        public string SelectedAutoLockOption
        {
            get => _selectedAutoLockOption;
            set
            {
                if (_selectedAutoLockOption == value)
                    return;

                _selectedAutoLockOption = value;
                NotifyOfPropertyChange(() => SelectedAutoLockOption);
            }
        }

        public void SelectShadowsocks()
        {
            // Refuses to switch while m_state is 1 or 2, that is, while connecting, connected or
            // disconnecting.
            if (m_state == 1 || m_state == 2)
            {
                MessageBox.Show("You have to disconnect vpn before swithcing protocol.");
                return;
            }

            SelectedProtocol = "Shadowsocks";
        }

        public void SelectWireGuard()
        {
            if (m_state == 1 || m_state == 2)
            {
                MessageBox.Show("You have to disconnect vpn before swithcing protocol.");
                return;
            }

            SelectedProtocol = "WireGuard";
        }

        public void ToggleProtocolVisibility() => IsProtocolVisible = !IsProtocolVisible;
        public void ToggleAutoLockDropdown() => IsAutoLockDropdownOpen = !IsAutoLockDropdownOpen;

        /// <summary>
        /// These labels are the exact strings stored in settings. GetInitialAutoLockOption returns
        /// the stored string unchanged, so renaming a label leaves older stored values displayed as
        /// they are.
        /// </summary>
        public void SelectAutoLockNever() => SetAutoLockOption("Never");
        public void SelectAutoLock30Seconds() => SetAutoLockOption("30 Seconds");
        public void SelectAutoLock1Minute() => SetAutoLockOption("1 Minute");
        public void SelectAutoLock5Minutes() => SetAutoLockOption("5 Minutes");
        public void SelectAutoLock15Minutes() => SetAutoLockOption("15 Minutes");
        public void SelectAutoLock30Minutes() => SetAutoLockOption("30 Minutes");
        public void SelectAutoLock1Hour() => SetAutoLockOption("1 Hour");

        public void OpenChangeMasterPassword()
        {
            _homeViewModel?.OpenChangeMasterPasswordPanel(PasswordChangeMode.MasterPassword);
        }

        /// <summary>
        /// The recovery code panel opens only through the callback, which runs once the master
        /// password prompt is satisfied.
        /// </summary>
        public void OpenRecoveryCode()
        {
            if (_homeViewModel == null) return;
            var prompt = new MasterPasswordPromptOverlayViewModel(
                _homeViewModel,
                () => _homeViewModel.OpenRecoveryCodePanel(),
                false);
            _homeViewModel.ShowOverlay(prompt);
        }

        public void OpenTwoFaSetup()
        {
            if (_homeViewModel == null) return;
            // The overlay is shown first, then LoadAsync is started. This method does not wait for
            // LoadAsync to finish.
            var vm = new TwoFaSetupOverlayViewModel(_homeViewModel);
            _homeViewModel.ShowOverlay(vm);
            vm.LoadAsync();
        }

        public void OpenImportItemsOverlay()
        {
            _homeViewModel?.OpenImportItemsPanel();
        }

        /// <summary>
        /// Clears any previous banner, then imports. It returns the imported count, or null after
        /// showing a message box if anything in the import or refresh throws.
        /// </summary>
        internal async Task<int?> ImportFileAsync(string path)
        {
            DismissImportExportStatus();

            try
            {
                var result = await VaultImportExportService.ImportAsync(path);
                // Picks the first PasswordVaultViewModel among the home screen's items. It is
                // refreshed only when at least one item was imported and such a vault exists.
                var vault = _homeViewModel?
                    .Items
                    .OfType<PasswordVaultViewModel>()
                    .FirstOrDefault();

                if (result.Imported > 0 && vault != null)
                    await vault.RefreshAfterImportAsync();

                // For example, 1 imported, 2 skipped, 0 failed and 7 errors gives "Imported 1
                // item.", then "Skipped: 2.", then a blank line and only the first five error
                // lines.
                var summary = $"Imported {result.Imported} item{(result.Imported == 1 ? "" : "s")}.";
                if (result.Skipped > 0) summary += $"\nSkipped: {result.Skipped}.";
                if (result.Failed > 0) summary += $"\nFailed: {result.Failed}.";
                if (result.Errors.Count > 0)
                    summary += "\n\n" + string.Join("\n", result.Errors.Take(5));

                // The banner is styled as a warning only when items failed; skipped items alone do
                // not trigger it.
                ShowImportExportStatus(
                    "Import complete",
                    summary,
                    result.Failed > 0);

                return result.Imported;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Import items", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }
        }

        /// <summary>
        /// Export runs in two steps. The overlay collects a format, then calls ExportVerifiedItems
        /// with that format.
        /// </summary>
        public void ExportItems()
        {
            if (_homeViewModel == null) return;
            DismissImportExportStatus();
            _homeViewModel.ShowOverlay(new ExportItemsOverlayViewModel(
                _homeViewModel,
                ExportVerifiedItems));
        }

        /// <summary>
        /// Being async void, nothing awaits this method, so every exception is caught here and
        /// shown in a message box. If ChooseExportFile yields no path, the method ends without
        /// showing anything.
        /// </summary>
        private async void ExportVerifiedItems(string format)
        {
            try
            {
                var path = VaultImportExportService.ChooseExportFile(format);
                if (string.IsNullOrWhiteSpace(path)) return;
                int count = await VaultImportExportService.ExportAsync(path);
                _homeViewModel?.ShowOverlay(new ExportItemsSuccessOverlayViewModel(
                    _homeViewModel,
                    count,
                    path));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Export items", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Closes the dropdown after the selection and then saves the choice to settings, so every
        /// menu choice is persisted.
        /// </summary>
        private void SetAutoLockOption(string option)
        {
            SelectedAutoLockOption = option;
            IsAutoLockDropdownOpen = false;
            Obdavex.Properties.Settings.Default.VaultAutoLockOption = option;
            Obdavex.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Trims the stored value and falls back to "Never" when it is missing or blank; any other
        /// stored text is returned as is.
        /// </summary>
        private static string GetInitialAutoLockOption()
        {
            var stored = (Obdavex.Properties.Settings.Default.VaultAutoLockOption ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(stored) ? "Never" : stored;
        }
    }
}
