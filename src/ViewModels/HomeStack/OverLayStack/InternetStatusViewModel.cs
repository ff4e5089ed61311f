/*
 * Keeps a VPN connection panel up to date with the VPN manager. The constructor subscribes to the
 * manager's status and speed events, copies the current status, and fills every field once. Each
 * status event maps the controller enum to a display string in VPNStatus and reruns updateStatus,
 * which shows either the current server's address and location or the locally saved ones. The
 * protocol, IP, location and speed strings are all recomputed from VPNStatus, so VPNStatus must be
 * set before updateStatus runs. Closing goes through an awaited CloseRequested handler, or hides
 * the overlay directly when no handler is attached.
 */
using Obdavex.Controller;
using Obdavex.Properties;
using Caliburn.Micro;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class InternetStatusViewModel : Screen, INotifyPropertyChanged
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly VPNManager vPNManager;

        public event Func<Task> CloseRequested;
        public event Action Closed;

        private string _location;
        private string _ip;
        private string _uploadSpeed;
        private string _downloadSpeed;
        public string StatusText { get; set; }
        /// <summary>
        /// UpdateProtocol, updateStatus and the speed handlers compare against the exact strings
        /// "Connected", "Disconnected", "Connecting" and "Disconnecting". Changing any of those
        /// spellings changes which branch they take.
        /// </summary>
        private string _vpnStatus = "Disconnected";
        public string VPNStatus
        {
            get => _vpnStatus;
            set
            {
                _vpnStatus = value;
                NotifyOfPropertyChange(() => VPNStatus);
            }
        }
        public string Location
        {
            get => _location;
            set
            {
                if (_location != value)
                {
                    _location = value;
                    NotifyOfPropertyChange(() => Location);
                }
            }
        }
        public string IP
        {
            get => _ip;
            set
            {
                if (_ip != value)
                {
                    _ip = value;
                    NotifyOfPropertyChange(() => IP);
                }
            }
        }
        public string UploadSpeed
        {
            get => _uploadSpeed;
            set
            {
                if (_uploadSpeed != value)
                {
                    _uploadSpeed = value;
                    NotifyOfPropertyChange(() => UploadSpeed);
                }
            }
        }
        public string DownloadSpeed
        {
            get => _downloadSpeed;
            set
            {
                if (_downloadSpeed != value)
                {
                    _downloadSpeed = value;
                    NotifyOfPropertyChange(() => DownloadSpeed);
                }
            }
        }
        private string _protocol = "Not found";
        public string Protocol
        {
            get => _protocol;
            set
            {
                if (_protocol != value)
                {
                    _protocol = value;
                    NotifyOfPropertyChange(() => Protocol);
                }
            }
        }
        /// <summary>
        /// The saved protocol is shown only outside the three listed states. "Connected" and also
        /// "Error" read Settings.Default.Protocol, and a blank or whitespace setting falls back to
        /// "Not found".
        /// </summary>
        private void UpdateProtocol()
        {
            if (VPNStatus == "Disconnected" || VPNStatus == "Connecting" || VPNStatus == "Disconnecting")
            {
                Protocol = "Not found";
            }
            else
            {
                Protocol = !string.IsNullOrWhiteSpace(Settings.Default.Protocol) ? Settings.Default.Protocol : "Not found";
            }
        }
        public InternetStatusViewModel(HomeViewModel homeViewModel, VPNManager _vpnManager)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Internet Status";
            vPNManager = _vpnManager;
            vPNManager.StatusChanged += VPNManager_StatusChanged;
            // Speed updates are dropped unless connected, so late events after a disconnect cannot
            // overwrite the "0 KiB" written by updateStatus.
            vPNManager.UploadSpeedChanged += speed => { if (VPNStatus == "Connected") UploadSpeed = speed; };
            vPNManager.DownloadSpeedChanged += speed => { if (VPNStatus == "Connected") DownloadSpeed = speed; };
            // Enum ToString yields the member name, which matches the string assigned for each of
            // the five cases in VPNManager_StatusChanged.
            VPNStatus = vPNManager.Status.ToString();
            updateStatus();
        }
        /// <summary>
        /// Runs once at construction and after every handled status change. When connected, the
        /// address and a "City, Country" label come from the manager's current server. In every
        /// other state, including "Error", the saved local IP and location are shown and both
        /// speeds reset to "0 KiB".
        /// </summary>
        void updateStatus()
        {
            UpdateProtocol();
            if (VPNStatus == "Connected")
            {
                IP = vPNManager.CurrentServer.Ip;
                Location = vPNManager.CurrentServer.ServerCity +", " + vPNManager.CurrentServer.CountryName;
            }
            else
            {
                IP = Settings.Default.LocalIP;
                Location = Settings.Default.LocalLocation;
                UploadSpeed = "0 KiB";
                DownloadSpeed = "0 KiB";
            }
        }
        /// <summary>
        /// Enum values outside the five cases fall through the switch and leave the displayed state
        /// untouched.
        /// </summary>
        private void VPNManager_StatusChanged(object sender, Obdavex.Controller.VPNStatus e)
        {
            switch (e)
            {
                case Obdavex.Controller.VPNStatus.Disconnected:
                    VPNStatus = "Disconnected";
                    updateStatus();
                    break;
                case Obdavex.Controller.VPNStatus.Connecting:
                    VPNStatus = "Connecting";
                    updateStatus();
                    break;
                case Obdavex.Controller.VPNStatus.Connected:
                    VPNStatus = "Connected";
                    updateStatus();
                    break;
                case Obdavex.Controller.VPNStatus.Disconnecting:
                    VPNStatus = "Disconnecting";
                    updateStatus();
                    break;
                case Obdavex.Controller.VPNStatus.Error:
                    VPNStatus = "Error";
                    updateStatus();
                    break;
            }
        }
        /// <summary>
        /// When CloseRequested has a handler, closing is left to it and ForceClose is not called
        /// here. With several handlers, Invoke awaits only the Task returned by the last one. With
        /// none, the overlay is hidden at once.
        /// </summary>
        public async void Close()
        {
            if (CloseRequested != null)
            {
                await CloseRequested.Invoke();
                return;
            }

            ForceClose();
        }
        /// <summary>
        /// The overlay is hidden before Closed is raised, so Closed subscribers run after the home
        /// view model has removed it.
        /// </summary>
        public void ForceClose()
        {
            _homeViewModel.HideOverlay();
            Closed?.Invoke();
        }
    }
}
