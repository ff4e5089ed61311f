/*
 * Generates a vault recovery phrase, saves its encrypted key to the server, and offers the phrase
 * for copying or download. Generation runs when the view loads and again through GenerateCode. It
 * requires an unlocked VaultSession, gets the phrase and encrypted key as a pair from VaultCrypto,
 * and shows the phrase only after the server accepts the key. Copy and download each set a flag
 * that a two-second DispatcherTimer turns back off, for brief confirmation in the view.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using Obdavex.ApiManager;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WpfClipboard = System.Windows.Clipboard;

namespace Obdavex.ViewModels.HomeStack.SettingsStack
{
    public class RecoveryCodeViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;

        public RecoveryCodeViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        private string _recoveryPhrase = string.Empty;

        public string RecoveryPhrase
        {
            get => _recoveryPhrase;
            set
            {
                _recoveryPhrase = value;
                NotifyOfPropertyChange(() => RecoveryPhrase);
                NotifyOfPropertyChange(() => HasRecoveryPhrase);
            }
        }

        public bool HasRecoveryPhrase => !string.IsNullOrEmpty(RecoveryPhrase);

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        // Error state
        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(() => ErrorMessage);
                NotifyOfPropertyChange(() => HasError);
            }
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(() => StatusMessage);
                NotifyOfPropertyChange(() => HasStatus);
            }
        }

        public bool HasError
        {
            get => !string.IsNullOrEmpty(ErrorMessage);
        }

        public bool HasStatus
        {
            get => !string.IsNullOrEmpty(StatusMessage);
        }

        /// <summary>
        /// Generation starts each time OnViewLoaded is called, so every such call creates and saves
        /// a new code.
        /// </summary>
        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            await GenerateAndSaveRecoveryCode();
        }

        public async Task GenerateCode()
        {
            await GenerateAndSaveRecoveryCode();
        }

        private async Task GenerateAndSaveRecoveryCode()
        {
            // Old messages are cleared, but RecoveryPhrase is not, so a failed regeneration keeps
            // showing the previous phrase.
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            IsBusy = true;

            try
            {
                if (!VaultSession.IsUnlocked)
                {
                    ErrorMessage = "Vault is not unlocked. Please authenticate first.";
                    return;
                }

                // As used below, Item1 is the plain phrase shown to the user and Item2 is the
                // encrypted key sent to the server.
                var result = VaultCrypto.GenerateRecoveryCodePayload();
                if (result == null)
                {
                    ErrorMessage = "Failed to generate recovery code.";
                    return;
                }

                string phrase = result.Item1;
                string encryptedKey = result.Item2;

                // The phrase is published only after this save succeeds, so no phrase is shown
                // that the server did not accept.
                var saveResult = await VaultApiCalls.VaultSaveRecoveryCodeAsync(encryptedKey);
                if (saveResult == null || !saveResult.Success)
                {
                    // Shows the server's message when present, otherwise a generic text.
                    ErrorMessage = saveResult?.Message ?? "Failed to save recovery code.";
                    return;
                }

                RecoveryPhrase = phrase;
                StatusMessage = "Recovery code generated and saved successfully.";
            }
            catch (Exception ex)
            {
                ErrorMessage = "An error occurred: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool _isCopied;
        public bool IsCopied
        {
            get => _isCopied;
            set
            {
                _isCopied = value;
                NotifyOfPropertyChange(() => IsCopied);
            }
        }

        private bool _isDownloaded;
        public bool IsDownloaded
        {
            get => _isDownloaded;
            set
            {
                _isDownloaded = value;
                NotifyOfPropertyChange(() => IsDownloaded);
            }
        }

        public void CopyCode()
        {
            // Does nothing until a phrase exists.
            if (string.IsNullOrEmpty(RecoveryPhrase)) return;
            WpfClipboard.SetText(RecoveryPhrase);
            IsCopied = true;
            StartFeedbackTimer(() => IsCopied = false);
        }

        public void DownloadCode()
        {
            if (string.IsNullOrEmpty(RecoveryPhrase)) return;

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "recovery-code",
                DefaultExt = ".txt",
                Filter = "Text file (.txt)|*.txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, RecoveryPhrase);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    ErrorMessage = "Failed to save recovery code file: " + ex.Message;
                    return;
                }
                IsDownloaded = true;
                StartFeedbackTimer(() => IsDownloaded = false);
            }
        }

        private void StartFeedbackTimer(Action reset)
        {
            // Each call creates its own timer. If the user copies twice within two seconds, two
            // timers run, and the first to fire resets the flag two seconds after the first copy.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Stopping inside Tick makes the reset run exactly once per timer.
            timer.Tick += (s, e) => { timer.Stop(); reset(); };
            timer.Start();
        }

        public void GoBack()
        {
            _homeViewModel.RequestCloseSettingsChildPanel();
        }
    }

}
