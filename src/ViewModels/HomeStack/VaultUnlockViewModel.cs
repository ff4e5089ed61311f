/*
 * Drives the vault unlock dialog as a state machine. DialogState picks the visible panel, moving
 * from a loading check through master-password entry, recovery and new-password creation into
 * first-use onboarding. OnViewLoaded, EnsureChecked, ResetForLockedEntry and
 * PrepareForImmediateMasterPasswordPrompt choose the starting state from saved settings and server
 * calls. ContinueMaster, ContinueRecover and ContinueSetNew pass user input to the vault API and
 * crypto helpers, and CompleteUnlockFlowAsync then either raises VaultUnlocked or shows
 * onboarding. Most async paths capture _unlockAttemptVersion and the current username first and
 * drop their result if either has changed. Busy, status and inline-error state are shared by every
 * step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Properties;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// A Caliburn.Micro Screen. Its view-loaded hook starts the first vault check, and its Can*
    /// properties follow Caliburn's convention of guarding the action methods with matching names.
    /// </summary>
    public class VaultUnlockViewModel : Screen
    {
        private const bool ForceCreateMasterPasswordPreview = false;
        private const bool ForceOnboardingWelcomePreview = false;
        // ── State machine ────────────────────────────────────────
        public enum DialogState
        {
            /// <summary>
            /// Shown while CheckVaultAsync runs. ResetForLockedEntry also falls back to it when no
            /// remembered identity matches the username.
            /// </summary>
            Loading,
            MasterPassword,
            ForgotPassword,
            Recover,
            /// <summary>
            /// Reached when the recovery check fails or finds no code, or when the user says the
            /// code is lost. From here the vault can be deleted.
            /// </summary>
            NoRecoveryOptions,
            OnboardingWelcome,
            OnboardingTemplates,
            /// <summary>
            /// Serves both first-time vault creation and a recovery reset; _isRecoveryReset decides
            /// which texts and which ContinueSetNew branch apply.
            /// </summary>
            SetNew
        }

        /// <summary>
        /// Starts at Loading so the spinner shows until the first check decides where to go.
        /// </summary>
        private DialogState _state = DialogState.Loading;
        /// <summary>
        /// Set only after ContinueRecover validates a recovery code. It flips the SetNew titles and
        /// routes ContinueSetNew to the password-reset call instead of vault creation.
        /// </summary>
        private bool _isRecoveryReset;
        /// <summary>
        /// Snapshot of the recovery code taken at validation time, so later edits to RecoveryCode
        /// cannot change what ResetMasterPassword receives.
        /// </summary>
        private string _recoveryCodeRaw = string.Empty;
        private string _statusMessage = string.Empty;
        private string _errorTitle = string.Empty;
        private string _errorSubtitle = string.Empty;
        /// <summary>
        /// Username the last check ran for. EnsureCheckedCoreAsync compares it case-insensitively
        /// to notice an account switch.
        /// </summary>
        private string _lastCheckedIdentity = string.Empty;
        /// <summary>
        /// Server unlock material reused by ContinueMaster only when EncryptedVaultKey is
        /// non-blank. It is filled by the prefetch, by the CheckVaultAsync fallbacks, by
        /// ContinueMaster itself and by the existing-vault branch of ContinueSetNew.
        /// </summary>
        private VaultUnlockData _cachedUnlockData;

        public event VaultUnlockedHandler VaultUnlocked;
        public event VaultBackToVpnHandler BackToVpnRequested;
        /// <summary>
        /// Host-supplied save for the onboarding item. It returns whether the item was saved; when
        /// it is null, SaveOnboardingItem simply completes onboarding.
        /// </summary>
        public Func<VaultUnlockOnboardingCreateItemViewModel, Task<bool>> OnboardingSaveRequested { get; set; }
        /// <summary>
        /// When set, template selection is handed to this host, and a successful import refreshes
        /// it.
        /// </summary>
        public PasswordVaultViewModel HostPasswordVaultVm { get; set; }

        private bool _isBusy;
        private bool _isError;
        /// <summary>
        /// Makes CheckVaultAsync run once per identity. Only ResetForLockedEntry clears it again.
        /// </summary>
        private bool _hasChecked;
        /// <summary>
        /// True while an unlocked but empty vault is showing onboarding. It lets a later
        /// CheckVaultAsync resume onboarding instead of asking for the master password again.
        /// </summary>
        private bool _isPostUnlockOnboardingPending;
        /// <summary>
        /// Generation counter for checks and unlocks. Reset and prepare increment it, and any async
        /// path that captured an older value abandons its work.
        /// </summary>
        private int _unlockAttemptVersion;
        /// <summary>
        /// Generation counter for template selection. It is bumped per selection and by
        /// InvalidateOnboardingTemplateSelection, so a late template fetch cannot overwrite a newer
        /// choice.
        /// </summary>
        private int _onboardingTemplateSelectionVersion;
        /// <summary>
        /// The check currently in flight, shared so concurrent EnsureCheckedAsync callers await one
        /// run instead of starting another.
        /// </summary>
        private Task _ensureCheckedTask;
        private VaultUnlockOnboardingWelcomeViewModel _onboardingWelcomeVm;
        private VaultUnlockOnboardingTemplatesViewModel _onboardingTemplatesVm;
        private VaultUnlockOnboardingCreateItemViewModel _onboardingCreateItemVm;

        public VaultUnlockViewModel()
        {
            _onboardingWelcomeVm = new VaultUnlockOnboardingWelcomeViewModel();
            _onboardingCreateItemVm = new VaultUnlockOnboardingCreateItemViewModel();

            // The templates view model calls HandleOnboardingTemplateSelected whenever a tile is
            // chosen; this callback is how selections come back here.
            _onboardingTemplatesVm = new VaultUnlockOnboardingTemplatesViewModel(HandleOnboardingTemplateSelected);
        }

        // ── Properties ───────────────────────────────────────────

        public DialogState State
        {
            get => _state;
            // The equality guard skips every side effect on a repeated value. Each real transition
            // clears the status line and the inline error, so callers set State first and show
            // errors afterwards (see CheckVaultAsync).
            private set
            {
                if (_state == value) return;
                _state = value;
                NotifyOfPropertyChange(() => State);
                NotifyOfPropertyChange(() => ShowLoading);
                NotifyOfPropertyChange(() => ShowMasterPassword);
                NotifyOfPropertyChange(() => ShowForgotPassword);
                NotifyOfPropertyChange(() => ShowRecover);
                NotifyOfPropertyChange(() => ShowNoRecoveryOptions);
                NotifyOfPropertyChange(() => ShowOnboardingWelcome);
                NotifyOfPropertyChange(() => ShowOnboardingTemplates);
                NotifyOfPropertyChange(() => ShowSetNew);
                StatusMessage = string.Empty;
                IsError = false;
                ClearInlineError();
                // Entering the welcome panel starts loading templates without awaiting, so the
                // templates panel is filled before the user reaches it.
                if (value == DialogState.OnboardingWelcome) _onboardingTemplatesVm.LoadAsync();
            }
        }

        /// <summary>
        /// Each flag compares _state with one value, so at most one panel is visible at a time.
        /// </summary>
        public bool ShowLoading        => _state == DialogState.Loading;
        public bool ShowMasterPassword  => _state == DialogState.MasterPassword;
        public bool ShowForgotPassword  => _state == DialogState.ForgotPassword;
        public bool ShowRecover         => _state == DialogState.Recover;
        public bool ShowNoRecoveryOptions => _state == DialogState.NoRecoveryOptions;
        public bool ShowOnboardingWelcome => _state == DialogState.OnboardingWelcome;
        public bool ShowOnboardingTemplates => _state == DialogState.OnboardingTemplates;
        public bool ShowSetNew          => _state == DialogState.SetNew;

        public bool IsRecoveryResetFlow => _isRecoveryReset;
        /// <summary>
        /// Hidden during a recovery reset and whenever the saved username is blank.
        /// </summary>
        public bool ShowSetNewSignedInAs => !_isRecoveryReset && !string.IsNullOrWhiteSpace(VaultIdentity);
        public string SetNewTitle => _isRecoveryReset ? "Set new\nMaster Password" : "Create new\nMaster Password";
        public string SetNewInfoText => _isRecoveryReset
            ? "Choose a new master password to secure and decrypt your Vault again."
            : "Your Master Password is used to decrypt your Vault";
        public string SignedInAsText => VaultIdentity;
        public string SetNewPrimaryButtonText => _isRecoveryReset ? "Reset Master Password" : "Create Master Password";
        /// <summary>
        /// Counts raw characters: "Abcdefg1!" (9) passes and "Abcdef1!" (8) fails. A null or
        /// whitespace-only value fails.
        /// </summary>
        public bool HasMinPasswordLength => !string.IsNullOrWhiteSpace(_newPassword) && _newPassword.Length >= 9;
        /// <summary>
        /// Ordinal comparison, so "Secret1!x" and "secret1!x" do not count as a match.
        /// </summary>
        public bool HasPasswordConfirmation => !string.IsNullOrWhiteSpace(_newPassword) && !string.IsNullOrWhiteSpace(_confirmPassword) && string.Equals(_newPassword, _confirmPassword, StringComparison.Ordinal);
        /// <summary>
        /// Recognises the errors raised by SetNew validation by their exact titles. Live validation
        /// can then clear only its own errors and leave server errors such as "Couldn't create your
        /// vault". The titles must stay identical to those passed to ShowInlineError below and in
        /// ContinueSetNew.
        /// </summary>
        private bool HasSetNewValidationError =>
            string.Equals(_errorTitle, "Master password is too short", StringComparison.Ordinal) ||
            string.Equals(_errorTitle, "Master password pattern is too weak", StringComparison.Ordinal) ||
            string.Equals(_errorTitle, "Passwords do not match", StringComparison.Ordinal) ||
            string.Equals(_errorTitle, "Master password is required", StringComparison.Ordinal);

        /// <summary>
        /// Live validation run on every change to the new or confirm password, showing only the
        /// first failure. For example, "abc" is too short, "abcdefghi" has a weak pattern, and
        /// "Abcdefg1!" confirmed as "Abcdefg1" is a mismatch.
        /// </summary>
        private void ValidateSetNewPasswordFields()
        {
            // Skipped while busy or outside SetNew, so programmatic clears of the fields during
            // resets never raise errors.
            if (_isBusy || _state != DialogState.SetNew)
                return;

            if (!string.IsNullOrWhiteSpace(_newPassword) && !HasMinPasswordLength)
            {
                ShowInlineError("Master password is too short", "Use at least 9 characters for your master password.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(_newPassword) && !HasStrongPasswordPattern)
            {
                ShowInlineError("Master password pattern is too weak", "Use uppercase, lowercase, number, and symbol in your master password.");
                return;
            }

            // A mismatch is reported only once the confirmation field has content, so typing the
            // first field alone shows no mismatch.
            bool confirmationStarted = !string.IsNullOrWhiteSpace(_newPassword) || !string.IsNullOrWhiteSpace(_confirmPassword);
            if (confirmationStarted && !string.IsNullOrWhiteSpace(_confirmPassword) && !string.Equals(_newPassword, _confirmPassword, StringComparison.Ordinal))
            {
                ShowInlineError("Passwords do not match", "Make sure the new master password and confirmation match.");
                return;
            }

            // All checks passed. Remove a stale validation error but keep any unrelated one.
            if (HasSetNewValidationError)
                ClearInlineError();
        }

        public VaultUnlockOnboardingWelcomeViewModel OnboardingWelcomeVm => _onboardingWelcomeVm;
        public VaultUnlockOnboardingTemplatesViewModel OnboardingTemplatesVm => _onboardingTemplatesVm;
        public VaultUnlockOnboardingCreateItemViewModel OnboardingCreateItemVm => _onboardingCreateItemVm;

        public bool IsBusy
        {
            get => _isBusy;
            // No equality guard. Every assignment re-raises all the Can* guards so buttons enable
            // or disable together.
            private set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
                NotifyOfPropertyChange(() => IsNotBusy);
                NotifyOfPropertyChange(() => CanContinueMaster);
                NotifyOfPropertyChange(() => CanAttemptContinueMaster);
                NotifyOfPropertyChange(() => CanContinueRecover);
                NotifyOfPropertyChange(() => CanContinueSetNew);
                NotifyOfPropertyChange(() => CanAttemptContinueSetNew);
            }
        }

        public bool IsNotBusy => !_isBusy;

        public string StatusMessage
        {
            get => _statusMessage;
            // HasStatus is raised alongside because it derives from the message.
            set { _statusMessage = value; NotifyOfPropertyChange(() => StatusMessage); NotifyOfPropertyChange(() => HasStatus); }
        }

        public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

        public bool IsError
        {
            get => _isError;
            set { _isError = value; NotifyOfPropertyChange(() => IsError); }
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set { _errorTitle = value; NotifyOfPropertyChange(() => ErrorTitle); NotifyOfPropertyChange(() => HasInlineError); }
        }

        public string ErrorSubtitle
        {
            get => _errorSubtitle;
            set { _errorSubtitle = value; NotifyOfPropertyChange(() => ErrorSubtitle); }
        }

        /// <summary>
        /// Driven by the title alone; a subtitle without a title shows no inline error.
        /// </summary>
        public bool HasInlineError => !string.IsNullOrWhiteSpace(_errorTitle);

        /// <summary>
        /// Trimmed username from application settings, with null treated as empty. It is the
        /// identity key compared throughout the class.
        /// </summary>
        private string VaultIdentity
        {
            get
            {
                string username = (Settings.Default.Username ?? string.Empty).Trim();
                return string.IsNullOrEmpty(username) ? string.Empty : username;
            }
        }

        // ── Lifecycle ────────────────────────────────────────────

        protected override async void OnViewLoaded(object view)
        {
            // Without a WPF dispatcher (for example, no running Application) the check runs
            // inline. Otherwise it is queued at Loaded priority so it starts after the view has
            // laid out.
            base.OnViewLoaded(view);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                await EnsureCheckedAsync();
                return;
            }

            // The queued check's task is discarded, so this method returns without waiting for the
            // check.
            dispatcher.BeginInvoke(new Action(() =>
            {
                _ = EnsureCheckedAsync();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Same scheduling as OnViewLoaded, for callers that open the dialog outside the view
        /// lifecycle.
        /// </summary>
        public async void EnsureChecked()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                await EnsureCheckedAsync();
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                _ = EnsureCheckedAsync();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Bumping the version invalidates any in-flight check or unlock. Clearing
        /// _ensureCheckedTask and _hasChecked lets the next EnsureChecked start a fresh check.
        /// </summary>
        public void ResetForLockedEntry()
        {
            _unlockAttemptVersion++;
            IsBusy = false;
            _ensureCheckedTask = null;
            _hasChecked = false;
            _lastCheckedIdentity = string.Empty;
            _cachedUnlockData = null;
            _isRecoveryReset = false;
            _isPostUnlockOnboardingPending = false;
            _recoveryCodeRaw = string.Empty;

            // Assigned through the properties so bindings and guards refresh. These blanks trigger
            // no validation errors.
            MasterPassword = string.Empty;
            RecoveryCode = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            NotifySetNewPresentationChanged();

            // A matching remembered identity goes straight to the prompt. Otherwise the dialog
            // waits in Loading until a later check decides.
            State = HasLocalVaultIdentity() ? DialogState.MasterPassword : DialogState.Loading;
        }

        /// <summary>
        /// Lighter than ResetForLockedEntry: it keeps _hasChecked, the last identity and the cached
        /// unlock data, then warms the cache in the background. Without a remembered identity it
        /// falls back to a full check.
        /// </summary>
        public void PrepareForImmediateMasterPasswordPrompt()
        {
            if (!HasLocalVaultIdentity())
            {
                EnsureChecked();
                return;
            }

            _unlockAttemptVersion++;
            IsBusy = false;
            _isRecoveryReset = false;
            _isPostUnlockOnboardingPending = false;
            _recoveryCodeRaw = string.Empty;
            // State is set before the fields are cleared, so the SetNew validation in the setters
            // is already out of scope.
            State = DialogState.MasterPassword;
            MasterPassword = string.Empty;
            RecoveryCode = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            NotifySetNewPresentationChanged();
            _ = PrefetchCachedUnlockDataAsync();
        }

        private async Task EnsureCheckedAsync()
        {
            // A caller arriving mid-check joins the running task instead of starting a second one.
            if (_ensureCheckedTask != null && !_ensureCheckedTask.IsCompleted)
            {
                await _ensureCheckedTask;
                return;
            }

            _ensureCheckedTask = EnsureCheckedCoreAsync();
            await _ensureCheckedTask;
        }

        /// <summary>
        /// An account switch to a different non-empty username ("alice" to "Bob", but not "alice"
        /// to "ALICE") resets everything, which clears _hasChecked and forces a new check. A blank
        /// username never triggers the reset.
        /// </summary>
        private async Task EnsureCheckedCoreAsync()
        {
            string currentIdentity = VaultIdentity;
            if (!string.Equals(_lastCheckedIdentity, currentIdentity, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(currentIdentity))
            {
                _lastCheckedIdentity = currentIdentity;
                ResetForLockedEntry();
            }

            // After a reset the flag is false again, so the check below runs; otherwise a repeat
            // call for the same identity returns here.
            if (_hasChecked) return;
            _hasChecked = true;
            _lastCheckedIdentity = currentIdentity;
            await CheckVaultAsync();
        }

        // ── Helpers ──────────────────────────────────────────────

        private void SetStatus(string msg, bool error = false)
        {
            StatusMessage = msg;
            IsError = error;
            if (!error) ClearInlineError();
        }

        /// <summary>
        /// The subtitle is mirrored into the status line so status-based bindings show the same
        /// text.
        /// </summary>
        private void ShowInlineError(string title, string subtitle)
        {
            ErrorTitle    = title;
            ErrorSubtitle = subtitle;
            StatusMessage = subtitle; 
            IsError       = true;
        }

        private void ClearInlineError()
        {
            // Nothing to clear, so the status line is left untouched.
            if (string.IsNullOrEmpty(_errorTitle) && string.IsNullOrEmpty(_errorSubtitle)) return;
            // The subtitle ShowInlineError mirrored into the status line goes with it.
            if (_statusMessage == _errorSubtitle) StatusMessage = string.Empty;
            ErrorTitle    = string.Empty;
            ErrorSubtitle = string.Empty;
        }

        public void GoBackToVpn()
        {
            BackToVpnRequested?.Invoke();
        }

        /// <summary>
        /// The SetNew presentation properties read _isRecoveryReset and settings directly, so
        /// callers invoke this after changing that flag.
        /// </summary>
        internal void NotifySetNewPresentationChanged()
        {
            NotifyOfPropertyChange(() => IsRecoveryResetFlow);
            NotifyOfPropertyChange(() => ShowSetNewSignedInAs);
            NotifyOfPropertyChange(() => SetNewTitle);
            NotifyOfPropertyChange(() => SetNewInfoText);
            NotifyOfPropertyChange(() => SignedInAsText);
            NotifyOfPropertyChange(() => SetNewPrimaryButtonText);
            NotifyOfPropertyChange(() => HasMinPasswordLength);
            NotifyOfPropertyChange(() => HasPasswordConfirmation);
            NotifyOfPropertyChange(() => CanContinueSetNew);
        }

        internal bool HasPendingPostUnlockOnboarding() => _isPostUnlockOnboardingPending;

        /// <summary>
        /// Trimmed usernames are compared case-insensitively. A blank current username never
        /// matches, even when the session is unlocked.
        /// </summary>
        internal bool HasMatchingUnlockedSession()
        {
            string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
            string sessionIdentity = (VaultSession.IdentityUsername ?? string.Empty).Trim();
            return VaultSession.IsUnlocked
                   && !string.IsNullOrWhiteSpace(currentIdentity)
                   && string.Equals(currentIdentity, sessionIdentity, StringComparison.OrdinalIgnoreCase);
        }

        // ── Onboarding actions ───────────────────────────────────

        public async void OnboardingCardClicked(VaultUnlockOnboardingCardItemViewModel card)
        {
            // Only the "import" and "add" tags act; any other tag is ignored.
            if (card == null) return;

            if (card.ActionTag == "import")
            {
                string path = VaultImportExportService.ChooseImportFile();
                // A blank path from the chooser ends the action with no busy state or message.
                if (string.IsNullOrWhiteSpace(path)) return;

                IsBusy = true;
                try
                {
                    VaultImportResult result = await VaultImportExportService.ImportAsync(path);
                    // Onboarding completes only if at least one item came in. The message
                    // pluralises, so 1 gives "Imported 1 item." and 3 gives "Imported 3 items.".
                    if (result.Imported > 0)
                    {
                        if (HostPasswordVaultVm != null)
                            await HostPasswordVaultVm.RefreshAfterImportAsync();

                        MessageBox.Show($"Imported {result.Imported} item{(result.Imported == 1 ? "" : "s")}.",
                            "Import complete", MessageBoxButton.OK, MessageBoxImage.Information);
                        CompleteOnboarding();
                    }
                    else
                    {
                        // Shows the first reported import error, or a generic line if there is
                        // none.
                        MessageBox.Show(result.Errors.FirstOrDefault() ?? "No items were imported.",
                            "Import items", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Import items", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    // Busy clears whether the import succeeded, imported nothing or threw.
                    IsBusy = false;
                }
            }
            else if (card.ActionTag == "add")
            {
                GoToOnboardingTemplates();
            }
        }

        private async void HandleOnboardingTemplateSelected(VaultUnlockTemplateTileViewModel selectedTemplate)
        {
            // Each selection takes a new version number and is re-checked after every await; a
            // newer selection or an invalidation makes older handlers stop.
            int selectionVersion = ++_onboardingTemplateSelectionVersion;
            if (HostPasswordVaultVm != null)
            {
                // A null selection skips the inline editor but is still passed to the host.
                if (selectedTemplate != null)
                    _onboardingTemplatesVm.ShowInlineEditorForSelection();

                // The predicate lets the host tell whether this selection is still current during
                // its own async work.
                await HostPasswordVaultVm.PrepareOnboardingDrawerEditorAsync(
                    selectedTemplate,
                    () => selectionVersion == _onboardingTemplateSelectionVersion);

                if (selectionVersion != _onboardingTemplateSelectionVersion)
                    return;

                return;
            }

            // Because && binds tighter than ||, details count as missing when Template is null, or
            // when both Template.Fields and VaultItemType.Fields are empty. The tile must also be
            // a real template with a non-blank Uuid. A template with no Fields but three
            // VaultItemType fields is not missing.
            bool missingTemplateDetails = selectedTemplate != null
                                          && !selectedTemplate.IsBlankTemplateChoice
                                          && (selectedTemplate.Template == null
                                              || (selectedTemplate.Template.Fields == null
                                                  || selectedTemplate.Template.Fields.Count == 0)
                                                  && (selectedTemplate.Template.VaultItemType == null
                                                      || selectedTemplate.Template.VaultItemType.Fields == null
                                                      || selectedTemplate.Template.VaultItemType.Fields.Count == 0))
                                          && !string.IsNullOrWhiteSpace(selectedTemplate.Uuid);

            if (missingTemplateDetails)
            {
                try
                {
                    VaultTemplateDetailResponse response = await VaultApiCalls.VaultGetTemplateAsync(selectedTemplate.Uuid);
                    if (selectionVersion != _onboardingTemplateSelectionVersion)
                        return;

                    // An unsuccessful response leaves the original tile in use.
                    VaultTemplate detail = response != null && response.Success ? response.Data : null;
                    if (detail != null)
                    {
                        // Rebuilds the tile with the fetched detail while keeping its id, title,
                        // icon and category.
                        selectedTemplate = new VaultUnlockTemplateTileViewModel(
                            selectedTemplate.Uuid,
                            selectedTemplate.Title,
                            selectedTemplate.IconUrl,
                            selectedTemplate.CategoryName,
                            null,
                            detail);
                    }
                }
                catch
                {
                    // Fall through to the plain template choice if the detail refresh fails.
                }
            }

            // Checked again because the detail fetch may have been overtaken by a newer selection.
            if (selectionVersion != _onboardingTemplateSelectionVersion)
                return;

            _onboardingCreateItemVm.ApplyTemplateSelection(selectedTemplate);
            _onboardingTemplatesVm.ShowInlineEditorForSelection();
        }

        private void ContinueToCreateItemWithoutTemplate()
        {
            _onboardingTemplatesVm.ContinueWithoutTemplate();
        }

        /// <summary>
        /// True only when the username equals the identity saved after a successful unlock or
        /// creation (case-insensitive, both non-blank). Then the dialog can show the prompt without
        /// asking the server.
        /// </summary>
        private bool HasLocalVaultIdentity()
        {
            string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
            string rememberedIdentity = (Settings.Default.VaultIdentity ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(currentIdentity)
                   && !string.IsNullOrWhiteSpace(rememberedIdentity)
                   && string.Equals(currentIdentity, rememberedIdentity, StringComparison.OrdinalIgnoreCase);
        }

        private void RememberLocalVaultIdentity()
        {
            string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(currentIdentity)) return;
            // Save is skipped when the stored value already matches, avoiding repeated settings
            // writes.
            if (string.Equals(Settings.Default.VaultIdentity ?? string.Empty, currentIdentity, StringComparison.OrdinalIgnoreCase)) return;

            Settings.Default.VaultIdentity = currentIdentity;
            Settings.Default.Save();
        }

        private void LogVaultUnlockFailureActivity()
        {
            try
            {
                // The logging task is discarded, so the incorrect-password message does not wait
                // for it.
                _ = VaultApiCalls.VaultLogActivityAsync(new VaultLogActivityRequest
                {
                    Event = "vault_unlock_failed",
                    Description = "Vault unlock attempt failed",
                    Category = "vault",
                    Severity = "warning"
                });
            }
            catch (Exception)
            {
            }
        }

        private static bool HasAuthSessionToken()
        {
            return !string.IsNullOrWhiteSpace(AuthSession.AccessToken);
        }

        /// <summary>
        /// Substring match: "Request failed (401)" and "Unauthorized" both return true, while null
        /// or blank returns false.
        /// </summary>
        private static bool IsUnauthorizedMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            return message.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                   || message.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Polls up to 120 times at 250 ms, about 30 seconds, and returns silently on timeout, so
        /// callers must recheck HasAuthSessionToken.
        /// </summary>
        private static async Task WaitForAuthSessionAsync()
        {
            if (HasAuthSessionToken())
                return;

            for (int attempt = 0; attempt < 120; attempt++)
            {
                await Task.Delay(250);

                if (HasAuthSessionToken())
                    return;
            }
        }


        /// <summary>
        /// Warms _cachedUnlockData so ContinueMaster can skip a network call. It stores the result
        /// only if the attempt and identity are still current, and it does nothing when a key is
        /// already cached.
        /// </summary>
        private async Task PrefetchCachedUnlockDataAsync()
        {
            int attemptVersion = _unlockAttemptVersion;
            string identity = VaultIdentity;

            try
            {
                await WaitForAuthSessionAsync();
                if (!IsCurrentVaultCheck(attemptVersion, identity))
                    return;

                if (_cachedUnlockData != null && !string.IsNullOrWhiteSpace(_cachedUnlockData.EncryptedVaultKey))
                    return;

                VaultUnlockResponse unlockResp = await VaultApiCalls.VaultUnlockAsync();
                if (!IsCurrentVaultCheck(attemptVersion, identity))
                    return;

                if (unlockResp != null && unlockResp.Success && unlockResp.Data != null)
                    _cachedUnlockData = unlockResp.Data;
            }
            catch (Exception)
            {
                // Best-effort cache only. The normal unlock flow will fetch fresh data if this fails.
            }
        }

        private async Task CheckVaultAsync()
        {
            // Captured before any await so each later step can tell whether a reset or account
            // switch overtook this check.
            int attemptVersion = _unlockAttemptVersion;
            string identity = VaultIdentity;
            IsBusy = true;
            State = DialogState.Loading;

            try
            {
                // An already-unlocked session with onboarding pending resumes the post-unlock flow
                // instead of prompting again.
                if (HasMatchingUnlockedSession() && _isPostUnlockOnboardingPending)
                {
                    await CompleteUnlockFlowAsync();
                    return;
                }

                bool hasVault = false;
                bool determinedNoVault = false;
                bool hasLocalVaultIdentity = HasLocalVaultIdentity();

                // A remembered identity goes straight to the prompt without waiting for the auth
                // session; the finally block still clears busy.
                if (hasLocalVaultIdentity)
                {
                    State = DialogState.MasterPassword;
                    _ = PrefetchCachedUnlockDataAsync();
                    return;
                }

                await WaitForAuthSessionAsync();
                if (!IsCurrentVaultCheck(attemptVersion, identity))
                    return;

                // The 30-second wait ended without a token, so the server cannot be asked.
                if (!HasAuthSessionToken())
                {
                    State = DialogState.MasterPassword;
                    ShowInlineError("Couldn't check your vault", "Your account session is still loading. Please try again.");
                    return;
                }

                VaultCheckResponse resp = await VaultApiCalls.VaultCheckAsync();
                if (!IsCurrentVaultCheck(attemptVersion, identity))
                    return;
                if (resp != null && resp.Success && resp.Data != null)
                {
                    // Either flag from the check endpoint counts as an existing vault.
                    hasVault = resp.Data.HasVault || resp.Data.Exists;
                    determinedNoVault = !hasVault;
                }

                if (!hasVault)
                {
                    // Fallback: try kdf-params endpoint
                    VaultKdfParamsResponse kdfResp = await VaultApiCalls.VaultGetKdfParamsAsync();
                    if (!IsCurrentVaultCheck(attemptVersion, identity))
                        return;
                    if (kdfResp != null && kdfResp.Success && kdfResp.Data != null)
                    {
                        // A non-blank salt counts as an existing vault.
                        hasVault = !string.IsNullOrWhiteSpace(kdfResp.Data.KdfSalt);
                        determinedNoVault = determinedNoVault || !hasVault;
                        if (hasVault)
                        {
                            // This cache has no EncryptedVaultKey, so ContinueMaster will still
                            // call VaultUnlockAsync before decrypting.
                            _cachedUnlockData = new VaultUnlockData
                            {
                                VaultUuid      = kdfResp.Data.VaultUuid,
                                KdfSalt        = kdfResp.Data.KdfSalt,
                                KdfMemory      = kdfResp.Data.KdfMemory,
                                KdfIterations  = kdfResp.Data.KdfIterations,
                                KdfParallelism = kdfResp.Data.KdfParallelism,
                                PasswordHint   = kdfResp.Data.PasswordHint
                            };
                        }
                    }
                }

                if (!hasVault)
                {
                    // Final fallback: vault/unlock returns kdfSalt if vault exists
                    VaultUnlockResponse unlockResp = await VaultApiCalls.VaultUnlockAsync();
                    if (!IsCurrentVaultCheck(attemptVersion, identity))
                        return;
                    if (unlockResp != null && unlockResp.Success && unlockResp.Data != null)
                    {
                        // Any one of key, salt or vault id is enough to treat the vault as
                        // existing.
                        hasVault = !string.IsNullOrWhiteSpace(unlockResp.Data.EncryptedVaultKey)
                                   || !string.IsNullOrWhiteSpace(unlockResp.Data.KdfSalt)
                                   || !string.IsNullOrWhiteSpace(unlockResp.Data.VaultUuid);
                        if (hasVault)
                        {
                            _cachedUnlockData = unlockResp.Data;
                        }
                    }
                }

                // The remembered identity is read again after the awaits before the user is sent
                // to creation.
                if (!hasVault && HasLocalVaultIdentity())
                    hasVault = true;

                bool shouldPreferExistingVaultState = HasLocalVaultIdentity()
                    && (!HasAuthSessionToken() || (resp != null && IsUnauthorizedMessage(resp.Message)));

                // Only the first check endpoint decides reliability; the fallbacks cannot confirm
                // that no vault exists.
                bool hasReliableVaultCheck = resp != null && resp.Success && resp.Data != null;

                // Outcome: a vault found, or a preferred existing state, leads to the prompt. A
                // failed check with nothing found also leads to the prompt, with an error. Only a
                // successful check that reports no vault, with both fallbacks empty, leads to
                // SetNew.
                if (hasVault || shouldPreferExistingVaultState)
                {
                    State = DialogState.MasterPassword;
                }
                else if (!hasReliableVaultCheck)
                {
                    State = DialogState.MasterPassword;
                    ShowInlineError("Couldn't check your vault", !string.IsNullOrWhiteSpace(resp?.Message) ? resp.Message : "Please try again.");
                }
                else
                {
                    // Backend confirmed there's no vault for this user
                    _cachedUnlockData = null;
                    // Creation mode, not recovery reset; the presentation refresh must come before
                    // the SetNew transition is shown.
                    _isRecoveryReset = false;
                    NotifySetNewPresentationChanged();
                    State = DialogState.SetNew;
                }
            }
            catch (Exception)
            {
                // On error show master password — let the actual unlock call surface the error
                if (IsCurrentVaultCheck(attemptVersion, identity))
                    State = DialogState.MasterPassword;
            }
            finally
            {
                // A newer attempt owns the busy flag, so a stale check leaves it alone.
                if (IsCurrentVaultCheck(attemptVersion, identity))
                    IsBusy = false;
            }
        }

        /// <summary>
        /// Username comparison is case-insensitive, so "Alice" and "alice" count as the same check.
        /// </summary>
        private bool IsCurrentVaultCheck(int attemptVersion, string identity)
        {
            return attemptVersion == _unlockAttemptVersion
                   && string.Equals(identity, VaultIdentity, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds login, token and matching unlocked session to the attempt check. Each post-unlock
        /// step re-evaluates it after its awaits.
        /// </summary>
        private bool HasCurrentUnlockedSession(int attemptVersion, string identity)
        {
            return IsCurrentVaultCheck(attemptVersion, identity)
                   && Settings.Default.isLoggedIn
                   && HasAuthSessionToken()
                   && HasMatchingUnlockedSession();
        }

        /// <summary>
        /// Onboarding completion is stored per username in settings, so another account still gets
        /// onboarding.
        /// </summary>
        private bool HasCompletedOnboardingForCurrentIdentity()
        {
            string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
            string completedIdentity = (Settings.Default.VaultOnboardingCompletedIdentity ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(currentIdentity)
                   && string.Equals(currentIdentity, completedIdentity, StringComparison.OrdinalIgnoreCase);
        }

        private void RememberOnboardingCompleted()
        {
            string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(currentIdentity))
                return;
            if (string.Equals(Settings.Default.VaultOnboardingCompletedIdentity ?? string.Empty, currentIdentity, StringComparison.OrdinalIgnoreCase))
                return;

            Settings.Default.VaultOnboardingCompletedIdentity = currentIdentity;
            Settings.Default.Save();
        }

        /// <summary>
        /// Decides what follows a successful unlock or creation: go straight to the vault, or show
        /// onboarding for an empty vault.
        /// </summary>
        private async Task CompleteUnlockFlowAsync()
        {
            int attemptVersion = _unlockAttemptVersion;
            string identity = VaultIdentity;

            if (!HasCurrentUnlockedSession(attemptVersion, identity))
                return;

            if (HasCompletedOnboardingForCurrentIdentity())
            {
                _isPostUnlockOnboardingPending = false;
                await CompleteMasterUnlockFlowAsync();
                return;
            }

            // The first page is enough to tell an empty vault from a used one; Meta.Total is also
            // checked in case the page comes back empty while items exist.
            VaultItemListResponse itemsResp = await VaultApiCalls.VaultGetItemsAsync(page: 1);
            // The item fetch may outlast a reset, logout or account switch, so the session is
            // re-validated.
            if (!HasCurrentUnlockedSession(attemptVersion, identity))
                return;

            bool loadedItems = itemsResp != null && itemsResp.Success && itemsResp.Data != null;
            // Data.Count of 0 with Meta.Total of 5 still counts as having items.
            bool hasItems = loadedItems
                            && (itemsResp.Data.Count > 0
                                || (itemsResp.Meta != null && itemsResp.Meta.Total > 0));

            if (hasItems)
            {
                // A vault with items marks onboarding done for this user, so it is not offered
                // later.
                _isPostUnlockOnboardingPending = false;
                RememberOnboardingCompleted();
                await CompleteMasterUnlockFlowAsync();
                return;
            }

            // If items could not be loaded, onboarding is skipped without recording completion, so
            // it can still be offered next time.
            if (!loadedItems)
            {
                _isPostUnlockOnboardingPending = false;
                await CompleteMasterUnlockFlowAsync();
                return;
            }

            // Set before the dispatch so a CheckVaultAsync during the switch resumes onboarding.
            // The state change runs on the UI thread at Loaded priority, after its own recheck.
            _isPostUnlockOnboardingPending = true;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!HasCurrentUnlockedSession(attemptVersion, identity))
                    return;
                State = DialogState.OnboardingWelcome;
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Raises VaultUnlocked on the UI thread, and only if the session still belongs to the
        /// attempt that started here.
        /// </summary>
        private async Task CompleteMasterUnlockFlowAsync()
        {
            int attemptVersion = _unlockAttemptVersion;
            string identity = VaultIdentity;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!HasCurrentUnlockedSession(attemptVersion, identity))
                    return;
                _isPostUnlockOnboardingPending = false;
                VaultUnlocked?.Invoke();
            });
        }

        // ── Step 1: Master Password ──────────────────────────────

        public async void ContinueMaster()
        {
            if (IsBusy) return;
            // A blank password shows the "required" error; CanAttemptContinueMaster keeps the
            // button clickable so this message can appear.
            if (string.IsNullOrWhiteSpace(_masterPassword))
            {
                ShowInlineError("Master password is required", "Enter your master password to continue.");
                return;
            }

            bool unlockSucceeded = false;
            int unlockAttemptVersion = _unlockAttemptVersion;
            string unlockIdentity = (VaultIdentity ?? string.Empty).Trim();
            // Copied so edits to the field during the awaits do not change the password being
            // tried.
            string masterPassword = _masterPassword;
            IsBusy = true;
            SetStatus("Unlocking...", false);
            ClearInlineError();
            try
            {
                // Use cached data if available
                VaultUnlockData data = _cachedUnlockData;

                // Data without an encrypted key, such as the kdf-params cache, is replaced by a
                // fresh unlock response.
                if (data == null || string.IsNullOrWhiteSpace(data.EncryptedVaultKey))
                {
                    VaultUnlockResponse resp = await VaultApiCalls.VaultUnlockAsync();

                    if (!IsCurrentVaultCheck(unlockAttemptVersion, unlockIdentity))
                        return;

                    if (resp == null || !resp.Success || resp.Data == null)
                    {
                        ShowInlineError("Couldn't unlock your vault", !string.IsNullOrWhiteSpace(resp?.Message) ? resp.Message : "Please try again.");
                        return;
                    }

                    data = resp.Data;
                    _cachedUnlockData = data;
                }

                if (!IsCurrentVaultCheck(unlockAttemptVersion, unlockIdentity))
                    return;

                // Key derivation and decryption run on the thread pool so the UI stays responsive.
                bool ok = await Task.Run(() => VaultCrypto.UnlockVault(unlockIdentity, masterPassword, data));

                if (!IsCurrentVaultCheck(unlockAttemptVersion, unlockIdentity))
                {
                    // A decryption that finishes after a reset or switch may leave an unlocked
                    // session; it is cleared only if it belongs to this attempt's identity.
                    if (string.Equals(VaultSession.IdentityUsername, unlockIdentity, StringComparison.OrdinalIgnoreCase))
                        VaultSession.Clear();
                    return;
                }

                if (!ok)
                {
                    LogVaultUnlockFailureActivity();
                    ShowInlineError("Incorrect master password", "The master password you entered is incorrect. Please try again.");
                    return;
                }

                string currentIdentity = (VaultIdentity ?? string.Empty).Trim();
                // Stricter than IsCurrentVaultCheck: it also requires the user to still be logged
                // in with an access token.
                bool unlockAttemptStillValid = unlockAttemptVersion == _unlockAttemptVersion
                                               && Settings.Default.isLoggedIn
                                               && !string.IsNullOrWhiteSpace(AuthSession.AccessToken)
                                               && string.Equals(unlockIdentity, currentIdentity, StringComparison.OrdinalIgnoreCase);

                if (!unlockAttemptStillValid)
                {
                    if (string.Equals(VaultSession.IdentityUsername, unlockIdentity, StringComparison.OrdinalIgnoreCase))
                        VaultSession.Clear();
                    ShowInlineError("Vault unlock cancelled", "Your session changed while unlocking. Please try again.");
                    return;
                }

                RememberLocalVaultIdentity();
                unlockSucceeded = true;
                await CompleteUnlockFlowAsync();
            }
            catch (Exception)
            {
                if (IsCurrentVaultCheck(unlockAttemptVersion, unlockIdentity))
                    ShowInlineError("Something went wrong", "We couldn't unlock your vault right now. Please try again.");
            }
            finally
            {
                // On success busy stays set for one more second after the post-unlock flow,
                // keeping the buttons disabled during the transition.
                if (unlockSucceeded)
                    await Task.Delay(1000);

                if (IsCurrentVaultCheck(unlockAttemptVersion, unlockIdentity))
                    IsBusy = false;
            }
        }

        // ── Navigation to recovery ───────────────────────────────

        public void GoToRecover()
        {
            // Opens the forgot-password panel first; CheckRecoveryOptions then chooses between
            // Recover and NoRecoveryOptions.
            State = DialogState.ForgotPassword;
        }

        public void GoToMasterPassword()
        {
            State = DialogState.MasterPassword;
        }

        // ── Step 2: Forgot recovery options ──────────────────────

        public void ForgotMasterPassword()
        {
        }

        public async void CheckRecoveryOptions()
        {
            if (_isBusy) return;
            IsBusy = true;
            SetStatus("Checking recovery options...", error: false);
            try
            {
                VaultBaseResponse resp = await VaultApiCalls.VaultCheckRecoveryCodeAsync();
                bool callOk = resp != null && resp.Success;
                bool hasRecoveryCode = false;

                if (callOk && resp.Data != null)
                {
                    // Only a JSON boolean true counts. A missing key, a string "true" or any other
                    // type means no recovery code.
                    var existsToken = resp.Data["exists"];
                    hasRecoveryCode = existsToken != null && existsToken.Type == JTokenType.Boolean && existsToken.Value<bool>();
                }

                if (!callOk)
                {
                    // State is set before SetStatus because the State setter clears the status
                    // line.
                    State = DialogState.NoRecoveryOptions;
                    SetStatus(resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                        ? resp.Message
                        : "Failed to check recovery options.", error: true);
                }
                else if (hasRecoveryCode)
                {
                    State = DialogState.Recover;
                }
                else
                {
                    State = DialogState.NoRecoveryOptions;
                }
            }
            catch (Exception)
            {
                State = DialogState.NoRecoveryOptions;
                SetStatus("Failed to check recovery options.", error: true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async void ForgotRecoveryCode()
        {
            State = DialogState.NoRecoveryOptions;
        }

        public async void DeleteVaultPermanently()
        {
            if (_isBusy) return;
            IsBusy = true;
            SetStatus("Deleting vault...", error: false);
            try
            {
                VaultBaseResponse resp = await VaultApiCalls.VaultDeleteCompletelyAsync();
                if (resp != null && resp.Success)
                {
                    // Local identity and session are cleared before moving to creation, so later
                    // checks cannot skip the server.
                    ClearLocalVaultState();

                    // Vault is gone — go straight to vault creation form
                    _cachedUnlockData = null;
                    _isRecoveryReset = false;
                    _isPostUnlockOnboardingPending = false;
                    _recoveryCodeRaw = string.Empty;
                    MasterPassword = string.Empty;
                    RecoveryCode = string.Empty;
                    NewPassword = string.Empty;
                    ConfirmPassword = string.Empty;
                    NotifySetNewPresentationChanged();
                    State = DialogState.SetNew;
                }
                else
                {
                    // A failed delete stays on the current panel with the server message.
                    SetStatus(resp?.Message ?? "Failed to delete vault.", error: true);
                }
            }
            catch (Exception)
            {
                SetStatus("Unexpected error. Please try again.", error: true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Forgets the remembered identity and onboarding completion and clears the vault session.
        /// The next check then asks the server, and onboarding can be offered again.
        /// </summary>
        private void ClearLocalVaultState()
        {
            Settings.Default.VaultIdentity = string.Empty;
            Settings.Default.VaultOnboardingCompletedIdentity = string.Empty;
            Settings.Default.Save();
            VaultSession.Clear();
        }

        public void BackToLoginFromNoRecovery()
        {
            State = DialogState.MasterPassword;
        }

        // ── Step 3: Recover ──────────────────────────────────────

        public async void ContinueRecover()
        {
            // Covers both a blank recovery code and a busy dialog.
            if (!CanContinueRecover) return;
            IsBusy = true;
            SetStatus("Validating recovery code...", error: false);
            try
            {
                VaultRecoveryKeyResponse resp = await VaultApiCalls.VaultGetRecoveryVaultKeyAsync();
                if (resp == null || !resp.Success || resp.Data == null)
                {
                    SetStatus(resp?.Message ?? "Recovery failed.", error: true);
                    return;
                }

                // Validate the recovery code locally by decrypting the stored recovery vault key.
                bool valid = VaultCrypto.ValidateRecoveryCode(_recoveryCode, resp.Data);
                if (!valid)
                {
                    SetStatus("Invalid recovery code. Please try again.", error: true);
                    return;
                }

                // The validated code is kept for the later reset, and the SetNew texts switch to
                // recovery wording before the panel shows.
                _recoveryCodeRaw = _recoveryCode;
                _isRecoveryReset = true;
                NotifySetNewPresentationChanged();
                State = DialogState.SetNew;
            }
            catch (Exception)
            {
                SetStatus("Unexpected error. Please try again.", error: true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ── Step 4: Set New Password ─────────────────────────────

        public async void ContinueSetNew()
        {
            // Re-runs every validation at submit time and, unlike live validation, also requires
            // both fields to be filled.
            if (IsBusy)
                return;

            int attemptVersion = _unlockAttemptVersion;
            string identity = VaultIdentity;

            if (string.IsNullOrWhiteSpace(_newPassword) || string.IsNullOrWhiteSpace(_confirmPassword))
            {
                ShowInlineError("Master password is required", "Enter and confirm your new master password to continue.");
                return;
            }

            if (!HasMinPasswordLength)
            {
                ShowInlineError("Master password is too short", "Use at least 9 characters for your master password.");
                return;
            }

            if (!HasStrongPasswordPattern)
            {
                ShowInlineError("Master password pattern is too weak", "Use uppercase, lowercase, number, and symbol in your master password.");
                return;
            }

            if (!HasPasswordConfirmation)
            {
                ShowInlineError("Passwords do not match", "Make sure the new master password and confirmation match.");
                return;
            }

            IsBusy = true;
            SetStatus(_isRecoveryReset ? "Resetting vault password..." : "Creating vault...", error: false);
            try
            {
                if (_isRecoveryReset)
                {
                    // Builds the password-change request locally from the new password and the
                    // recovery code saved by ContinueRecover; null means key generation failed.
                    VaultChangeMasterPasswordRequest req = VaultCrypto.ResetMasterPassword(VaultIdentity, _newPassword, _recoveryCodeRaw);
                    if (req == null)
                    {
                        SetStatus("Failed to generate new keys.", error: true);
                        return;
                    }

                    VaultBaseResponse resp = await VaultApiCalls.VaultChangeMasterPasswordAsync(req);
                    if (!IsCurrentVaultCheck(attemptVersion, identity))
                        return;

                    if (resp == null || !resp.Success)
                    {
                        SetStatus(resp?.Message ?? "Reset failed.", error: true);
                        return;
                    }

                    // Recorded on the session before the post-unlock flow, which compares the
                    // session identity with the current username.
                    VaultSession.IdentityUsername = identity;
                    RememberLocalVaultIdentity();
                    await CompleteUnlockFlowAsync();
                }
                else
                {
                    VaultCreateRequest req = VaultCrypto.CreateVault(VaultIdentity, _newPassword);
                    if (req == null)
                    {
                        SetStatus("Failed to generate vault keys.", error: true);
                        return;
                    }

                    VaultCreateResponse resp = await VaultApiCalls.VaultCreateAsync(req);
                    if (!IsCurrentVaultCheck(attemptVersion, identity))
                        return;

                    // Creation failed; probing the unlock endpoint tells an existing vault apart
                    // from another error.
                    if (resp == null || !resp.Success)
                    {
                        VaultUnlockResponse existingVault = await VaultApiCalls.VaultUnlockAsync();
                        if (!IsCurrentVaultCheck(attemptVersion, identity))
                            return;

                        if (existingVault != null
                            && existingVault.Success
                            && existingVault.Data != null
                            && !string.IsNullOrWhiteSpace(existingVault.Data.EncryptedVaultKey))
                        {
                            // The existing vault's data is cached so the prompt can unlock without
                            // another fetch.
                            _cachedUnlockData = existingVault.Data;
                            State = DialogState.MasterPassword;
                            ShowInlineError("Vault already exists", "Enter your existing master password, or use the recovery option to change it.");
                            return;
                        }

                        ShowInlineError("Couldn't create your vault", !string.IsNullOrWhiteSpace(resp?.Message) ? resp.Message : "Please try again.");
                        return;
                    }

                    if (resp.Data != null)
                    {
                        // A null Uuid is stored as empty; PublicKey is only overwritten when the
                        // response carries one.
                        VaultSession.VaultUuid = resp.Data.Uuid ?? string.Empty;
                        if (!string.IsNullOrEmpty(resp.Data.PublicKey))
                            VaultSession.PublicKey = resp.Data.PublicKey;
                    }

                    RememberLocalVaultIdentity();
                    _isRecoveryReset = false;
                    NotifySetNewPresentationChanged();
                    await CompleteUnlockFlowAsync();
                }
            }
            catch (Exception)
            {
                if (IsCurrentVaultCheck(attemptVersion, identity))
                    SetStatus("Unexpected error. Please try again.", error: true);
            }
            finally
            {
                if (IsCurrentVaultCheck(attemptVersion, identity))
                    IsBusy = false;
            }
        }

        // ── Onboarding navigation ────────────────────────────────

        internal void InvalidateOnboardingTemplateSelection()
        {
            // Any template-selection handler still awaiting sees a changed version and stops.
            _onboardingTemplateSelectionVersion++;
        }

        /// <summary>
        /// Resets all transient onboarding UI and parks the dialog on the prompt, so a later reopen
        /// starts from there.
        /// </summary>
        private void DismissOnboardingSurface()
        {
            InvalidateOnboardingTemplateSelection();
            HostPasswordVaultVm?.ResetTransientOnboardingAddState();
            _onboardingCreateItemVm.ResetTransientUiState();
            _onboardingTemplatesVm.HideInlineEditor();
            State = DialogState.MasterPassword;
        }

        internal void DismissTransientOnboardingToVault()
        {
            DismissOnboardingSurface();
        }

        public void GoToOnboardingWelcome()
        {
            State = DialogState.OnboardingWelcome;
        }

        public void GoToOnboardingTemplates()
        {
            _onboardingCreateItemVm.ResetTransientUiState();
            _onboardingTemplatesVm.HideInlineEditor();
            State = DialogState.OnboardingTemplates;
            _onboardingTemplatesVm.LoadAsync();
        }

        public void ContinueWithoutTemplate()
        {
            // Both branches end in the templates view model's ContinueWithoutTemplate.
            if (State == DialogState.OnboardingTemplates)
            {
                _onboardingTemplatesVm.ContinueWithoutTemplate();
                return;
            }

            ContinueToCreateItemWithoutTemplate();
        }

        public void Skip()
        {
            // Same steps as CompleteOnboarding: skipping also records onboarding as done for this
            // user.
            _isPostUnlockOnboardingPending = false;
            RememberOnboardingCompleted();
            DismissOnboardingSurface();
            VaultUnlocked?.Invoke();
        }

        public void ReturnToOnboardingWelcome()
        {
            _onboardingCreateItemVm.ResetTransientUiState();
            State = DialogState.OnboardingWelcome;
        }

        public void ReturnToOnboardingTemplates()
        {
            // Unlike GoToOnboardingTemplates, this invalidates pending selections and does not
            // reload the templates.
            InvalidateOnboardingTemplateSelection();
            _onboardingCreateItemVm.ResetTransientUiState();
            _onboardingTemplatesVm.HideInlineEditor();
            State = DialogState.OnboardingTemplates;
        }

        public void CompleteOnboarding()
        {
            _isPostUnlockOnboardingPending = false;
            RememberOnboardingCompleted();
            DismissOnboardingSurface();
            VaultUnlocked?.Invoke();
        }

        public async void SaveOnboardingItem()
        {
            if (IsBusy)
                return;

            // Without a host save handler there is nothing to persist, so onboarding simply
            // completes.
            if (OnboardingSaveRequested == null)
            {
                CompleteOnboarding();
                return;
            }

            IsBusy = true;
            try
            {
                bool saved = await OnboardingSaveRequested(_onboardingCreateItemVm);
                // A save that reports failure keeps onboarding open; busy still clears in the
                // finally block.
                if (!saved)
                    return;

                CompleteOnboarding();
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ── Backing fields ──
        private string _masterPassword = string.Empty;
        private string _recoveryCode   = string.Empty;
        private string _newPassword    = string.Empty;
        private string _confirmPassword = string.Empty;

        // ── Master Password ──

        public string MasterPassword
        {
            get => _masterPassword;
            // Typing clears the inline error, so "Incorrect master password" disappears as soon as
            // the user edits.
            set
            {
                _masterPassword = value;
                ClearInlineError();
                NotifyOfPropertyChange(() => MasterPassword);
                NotifyOfPropertyChange(() => CanContinueMaster);
            }
        }

        private bool _showMasterPw;
        public bool ShowMasterPwText
        {
            get => _showMasterPw;
            set { _showMasterPw = value; NotifyOfPropertyChange(() => ShowMasterPwText); NotifyOfPropertyChange(() => MaskMasterPw); }
        }
        public bool MaskMasterPw => !_showMasterPw;

        /// <summary>
        /// CanContinueMaster needs a non-blank password; CanAttemptContinueMaster only blocks while
        /// busy, so ContinueMaster can show its own "required" error.
        /// </summary>
        public bool CanContinueMaster   => !string.IsNullOrWhiteSpace(_masterPassword) && !_isBusy;
        public bool CanAttemptContinueMaster => !_isBusy;

        // ── Recovery Code ──

        public string RecoveryCode
        {
            get => _recoveryCode;
            set { _recoveryCode = value; NotifyOfPropertyChange(() => RecoveryCode); NotifyOfPropertyChange(() => CanContinueRecover); }
        }

        private bool _showRecoveryCode;
        public bool ShowRecoveryCodeText
        {
            get => _showRecoveryCode;
            set { _showRecoveryCode = value; NotifyOfPropertyChange(() => ShowRecoveryCodeText); NotifyOfPropertyChange(() => MaskRecoveryCode); }
        }
        public bool MaskRecoveryCode => !_showRecoveryCode;

        /// <summary>
        /// Blank codes and busy state block ContinueRecover through Caliburn's guard convention.
        /// </summary>
        public bool CanContinueRecover => !string.IsNullOrWhiteSpace(_recoveryCode) && !_isBusy;

        // ── New Password ──────

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                // Raises every derived indicator before validating, so the validation reads fresh
                // values.
                _newPassword = value;
                NotifyOfPropertyChange(() => NewPassword);
                NotifyOfPropertyChange(() => StrengthLabel);
                NotifyOfPropertyChange(() => HasMinPasswordLength);
                NotifyOfPropertyChange(() => HasStrongPasswordPattern);
                NotifyOfPropertyChange(() => HasPasswordConfirmation);
                NotifyOfPropertyChange(() => CanContinueSetNew);
                NotifyOfPropertyChange(() => CanAttemptContinueSetNew);
                ValidateSetNewPasswordFields();
            }
        }
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                // Raises the dependent guards and indicators, then runs live validation.
                _confirmPassword = value;
                NotifyOfPropertyChange(() => ConfirmPassword);
                NotifyOfPropertyChange(() => HasPasswordConfirmation);
                NotifyOfPropertyChange(() => CanContinueSetNew);
                NotifyOfPropertyChange(() => CanAttemptContinueSetNew);
                ValidateSetNewPasswordFields();
            }
        }

        private bool _showNewPw;
        public bool ShowNewPwText
        {
            get => _showNewPw;
            set { _showNewPw = value; NotifyOfPropertyChange(() => ShowNewPwText); NotifyOfPropertyChange(() => MaskNewPw); }
        }
        public bool MaskNewPw => !_showNewPw;

        private bool _showConfirmPw;
        public bool ShowConfirmPwText
        {
            get => _showConfirmPw;
            set { _showConfirmPw = value; NotifyOfPropertyChange(() => ShowConfirmPwText); NotifyOfPropertyChange(() => MaskConfirmPw); }
        }
        public bool MaskConfirmPw => !_showConfirmPw;

        /// <summary>
        /// The same rules ContinueSetNew enforces. "Abcdefg1!" confirmed identically passes, while
        /// "Abcdefg1" fails the symbol rule.
        /// </summary>
        public bool CanContinueSetNew =>
            !string.IsNullOrWhiteSpace(_newPassword) &&
            _newPassword.Length >= 9 &&
            HasStrongPasswordPattern &&
            _newPassword == _confirmPassword &&
            !_isBusy;
        /// <summary>
        /// Allows clicking with invalid input so ContinueSetNew can explain what is wrong.
        /// </summary>
        public bool CanAttemptContinueSetNew => !_isBusy;

        /// <summary>
        /// Length bands only: 8 characters gives "Too short", 9 to 11 "Fair", 12 to 15 "Good", 16
        /// or more "Strong". Character classes are ignored here.
        /// </summary>
        public string StrengthLabel
        {
            get
            {
                if (string.IsNullOrEmpty(_newPassword)) return string.Empty;
                int len = _newPassword.Length;
                if (len < 9)  return "Too short";
                if (len < 12) return "Fair";
                if (len < 16) return "Good";
                return "Strong";
            }
        }

        /// <summary>
        /// Needs an uppercase letter, a lowercase letter, a digit and any character that is neither
        /// letter nor digit (a space counts). For example, "Abcdefg1!" passes and "Abcdefgh1"
        /// fails.
        /// </summary>
        public bool HasStrongPasswordPattern
        {
            get
            {
                string value = _newPassword ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                bool hasUpper = value.Any(char.IsUpper);
                bool hasLower = value.Any(char.IsLower);
                bool hasDigit = value.Any(char.IsDigit);
                bool hasSymbol = value.Any(ch => !char.IsLetterOrDigit(ch));

                return hasUpper && hasLower && hasDigit && hasSymbol;
            }
        }

        // ── PasswordBox visibility toggle helpers ────────────────

        public void ToggleMasterPw()
        {
            // Flips between masked and plain display; MaskMasterPw follows through the setter.
            ShowMasterPwText = !_showMasterPw;
        }

        public void ToggleRecoveryCode()
        {
            ShowRecoveryCodeText = !_showRecoveryCode;
        }

        public void ToggleNewPw()
        {
            ShowNewPwText = !_showNewPw;
        }

        public void ToggleConfirmPw()
        {
            ShowConfirmPwText = !_showConfirmPw;
        }

        /// <summary>
        /// Same effect as the MasterPassword setter, for callers that push the value in by method
        /// call.
        /// </summary>
        public void OnMasterPasswordChanged(string value)
        {
            _masterPassword = value;
            ClearInlineError();
            NotifyOfPropertyChange(() => MasterPassword);
            NotifyOfPropertyChange(() => CanContinueMaster);
        }

        /// <summary>
        /// Mirrors the RecoveryCode setter, refreshing the recover guard.
        /// </summary>
        public void OnRecoveryCodeChanged(string value)
        {
            _recoveryCode = value;
            NotifyOfPropertyChange(() => RecoveryCode);
            NotifyOfPropertyChange(() => CanContinueRecover);
        }

        /// <summary>
        /// Mirrors the NewPassword setter, including live validation.
        /// </summary>
        public void OnNewPasswordChanged(string value)
        {
            _newPassword = value;
            NotifyOfPropertyChange(() => NewPassword);
            NotifyOfPropertyChange(() => StrengthLabel);
            NotifyOfPropertyChange(() => HasMinPasswordLength);
            NotifyOfPropertyChange(() => HasStrongPasswordPattern);
            NotifyOfPropertyChange(() => HasPasswordConfirmation);
            NotifyOfPropertyChange(() => CanContinueSetNew);
            NotifyOfPropertyChange(() => CanAttemptContinueSetNew);
            ValidateSetNewPasswordFields();
        }

        /// <summary>
        /// Mirrors the ConfirmPassword setter, including live validation.
        /// </summary>
        public void OnConfirmPasswordChanged(string value)
        {
            _confirmPassword = value;
            NotifyOfPropertyChange(() => ConfirmPassword);
            NotifyOfPropertyChange(() => HasPasswordConfirmation);
            NotifyOfPropertyChange(() => CanContinueSetNew);
            NotifyOfPropertyChange(() => CanAttemptContinueSetNew);
            ValidateSetNewPasswordFields();
        }
    }
}
