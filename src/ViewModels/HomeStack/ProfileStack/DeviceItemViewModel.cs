/*
 * Turns one device record into a device-list row by copying its fields once, at construction, into
 * change-notifying properties.
 */
using Caliburn.Micro;
using Obdavex.Model;
using System;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class DeviceItemViewModel : Screen
    {
        private int _deviceId;
        private string _deviceName;
        private string _deviceType;
        private string _osVersion;
        private string _appVersion;

        public int DeviceId
        {
            get => _deviceId;
            set
            {
                // The equality check keeps a repeated assignment of the same value from raising a
                // change notification; every setter here follows this pattern.
                if (_deviceId != value)
                {
                    _deviceId = value;
                    NotifyOfPropertyChange(() => DeviceId);
                }
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            set
            {
                if (_deviceName != value)
                {
                    _deviceName = value;
                    NotifyOfPropertyChange(() => DeviceName);
                }
            }
        }

        public string DeviceType
        {
            get => _deviceType;
            set
            {
                if (_deviceType != value)
                {
                    _deviceType = value;
                    NotifyOfPropertyChange(() => DeviceType);
                }
            }
        }

        public string OsVersion
        {
            get => _osVersion;
            set
            {
                if (_osVersion != value)
                {
                    _osVersion = value;
                    NotifyOfPropertyChange(() => OsVersion);
                }
            }
        }

        public string AppVersion
        {
            get => _appVersion;
            set
            {
                if (_appVersion != value)
                {
                    _appVersion = value;
                    NotifyOfPropertyChange(() => AppVersion);
                }
            }
        }

        /// <summary>
        /// A null record throws before any property is set. The OS line joins name and version with
        /// a space, so name "A" and version "10" give "A 10". The app line shows "App Version: N/A"
        /// when the version is null or empty.
        /// </summary>
        public DeviceItemViewModel(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));

            DeviceId = deviceInfo.Id;
            DeviceName = deviceInfo.Model;
            DeviceType = deviceInfo.DeviceType;
            OsVersion = deviceInfo.OsName + " " + deviceInfo.OsVersion;
            string vpnVersion = deviceInfo.VpnAppVersion;
            AppVersion = "App Version: " + (string.IsNullOrEmpty(vpnVersion) ? "N/A" : vpnVersion);
        }
    }
}
