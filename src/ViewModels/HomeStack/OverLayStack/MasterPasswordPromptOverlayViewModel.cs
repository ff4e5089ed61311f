/*
 * Holds the view models for the vault's master-password and export overlays and for the
 * import/export result cards. MasterPasswordPromptOverlayViewModel checks a typed master password
 * through a replaceable verifier and runs a success callback once. ExportItemsOverlayViewModel
 * performs the same check as a first step, then takes a format and hands it upper-cased to its
 * export callback. Both verify by fetching key-derivation data from the server and unlocking the
 * vault locally with the signed-in username and the password. The result overlays share one base
 * class whose virtual texts the export variant overrides.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obdavex.ApiManager;
using Caliburn.Micro;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class MasterPasswordPromptOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly Action _onSuccess;
        private readonly Func<string, Task<bool>> _verifyPassword;
        /// <summary>
        /// _cancelled is set only by CancelVerification, and _completed only after a successful
        /// check. Neither is ever reset, so after either one every further ContinueAsync call
        /// returns immediately.
        /// </summary>
        private bool _cancelled;
        private bool _completed;

        /// <summary>
        /// Initializes a new instance of the MasterPasswordPromptOverlayViewModel class.
        /// </summary>
        /// <param name="homeViewModel">HomeViewModel instance containing the overlay.</param>
        /// <param name="onSuccess">Action executed when the entered password is verified.</param>
        /// <param name="forExport">True when the prompt is for exporting items (changes title).</param>
        public MasterPasswordPromptOverlayViewModel(HomeViewModel homeViewModel, Action onSuccess, bool forExport = false)
            : this(homeViewModel, onSuccess, forExport, VerifyPasswordAsync)
        {
        }

        /// <summary>
        /// These are the only values SelectedExportFormat accepts. Its setter compares them with
        /// Array.IndexOf, which is case-sensitive, so "json" is rejected here.
        /// </summary>
        public string[] ExportFormats { get; } = { "JSON", "CSV", "TXT", "ZIP" };

        private string _selectedExportFormat = "JSON";

        private bool _showPassword;
        private bool _isBusy;
        private string _password = string.Empty;
        private string _errorMessage = string.Empty;
        private string _errorTitle = string.Empty;
        private string _errorSubtitle = string.Empty;

        /// <summary>
        /// Initializes a new instance of the MasterPasswordPromptOverlayViewModel class.
        /// </summary>
        /// <param name="homeViewModel">HomeViewModel instance containing the overlay.</param>
        /// <param name="onSuccess">Action executed when the entered master password is verified.</param>
        /// <param name="forExport">True when the prompt is for exporting items (changes title)</param>
        internal MasterPasswordPromptOverlayViewModel(
            HomeViewModel homeViewModel,
            Action onSuccess,
            bool forExport,
            Func<string, Task<bool>> verifyPassword)
        {
            _homeViewModel = homeViewModel;
            _onSuccess = onSuccess;
            IsExportPrompt = forExport;
            // A null verifier fails construction rather than the first Continue. The public
            // constructor always passes VerifyPasswordAsync; this internal one lets code in the
            // same assembly supply a different check.
            _verifyPassword = verifyPassword ?? throw new ArgumentNullException(nameof(verifyPassword));
        }

        public bool IsExportPrompt { get; }

        public string PromptTitle => IsExportPrompt ? "Export vault items" : "Enter Master Password to get recovery Code";

        public string SelectedExportFormat
        {
            get => _selectedExportFormat;
            set
            {
                // Values that are not in ExportFormats, and any value set while a check is
                // running, are ignored. The field then keeps its old value and no change is
                // raised.
                if (IsBusy || Array.IndexOf(ExportFormats, value) < 0)
                    return;
                _selectedExportFormat = value;
                NotifyOfPropertyChange(() => SelectedExportFormat);
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                NotifyOfPropertyChange(() => Password);
                // Every edit clears a shown error, so a wrong-password message disappears as soon
                // as the user types. Clearing the password on success or cancel clears it as well.
                ClearInlineError();
            }
        }

        public bool ShowPassword
        {
            get => _showPassword;
            set
            {
                _showPassword = value;
                NotifyOfPropertyChange(() => ShowPassword);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(() => ErrorMessage);
            }
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set
            {
                _errorTitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorTitle);
                // HasError depends only on ErrorTitle, so only this setter raises its change.
                // Setting ErrorSubtitle or ErrorMessage alone does not make HasError true.
                NotifyOfPropertyChange(() => HasError);
            }
        }

        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            set
            {
                _errorSubtitle = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorSubtitle);
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorTitle);


        /// <summary>
        /// Toggles visibility of the password text.
        /// </summary>
        public void TogglePassword()
        {
            ShowPassword = !ShowPassword;
        }

        /// <summary>
        /// Closes the overlay without executing the success action.
        /// </summary>
        public void Cancel()
        {
            CancelVerification();
            _homeViewModel?.HideOverlay();
        }

        internal void CancelVerification()
        {
            // The flag is set before the password is cleared. A verification still awaiting in
            // ContinueAsync sees it when it resumes and returns without running the success
            // action.
            _cancelled = true;
            Password = string.Empty;
        }

        /// <summary>
        /// The identity passed to the unlock is the live session username, then the saved username,
        /// then an empty string. A null, unsuccessful or data-less server reply throws, and
        /// ContinueAsync shows that as "Something went wrong" with this message. Otherwise
        /// VaultCrypto.UnlockVault's boolean result decides whether the password was right.
        /// </summary>
        private static async Task<bool> VerifyPasswordAsync(string password)
        {
            // Match the account password used by register/login flow:
            // AuthSession.CurrentSubscriber.Username at runtime, with saved
            // username as a fallback for older logged-in sessions.
            string email = AuthSession.CurrentSubscriber?.Username
                           ?? Properties.Settings.Default.Username
                           ?? string.Empty;

            // Fetch fresh KDF salts from server
            VaultUnlockResponse response = await VaultApiCalls.VaultUnlockAsync();
            if (response == null || !response.Success || response.Data == null)
                throw new InvalidOperationException("Failed to connect to vault. Please try again.");

            return VaultCrypto.UnlockVault(email, password, response.Data);
        }

        /// <summary>
        /// Verifies the password and executes the success workflow.
        /// </summary>
        public async void Continue()
        {
            // Returns to the caller at the first await. Callers that need to know when the check
            // has finished await ContinueAsync instead.
            await ContinueAsync();
        }

        public async Task ContinueAsync()
        {
            // Calls are ignored while a check runs, after cancellation, or after success. Repeated
            // clicks therefore cannot start a second verification or run _onSuccess twice.
            if (IsBusy || _cancelled || _completed) return;

            // Blank or whitespace-only input is rejected before any server call. For example, "
            // " shows the required-password error and IsBusy stays false.
            if (string.IsNullOrWhiteSpace(Password))
            {
                ShowInlineError("Master password is required", "Enter your master password to continue.");
                return;
            }

            ClearInlineError();
            IsBusy = true;

            try
            {
                bool verified = await _verifyPassword(Password);
                // Cancel may have been pressed during the await. The result is then dropped,
                // because Cancel has already hidden the overlay.
                if (_cancelled) return;

                if (!verified)
                {
                    ShowInlineError("Incorrect master password", "Enter your current master password again to continue.");
                    return;
                }

                // _completed is set before the overlay is hidden and the callback runs, so a
                // Continue triggered during _onSuccess returns at the guard. _onSuccess runs
                // inside the try, so an exception it throws is caught below and shown as an inline
                // error.
                _completed = true;
                Password = string.Empty;
                _homeViewModel?.HideOverlay();
                _onSuccess?.Invoke();
            }
            catch (Exception ex)
            {
                ShowInlineError("Something went wrong", ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns for a cancelled check or a wrong
                // password, so the prompt does not stay busy.
                IsBusy = false;
            }
        }

        /// <summary>
        /// ErrorMessage copies the subtitle, so a view bound to the single message and a view bound
        /// to the title/subtitle pair show the same error.
        /// </summary>
        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle = title;
            ErrorSubtitle = subtitle;
            ErrorMessage = subtitle;
        }

        private void ClearInlineError()
        {
            // Skips the three change notifications when no error is shown, which is the usual case
            // while typing.
            if (!HasError && string.IsNullOrEmpty(ErrorMessage))
                return;

            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
            ErrorMessage = string.Empty;
        }
    }

    /// <summary>
    /// Runs a two-step flow. IsPasswordStep starts true; Continue verifies the password and
    /// switches to the format step; Export works only once that switch has happened. CloseOverlay
    /// sets _closed permanently, which turns both steps into no-ops afterwards.
    /// </summary>
    public sealed class ExportItemsOverlayViewModel : Screen
    {
        /// <summary>
        /// These lower-case names are checked with a case-sensitive Array.IndexOf in Export. The
        /// setter accepts any value, so an unlisted or null selection is caught only there.
        /// </summary>
        public string[] ExportFormats { get; } = { "csv", "json", "txt", "zip" };
        private string _selectedExportFormat = "json";

        private readonly HomeViewModel _homeViewModel;
        private readonly Action<string> _onExport;
        private bool _closed;
        private bool _isBusy;
        private string _password = string.Empty;
        private bool _isPasswordStep = true;
        private string _errorTitle = string.Empty;
        private string _errorSubtitle = string.Empty;

        public ExportItemsOverlayViewModel(HomeViewModel homeViewModel, Action<string> onExport)
        {
            _homeViewModel = homeViewModel;
            _onExport = onExport;
        }

        public string SelectedExportFormat
        {
            get => _selectedExportFormat;
            set
            {
                _selectedExportFormat = value;
                NotifyOfPropertyChange(() => SelectedExportFormat);
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value ?? string.Empty;
                NotifyOfPropertyChange(() => Password);
                ClearError();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        public bool IsPasswordStep
        {
            get => _isPasswordStep;
            set
            {
                _isPasswordStep = value;
                NotifyOfPropertyChange(() => IsPasswordStep);
                NotifyOfPropertyChange(() => IsFormatStep);
            }
        }

        public bool IsFormatStep => !IsPasswordStep;

        public string ErrorTitle
        {
            get => _errorTitle;
            set
            {
                _errorTitle = value;
                NotifyOfPropertyChange(() => ErrorTitle);
                NotifyOfPropertyChange(() => HasError);
            }
        }

        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            set
            {
                _errorSubtitle = value;
                NotifyOfPropertyChange(() => ErrorSubtitle);
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorTitle);

        /// <summary>
        /// Step 1: verify the master password, then move to the format step.
        /// </summary>
        public async void Continue()
        {
            if (_closed || IsBusy || !IsPasswordStep)
                return;

            if (string.IsNullOrWhiteSpace(Password))
            {
                ShowError("Master password is required", "Enter your master password to continue.");
                return;
            }

            // IsBusy is set before the await, so a second Continue during the server call returns
            // at the guard.
            IsBusy = true;
            ClearError();

            try
            {
                // Must match the master password the vault was created with.
                string email = ApiManager.AuthSession.CurrentSubscriber?.Username
                               ?? Properties.Settings.Default.Username
                               ?? string.Empty;

                // Fetch fresh KDF salts from server, then derive the key locally.
                ApiManager.VaultUnlockResponse vaultResponse = await ApiManager.VaultApiCalls.VaultUnlockAsync();
                // The overlay may have been closed during the server call. The reply is then
                // dropped without showing any error.
                if (_closed) return;

                if (vaultResponse == null || !vaultResponse.Success || vaultResponse.Data == null)
                    throw new InvalidOperationException("Failed to connect to vault. Please try again.");

                var kdf = vaultResponse.Data;
                if (!VaultCrypto.UnlockVault(email, Password, kdf))
                {
                    ShowError("Incorrect master password", "Enter your current master password again to continue.");
                    return;
                }

                // On success the password is cleared and IsPasswordStep becomes false. That setter
                // also raises IsFormatStep, so the view switches to the format choice.
                Password = string.Empty;
                IsPasswordStep = false;
            }
            catch (Exception ex)
            {
                // Failures that arrive after the overlay has closed are not shown.
                if (!_closed) ShowError("Something went wrong", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Step 2: confirm the chosen format and start the export.
        /// </summary>
        public void Export()
        {
            if (_closed || IsBusy || IsPasswordStep)
                return;

            // A null selection, or an upper-case one such as "JSON", gives -1 here and shows the
            // choose-format error.
            if (Array.IndexOf(ExportFormats, SelectedExportFormat) < 0)
            {
                ShowError("Choose an export format", "Select CSV, JSON, TXT or ZIP.");
                return;
            }

            // For example, "csv" becomes "CSV". The format is read before CloseOverlay runs, and
            // the overlay is hidden before _onExport is invoked.
            string format = SelectedExportFormat.ToUpperInvariant();
            CloseOverlay();
            _onExport?.Invoke(format);
        }

        public void Cancel()
        {
            CloseOverlay();
        }

        public void CloseOverlay()
        {
            // _closed is set first, so a Continue still awaiting the server returns without effect
            // when it resumes.
            _closed = true;
            Password = string.Empty;
            _homeViewModel?.HideOverlay();
        }

        private void ShowError(string title, string detail)
        {
            ErrorTitle = title;
            ErrorSubtitle = detail;
        }

        private void ClearError()
        {
            ErrorTitle = string.Empty;
            ErrorSubtitle = string.Empty;
        }
    }

    /// <summary>
    /// The count is fixed at construction. ImportedCountText gives "1 Item" for 1, and "0 Items" or
    /// "5 Items" for 0 or 5. The export subclass reuses the count and close behaviour and overrides
    /// the three virtual texts.
    /// </summary>
    public class ImportItemsSuccessOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;

        public ImportItemsSuccessOverlayViewModel(HomeViewModel homeViewModel, int importedCount)
        {
            _homeViewModel = homeViewModel;
            ImportedCount = importedCount;
        }

        /// <summary>
        /// Gets the number of vault items imported from the selected file.
        /// </summary>
        public int ImportedCount { get; }

        /// <summary>
        /// Gets the description text shown on the completion card.
        /// </summary>
        public string ImportedCountText => ImportedCount == 1 ? "1 Item" : ImportedCount + " Items";

        /// <summary>
        /// Gets the heading shown on the import complete overlay.
        /// </summary>
        public virtual string DialogTitle => "Import Files";

        /// <summary>
        /// Gets the confirmation title shown inside the completion card.
        /// </summary>
        public virtual string SuccessTitle => "Import successfully done";

        /// <summary>
        /// Gets the supporting message shown inside the completion card.
        /// </summary>
        public virtual string SuccessDetails => ImportedCountText;

        /// <summary>
        /// Closes the import completion overlay.
        /// </summary>
        public void CloseOverlay()
        {
            _homeViewModel?.HideOverlay();
        }
    }

    /// <summary>
    /// SuccessDetails renders a count of 3 with a path as "3 items saved to:", a line break, then
    /// the path. A count of 1 drops the plural "s". A null path formats as an empty string.
    /// </summary>
    public sealed class ExportItemsSuccessOverlayViewModel : ImportItemsSuccessOverlayViewModel
    {
        private readonly string _path;

        public ExportItemsSuccessOverlayViewModel(
            HomeViewModel homeViewModel,
            int exportedCount,
            string path)
            : base(homeViewModel, exportedCount)
        {
            _path = path;
        }

        public override string DialogTitle => "Export Items";

        public override string SuccessTitle => "Export complete";

        public override string SuccessDetails =>
            string.Format(
                "{0} item{1} saved to:\n{2}",
                ImportedCount,
                ImportedCount == 1 ? "" : "s",
                _path);
    }
}
