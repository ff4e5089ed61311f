/*
 * Drives a confirm-delete overlay owned by HomeViewModel. DeleteAccount calls the account-deletion
 * API and reads the JSON body. On success it closes the overlay and logs out through the home view
 * model; otherwise it shows a message box. IsDeleting is set around the call, so the
 * CanDeleteAccount guard disables the action while a request is in flight. GetDeviceUDID is a
 * separate static helper that reads the motherboard serial through WMI.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using Obdavex.ApiManager;
using System.Windows;
using Obdavex.Controller;
using System.Net.Http;
using System.Management;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class DeleteAccountPopUpViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly ShadowsocksController _controller;
        private bool _isDeleting;

        public DeleteAccountPopUpViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            _controller = Program.MainController;
        }

        public bool IsDeleting
        {
            get => _isDeleting;
            // Raising CanDeleteAccount as well as IsDeleting makes Caliburn re-evaluate the guard
            // for the DeleteAccount action.
            set { _isDeleting = value; NotifyOfPropertyChange(() => IsDeleting); NotifyOfPropertyChange(() => CanDeleteAccount); }
        }

        public bool CanDeleteAccount => !IsDeleting;

        public void CloseOverlay()
        {
            _homeViewModel.HideOverlay();
        }

        /// <summary>
        /// Returns the SerialNumber of the first Win32_BaseBoard row. A null serial, no rows or any
        /// WMI exception all fall back to a new random GUID, so on a machine without a readable
        /// serial two calls give different values.
        /// </summary>
        public static string GetDeviceUDID()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        return obj["SerialNumber"]?.ToString() ?? System.Guid.NewGuid().ToString();
                    }
                }
            }
            catch { }
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// It is async void so it can be bound as a Caliburn action. The catch keeps exceptions
        /// inside, and finally resets IsDeleting on every path, including after logout.
        /// </summary>
        public async void DeleteAccount()
        {
            IsDeleting = true;
            try
            {
                ApiResponse response = await ApiCalls.DeleteAccountAsync();
                // Content may be null and is replaced with "", so result can come back null; it is
                // read with ?. below.
                var result = JsonConvert.DeserializeObject<DeleteAccountResponse>(response.Content ?? "");
                // Both the response flag and the Success field in the body must be true. For
                // example, a successful response whose body is {"Success":false,"Message":"x"}
                // shows "x".
                if (response.IsSuccess && result?.Success == true)
                {
                    CloseOverlay();
                    _homeViewModel.Logout();
                }
                else
                {
                    MessageBox.Show(result?.Message ?? "Failed to delete the account.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("An error occurred while deleting the account: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsDeleting = false;
            }
        }

        /// <summary>
        /// Shape of the delete response body; only Success and Message are read here.
        /// </summary>
        public class DeleteAccountResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public object Result { get; set; }
            public object Errors { get; set; }
        }
    }
}
