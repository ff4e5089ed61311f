/*
 * Support screen that shows contact details and the live VPN status taken from the home screen's
 * server tab. Its navigation actions forward to HomeViewModel, and its contact actions build
 * prefilled web compose links and open them in a browser.
 */
using Caliburn.Micro;
using System;
using System.Diagnostics;
using System.Windows;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    public class SupportCenterViewModel : Screen, IMainScreenTabItem
    {
        private readonly HomeViewModel _homeViewModel;

        public Uri IconPath { get; } = new Uri("pack://application:,,,/Resources/Images/support.svg");

        public Uri IconPathSelected { get; } = new Uri("pack://application:,,,/Resources/Images/support.svg");

        public SupportCenterViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Support";
        }

        public Style Icon => null;

        public string Title => "Support";

        public string SupportEmail => "support@vpnvendor.example";

        public string SupportPhone => "+49 800 1234567";

        /// <summary>
        /// Read from ServerTab each time the property is queried, falling back to the default text
        /// when the tab or its value is null. This class raises no change notification for these
        /// properties.
        /// </summary>
        public string VpnProtectionStatus => _homeViewModel.ServerTab?.StatusPanelLabel ?? "Not Protected";

        public string VpnIpAddress => _homeViewModel.ServerTab?.StatusPanelIp ?? "Unavailable";

        public void OpenVpnHome()
        {
            _homeViewModel.OpenPrimaryTab(_homeViewModel.DashboardTab);
        }

        public void OpenServerList()
        {
            _homeViewModel.OpenPrimaryTab(_homeViewModel.ServerTab);
        }

        public void GoBack()
        {
            _homeViewModel.CloseSupportPage();
        }

        public void OpenSupportEmail()
        {
            // Only the subject is escaped. The address goes into the query string unchanged, which
            // works because it is a fixed value with no reserved characters.
            var subject = Uri.EscapeDataString("Obdavex Support Request");
            var url = $"https://mail.google.com/mail/?view=cm&fs=1&to={SupportEmail}&su={subject}";
            OpenInChrome(url);
        }

        public void OpenSupportWhatsApp()
        {
            // Holds the same number as SupportPhone in digits-only form, as the wa.me link format
            // requires. The two values must be changed together.
            var digits = "498001234567";
            var message = Uri.EscapeDataString("Hello Obdavex support, I need help.");
            var url = $"https://wa.me/{digits}?text={message}";
            OpenInChrome(url);
        }

        /// <summary>
        /// First asks the shell to open the URL with chrome.exe. If that throws, it hands the URL
        /// itself to the shell's default handler. An exception from the second attempt is not
        /// caught here and reaches the caller.
        /// </summary>
        private static void OpenInChrome(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "chrome.exe",
                    Arguments = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
    }
}
