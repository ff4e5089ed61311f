/*
 * Presents import sources grouped under headings, each with an icon path and the file extensions
 * it accepts. ImportSource opens a file dialog filtered to the chosen source's extensions and
 * rejects a picked file whose extension is not listed. It then passes the path to
 * SettingsViewModel.ImportFileAsync while IsBusy blocks Close and further imports. A non-null
 * count closes the panel, and a positive count also shows a success overlay with that number.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Obdavex.ViewModels.HomeStack.SettingsStack
{
    public sealed class ImportItemsPanelViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly SettingsViewModel _settingsViewModel;
        private bool _isBusy;

        public ImportItemsPanelViewModel(HomeViewModel homeViewModel, SettingsViewModel settingsViewModel)
        {
            _homeViewModel = homeViewModel;
            _settingsViewModel = settingsViewModel;
            Groups = new ObservableCollection<ImportSourceGroup>
            {
                new ImportSourceGroup("Browsers", new[] { Source("Brave", "brave.svg", ".csv"), Source("Safari", "safari.svg", ".csv", ".zip"), Source("Google Chrome", "chrome.svg", ".csv"), Source("Firefox", "firefox.svg", ".csv"), Source("Edge", "edge.svg", ".csv") }),
                new ImportSourceGroup("Others Vendor", new[] { Source("1Password", "onepassword.svg", ".1pux", ".1pif", ".csv", ".zip"), Source("Bitwarden", "bitwarden.svg", ".json", ".csv"), Source("LastPass", "lastpass-dark.svg", ".csv"), Source("NordPass", "nordpass.svg", ".csv"), Source("ProtonPass", "protonpass.svg", ".csv", ".json", ".zip") }),
                new ImportSourceGroup("Generic", new[] { Source("CSV", "csv.svg", ".csv"), Source("Obdavex", "obdavex-logo-white.svg", ".csv", ".json", ".txt", ".zip") })
            };
        }

        public string ScreenTitle => "Attach file";
        public ObservableCollection<ImportSourceGroup> Groups { get; }
        /// <summary>
        /// The setter ignores unchanged values, so repeated assignments raise no notification.
        /// </summary>
        public bool IsBusy { get => _isBusy; private set { if (_isBusy == value) return; _isBusy = value; NotifyOfPropertyChange(() => IsBusy); } }

        public void Close()
        {
            // Closing is ignored while an import runs.
            if (!IsBusy) _homeViewModel?.RequestCloseSettingsChildPanel();
        }

        public async void ImportSource(ImportSourceOption source)
        {
            if (IsBusy || source == null) return;

            // For Bitwarden this builds 'Bitwarden files|*.json;*.csv'. An 'All files' entry is
            // appended to the dialog, which is why the extension is checked again after selection.
            string filter = source.Name + " files|" + string.Join(";", System.Array.ConvertAll(source.Extensions, suffix => "*" + suffix));
            var dialog = new OpenFileDialog { Title = "Import from " + source.Name, CheckFileExists = true, Multiselect = false, Filter = filter + "|All files|*.*" };
            if (dialog.ShowDialog() != true) return;

            string extension = Path.GetExtension(dialog.FileName);
            // The match ignores case, so 'EXPORT.CSV' passes for a '.csv' source; a file with no
            // extension yields an empty string and is rejected.
            if (System.Array.FindIndex(source.Extensions, allowed => string.Equals(allowed, extension, System.StringComparison.OrdinalIgnoreCase)) < 0)
            {
                MessageBox.Show("Choose one of the listed file types for " + source.Name + ".", "Import items", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            try
            {
                // Yields at background priority so the busy state can render before the import
                // work begins.
                await Dispatcher.Yield(DispatcherPriority.Background);
                int? imported = await _settingsViewModel.ImportFileAsync(dialog.FileName);
                // A null count leaves the panel open; zero closes it without showing the overlay.
                if (imported.HasValue)
                {
                    _homeViewModel?.CloseSettingsChildPanel();
                    if (imported.Value > 0) _homeViewModel?.ShowOverlay(new ImportItemsSuccessOverlayViewModel(_homeViewModel, imported.Value));
                }
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Prefixes the icon file with the shared images folder: 'brave.svg' becomes
        /// '/Resources/Images/brave.svg'.
        /// </summary>
        private static ImportSourceOption Source(string name, string icon, params string[] extensions) => new ImportSourceOption(name, "/Resources/Images/" + icon, extensions);

        public sealed class ImportSourceGroup
        {
            public ImportSourceGroup(string title, IEnumerable<ImportSourceOption> items) { Title = title; Items = new ObservableCollection<ImportSourceOption>(items); }
            public string Title { get; }
            public ObservableCollection<ImportSourceOption> Items { get; }
        }

        public sealed class ImportSourceOption
        {
            public ImportSourceOption(string name, string iconPath, string[] extensions) { Name = name; IconPath = iconPath; Extensions = extensions; }
            public string Name { get; }
            public string IconPath { get; }
            public string[] Extensions { get; }
        }
    }
}
