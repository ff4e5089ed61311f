/*
 * A reusable file-picker overlay whose title, subtitle, helper text and button text come from the
 * caller. ChooseFile opens a single-selection OpenFileDialog and stores the chosen path. The file
 * name, the flag and the prompt texts are computed from that path, and its setter notifies each of
 * them. Save passes the path to the optional onSave callback only when a file was chosen, then
 * closes the overlay through the home view model; Cancel and CloseOverlay close it without calling
 * back.
 */
using System;
using System.IO;
using Caliburn.Micro;
using Microsoft.Win32;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class FileAttachmentOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        /// <summary>
        /// Optional; when it is null, Save only closes the overlay.
        /// </summary>
        private readonly Action<string> _onSave;
        private string _selectedFilePath;

        public FileAttachmentOverlayViewModel(
            HomeViewModel homeViewModel,
            string title,
            string subtitle,
            string helperText,
            string primaryButtonText,
            Action<string> onSave = null)
        {
            _homeViewModel = homeViewModel;
            _onSave = onSave;
            Title = title;
            Subtitle = subtitle;
            HelperText = helperText;
            PrimaryButtonText = primaryButtonText;
        }

        public string Title { get; }

        public string Subtitle { get; }

        public string HelperText { get; }

        public string PrimaryButtonText { get; }

        /// <summary>
        /// The setter is private, so only ChooseFile changes the path. It must notify the four
        /// dependent properties because they are computed, not stored.
        /// </summary>
        public string SelectedFilePath
        {
            get => _selectedFilePath;
            private set
            {
                // The equality check skips the change notifications when the same path is
                // chosen again.
                if (_selectedFilePath == value) return;

                _selectedFilePath = value;
                NotifyOfPropertyChange(() => SelectedFilePath);
                NotifyOfPropertyChange(() => SelectedFileName);
                NotifyOfPropertyChange(() => HasSelectedFile);
                NotifyOfPropertyChange(() => FilePromptText);
                NotifyOfPropertyChange(() => FileSubPromptText);
            }
        }

        public string SelectedFileName => string.IsNullOrWhiteSpace(SelectedFilePath) ? string.Empty : Path.GetFileName(SelectedFilePath);

        public bool HasSelectedFile => !string.IsNullOrWhiteSpace(SelectedFilePath);

        /// <summary>
        /// Before a choice the prompts show fixed instructions. After one they show the name and
        /// the full path, e.g. C:\docs\a.csv gives "a.csv" above "C:\docs\a.csv".
        /// </summary>
        public string FilePromptText => HasSelectedFile ? SelectedFileName : "Choose a file or drag it here";

        public string FileSubPromptText => HasSelectedFile ? SelectedFilePath : "(Max.file: 40 MB)";

        public void ChooseFile()
        {
            // The first filter entry limits the list to the supported extensions, and "All files"
            // lets any file through. CheckFileExists makes the dialog refuse names that don't
            // exist.
            var dialog = new OpenFileDialog
            {
                Title = "Choose file",
                Filter = "Supported files|*.csv;*.json;*.txt;*.1pf;*.kdbx;*.xlsx;*.xls;*.png;*.jpg;*.jpeg;*.pdf|All files|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns bool?, and cancelling gives false, so the previous selection
            // stays untouched.
            if (dialog.ShowDialog() == true)
            {
                SelectedFilePath = dialog.FileName;
            }
        }

        public void Save()
        {
            // The overlay closes even without a selection, so Save with no file behaves like
            // Cancel.
            if (HasSelectedFile)
            {
                _onSave?.Invoke(SelectedFilePath);
            }

            _homeViewModel.HideOverlay();
        }

        public void Cancel()
        {
            _homeViewModel.HideOverlay();
        }

        public void CloseOverlay()
        {
            _homeViewModel.HideOverlay();
        }
    }
}
