using System;
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Caliburn.Micro;
using Obdavex.Controller;
using Obdavex.ViewModels;
using Obdavex.Views;
using ReactiveUI;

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
            // ReactiveUI's plain library schedules on the thread pool; its commands must raise CanExecuteChanged on the dispatcher.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(app.Dispatcher));

            MainController = new ShadowsocksController();
            var vpnManager = new VPNManager(MainController);
            vpnManager.Start();
            var shellViewModel = new ShellViewModel(MainController, vpnManager);
            var shellView = new ShellView { DataContext = shellViewModel };
            var window = new Window
            {
                Title = "Obdavex", Content = shellView, Width = 1280, Height = 820,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // The splash window closes itself; the shell then plays its opening animation and shows the first page.
            var splash = new SplashView();
            splash.Closed += (s, e) => window.Show();
            window.ContentRendered += async (s, e) =>
            {
                await shellView.PlaySplashFadeInAsync();
                await shellView.PlaySplashFadeOutAsync();
                shellViewModel.NavigateAfterSplash();
            };
            window.Closed += async (s, e) =>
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
