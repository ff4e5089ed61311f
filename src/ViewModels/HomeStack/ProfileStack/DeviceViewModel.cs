/*
 * Holds the profile tab's device list. LoadDevicesAsync fetches devices through ApiCalls, wraps
 * each one in a DeviceItemViewModel and refills the observable Devices collection, then raises the
 * DeviceCount change so the view updates. backToAccount raises backToAcc so a listener can switch
 * back to the account tab.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class DeviceViewModel : Screen, IProfileTabItem
    {
        public string TabHeaderTitle { get; } = "DevicePage";
        public event EventHandler backToAcc;

        public ObservableCollection<DeviceItemViewModel> Devices { get; private set; } = new ObservableCollection<DeviceItemViewModel>();

        private bool _isLoading;

        public DeviceViewModel()
        {
            DisplayName = "Devices";
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => Set(ref _isLoading, value);
        }

        public int DeviceCount
        {
            // LoadDevicesAsync raises the change notification once the list is filled.
            get { return Devices?.Count ?? 0; }
        }

        public void backToAccount()
        {
            backToAcc?.Invoke(this, EventArgs.Empty);
        }

        public async void LoadDevicesAsync()
        {
            var result = await ApiCalls.GetDevicesAsync();
            // The list is cleared after the await and whether or not the call succeeded, so a
            // failed load leaves an empty list and a DeviceCount of zero.
            Devices.Clear();
            if (result?.Success == true && result.Result?.Data != null)
            {
                foreach (var device in result.Result.Data)
                    Devices.Add(new DeviceItemViewModel(new Obdavex.Model.DeviceInfo(device)));
            }
            NotifyOfPropertyChange(() => DeviceCount);
        }
    }
}
