/*
 * Backs the share overlay: each button opens a fixed site address, and closing hides the overlay
 * through the home view model.
 */
using Caliburn.Micro;
using Obdavex.Helpers;
using Obdavex.Properties;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class SharePageViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        
        public SharePageViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        /// <summary>
        /// Shell execution hands the address to the system's default handler. Any failure to launch
        /// is swallowed, and the user gets no feedback.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }
        
        public void CloseSharePage()
        {
            _homeViewModel.HideOverlay();
        }
        
        /// <summary>
        /// Each opens only the site's root page; no share content is passed along.
        /// </summary>
        public void OpenFacebook()  => OpenUrl("https://www.facebook.com/");
        public void OpenLinkedIn()  => OpenUrl("https://www.linkedin.com/");
        public void OpenInstagram() => OpenUrl("https://www.instagram.com/");
        public void OpenWhatsApp()  => OpenUrl("https://wa.me/");
        public void OpenMessenger() => OpenUrl("https://www.messenger.com/");
        public void OpenTelegram()  => OpenUrl("https://t.me/");
        public void OpenDiscord()   => OpenUrl("https://discord.com/");
    }
}
