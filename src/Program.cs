using System;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Obdavex.Controller;
using Obdavex.Views;

namespace Obdavex
{
    static class Program
    {
        public static ShadowsocksController MainController { get; private set; }

        [STAThread]
        static void Main()
        {
            // The resources come first: the tab view models read their icon styles while they are built.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources = (ResourceDictionary)Application.LoadComponent(new Uri("/Obdavex;component/App.xaml", UriKind.Relative));
            PlatformProvider.Current = new XamlPlatformProvider();

            MainController = new ShadowsocksController();
            var vpnManager = new VPNManager(MainController);
            vpnManager.Start();
            // The splash window closes itself; the shell then plays its opening animation and shows the first page.
            var splash = new SplashView();
            // The tunnel is closed before the application ends.
            splash.Closed += async (s, e) =>
            {
                await vpnManager.Disconnect();
                vpnManager.Dispose();
                app.Shutdown();
            };
            splash.Show();
            app.Run();
        }
    }
}
