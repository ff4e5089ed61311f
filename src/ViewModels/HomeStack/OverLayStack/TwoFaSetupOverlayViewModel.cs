/*
 * Drives the two-factor authentication overlay. On view load it fetches whether 2FA is on. The
 * first time the setup section is expanded, it fetches an authenticator secret and otpauth URL and
 * renders the URL as a QR image. Confirm sends a six-character code to enable 2FA, and Disable
 * turns 2FA off and forgets the loaded secret so the next expand fetches a new one. The Show* and
 * Can* flags are computed from IsLoading, IsTwoFaEnabled, IsSetupExpanded, IsBusy and
 * VerificationCode, and each of those setters raises changes for the flags that depend on it.
 * Status failures go to StatusError; setup, confirm and disable failures go to ErrorMessage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Obdavex.ApiManager;
using Caliburn.Micro;
using ZXing;
using ZXing.Common;
using System.Drawing;
using System.Drawing.Imaging;
using Obdavex.ViewModels.HomeStack.SettingsStack;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class TwoFaSetupOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;

        /// <summary>
        /// _setupLoaded becomes true only after a successful setup fetch, so a failed fetch is
        /// retried on the next expand. Disable resets it.
        /// </summary>
        private bool _setupLoaded = false;
        private bool _isLoading = false;
        private bool _isTwoFaEnabled = false;
        private bool _isSetupExpanded = false;
        private BitmapSource _qrCodeImage;
        private bool _isBusy = false;
        private string _secretKey = string.Empty;
        private string _otpauthUrl = string.Empty;
        private string _verificationCode = string.Empty;
        private string _errorMessage = string.Empty;
        private string _statusError = string.Empty;
        private string _successMessage = string.Empty;
        private string _configuredMethod = string.Empty;

        public TwoFaSetupOverlayViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        #region Properties

        /// <summary>
        /// Both the status load and the setup load set this flag. While it is true every badge and
        /// button flag is false, and the card shows a loader only if the setup section is expanded.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => ShowEnabledBadge);
                NotifyOfPropertyChange(() => ShowDisabledBadge);
                NotifyOfPropertyChange(() => ShowSetupButton);
                NotifyOfPropertyChange(() => ShowDisableButton);
                NotifyOfPropertyChange(() => ShowLoadingInCard);
                NotifyOfPropertyChange(() => ShowSetupContent);
            }
        }

        public bool IsTwoFaEnabled
        {
            get => _isTwoFaEnabled;
            set
            {
                _isTwoFaEnabled = value;
                NotifyOfPropertyChange(() => IsTwoFaEnabled);
                NotifyOfPropertyChange(() => ShowEnabledBadge);
                NotifyOfPropertyChange(() => ShowDisabledBadge);
                NotifyOfPropertyChange(() => ShowSetupButton);
                NotifyOfPropertyChange(() => ShowDisableButton);
                NotifyOfPropertyChange(() => ShowSetupContent);
            }
        }

        public bool IsSetupExpanded
        {
            get => _isSetupExpanded;
            set
            {
                _isSetupExpanded = value;
                NotifyOfPropertyChange(() => IsSetupExpanded);
                NotifyOfPropertyChange(() => ShowLoadingInCard);
                NotifyOfPropertyChange(() => ShowSetupContent);
            }
        }

        /// <summary>
        /// When not loading, exactly one badge and exactly one of the setup and disable buttons is
        /// visible. ShowSetupContent also requires the section to be open and 2FA to be off.
        /// </summary>
        public bool ShowEnabledBadge => !IsLoading && IsTwoFaEnabled;
        public bool ShowDisabledBadge => !IsLoading && !IsTwoFaEnabled;
        public bool ShowSetupButton => !IsLoading && !IsTwoFaEnabled;
        public bool ShowDisableButton => !IsLoading && IsTwoFaEnabled;
        public bool ShowLoadingInCard => IsLoading && IsSetupExpanded;
        public bool ShowSetupContent => !IsLoading && !IsTwoFaEnabled && IsSetupExpanded;

        public BitmapSource QrCodeImage
        {
            get => _qrCodeImage;
            set
            {
                _qrCodeImage = value;
                NotifyOfPropertyChange(() => QrCodeImage);
            }
        }

        public string SecretKey
        {
            get => _secretKey;
            set
            {
                _secretKey = value;
                NotifyOfPropertyChange(() => SecretKey);
            }
        }

        public string OtpauthUrl
        {
            get => _otpauthUrl;
            set
            {
                _otpauthUrl = value;
                NotifyOfPropertyChange(() => OtpauthUrl);
            }
        }

        public string VerificationCode
        {
            get => _verificationCode;
            set
            {
                _verificationCode = value;
                NotifyOfPropertyChange(() => VerificationCode);
                NotifyOfPropertyChange(() => CanConfirm);
                // Every edit clears the inline error. Confirm and Disable both rely on this when
                // they empty the code.
                ErrorMessage = string.Empty;
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
                NotifyOfPropertyChange(() => CanConfirm);
                NotifyOfPropertyChange(() => CanDisable);
            }
        }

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

        public string StatusError
        {
            get => _statusError;
            set
            {
                _statusError = value;
                NotifyOfPropertyChange(() => StatusError);
                NotifyOfPropertyChange(() => HasStatusError);
            }
        }

        public bool HasStatusError => !string.IsNullOrEmpty(StatusError);

        public string SuccessMessage
        {
            get => _successMessage;
            set
            {
                _successMessage = value;
                NotifyOfPropertyChange(() => SuccessMessage);
                NotifyOfPropertyChange(() => HasSuccess);
            }
        }

        public string ConfiguredMethod
        {
            get => _configuredMethod;
            set
            {
                _configuredMethod = value;
                NotifyOfPropertyChange(() => ConfiguredMethod);
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
        /// <summary>
        /// Only the length is checked, so "123456" and "12a456" both enable Confirm; the server's
        /// reply decides whether the code is accepted.
        /// </summary>
        public bool CanConfirm => !IsBusy && VerificationCode.Length == 6;
        public bool CanDisable => !IsBusy;

        #endregion

        /// <summary>
        /// The view load continues while LoadStatus runs, and LoadStatus catches its own
        /// exceptions.
        /// </summary>
        protected override async void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            await LoadStatus();
        }

        public async Task LoadAsync()
        {
            await LoadStatus();
        }

        /// <summary>
        /// Toggles the setup section open/closed.
        /// </summary>
        public void ToggleSetup()
        {
            // Expanding before a successful setup fetch starts LoadSetupAsync without awaiting it.
            // Reopening after a successful fetch does not fetch again.
            IsSetupExpanded = !IsSetupExpanded;
            if (IsSetupExpanded && !_setupLoaded)
                LoadSetupAsync();
        }

        private async Task LoadStatus()
        {
            IsLoading = true;
            StatusError = string.Empty;
            try
            {
                var resp = await VaultApiCalls.TwoFaGetStatusAsync();
                if (resp == null || !resp.Success)
                {
                    // On failure, IsTwoFaEnabled and ConfiguredMethod keep their previous values
                    // and the server's message is shown when one is present.
                    StatusError = resp?.Message ?? "Failed to load 2FA status.";
                    return;
                }

                var data = resp.Data;
                // A missing data block counts as disabled. The method falls back from
                // ConfiguredMethod to Setting.Method, then to "Authenticator".
                IsTwoFaEnabled = data?.Enabled ?? false;
                ConfiguredMethod = data?.ConfiguredMethod ?? data?.Setting?.Method ?? "Authenticator";
            }
            catch (Exception ex)
            {
                StatusError = "Error: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadSetupAsync()
        {
            // Because this reuses IsLoading, the status badges and buttons are also hidden while
            // the setup loads.
            IsLoading = true;
            try
            {
                var resp = await VaultApiCalls.TwoFaSetupAuthenticatorAsync();
                if (resp == null || !resp.Success || resp.Data == null)
                {
                    ErrorMessage = resp?.Message ?? "Failed to load authenticator setup.";
                    return;
                }

                SecretKey = resp.Data.Secret ?? string.Empty;
                OtpauthUrl = resp.Data.OtpauthUrl ?? string.Empty;

                // No QR image is produced for an empty URL. GenerateQrCode returns null on any
                // failure, which also leaves the image empty.
                if (!string.IsNullOrEmpty(OtpauthUrl))
                    QrCodeImage = GenerateQrCode(OtpauthUrl);

                _setupLoaded = true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Error loading setup: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        public void OpenInAuthenticatorApp()
        {
            if (!string.IsNullOrEmpty(OtpauthUrl))
            {
                // The otpauth URL is shell-executed so whatever is registered for that scheme can
                // open it. Any failure to start, such as having no handler, is ignored.
                try { Process.Start(new ProcessStartInfo(OtpauthUrl) { UseShellExecute = true }); } catch { }
            }
        }

        /// <summary>
        /// Confirms the 6-digit TOTP code from the authenticator app to enable 2FA.
        /// </summary>
        public async void Confirm()
        {
            if (!CanConfirm) return;

            // The code is copied before the field is cleared, so the input empties at once and
            // Confirm stays disabled while the request runs.
            string code = VerificationCode;
            VerificationCode = string.Empty;
            ErrorMessage = string.Empty;
            IsBusy = true;

            try
            {
                var result = await VaultApiCalls.TwoFaConfirmAuthenticatorAsync(code);

                if (result == null || !result.Success)
                {
                    ErrorMessage = result?.Message ?? "Invalid verification code.";
                    return;
                }

                // Success collapses the setup section and switches the badges to enabled. The
                // loaded secret is kept, but ShowSetupContent is false while 2FA is on.
                SuccessMessage = "Two-factor authentication enabled!";
                IsTwoFaEnabled = true;
                IsSetupExpanded = false;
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

        /// <summary>
        /// Disables 2FA and resets all setup state.
        /// </summary>
        public async void Disable()
        {
            if (!CanDisable) return;
            ErrorMessage = string.Empty;
            IsBusy = true;

            try
            {
                var result = await VaultApiCalls.TwoFaDisableAsync();

                if (result == null || !result.Success)
                {
                    ErrorMessage = result?.Message ?? "Failed to disable 2FA.";
                    return;
                }

                SuccessMessage = "Two-factor authentication disabled.";
                IsTwoFaEnabled = false;
                // Forgetting the secret, URL and image makes the next ToggleSetup fetch a fresh
                // setup.
                _setupLoaded = false;
                QrCodeImage = null;
                SecretKey = string.Empty;
                OtpauthUrl = string.Empty;
                VerificationCode = string.Empty;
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

        /// <summary>
        /// Closes this overlay and opens the password change panel.
        /// </summary>
        public void OpenChangeMasterPassword()
        {
            // Hides this overlay first, then opens the change-password panel in account-password
            // mode.
            _homeViewModel.HideOverlay();
            _homeViewModel.OpenChangeMasterPasswordPanel(PasswordChangeMode.AccountPassword);
        }

        public void Close()
        {
            _homeViewModel.HideOverlay();
        }

        /// <summary>
        /// Generates a QR code bitmap image from the given text.
        /// </summary>
        private BitmapSource GenerateQrCode(string url)
        {
            // Writes a 160 by 160 QR code with margin 1 as raw pixels, copies them into a GDI+
            // bitmap, encodes that as PNG in memory and loads the PNG into a WPF BitmapImage.
            // OnLoad caching reads the whole stream during EndInit, so the image outlives the
            // disposed MemoryStream, and Freeze lets other threads use it. Any exception returns
            // null.
            try
            {
                var writer = new BarcodeWriterPixelData
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new EncodingOptions { Height = 160, Width = 160, Margin = 1 }
                };

                var pixelData = writer.Write(url);
                // The pixel data is BGRA, the byte layout of Format32bppArgb.
                Bitmap bitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppArgb);
                var bits = bitmap.LockBits(new Rectangle(0, 0, pixelData.Width, pixelData.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                System.Runtime.InteropServices.Marshal.Copy(pixelData.Pixels, 0, bits.Scan0, pixelData.Pixels.Length);
                bitmap.UnlockBits(bits);
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, ImageFormat.Png);
                    memory.Position = 0;

                    BitmapImage bmpImage = new BitmapImage();
                    bmpImage.BeginInit();
                    bmpImage.StreamSource = memory;
                    bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                    bmpImage.EndInit();
                    bmpImage.Freeze();

                    return bmpImage;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
