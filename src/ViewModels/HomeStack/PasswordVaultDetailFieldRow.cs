/*
 * View models for a vault item's detail view. They hold editable text entries that report edits
 * and removal to their owner, and selectable options that act as a radio group when the parent's
 * selection type is "single". They also hold plain activity rows, and a field row that shows
 * masked passwords, a strength rating, live TOTP codes or an attachment name. Setting a field
 * row's Value raises change notifications for every property derived from it. For TOTP rows it
 * also starts a one-second dispatcher timer that recomputes the code through TotpHelper.
 * Attachments are either copied from a local path or downloaded through VaultApiCalls, then saved
 * where the user picks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using Obdavex.ApiManager;
using Obdavex.Util;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// One editable string entry whose owner supplies OnRemove and OnValueChanged; either can be
    /// left unset, and the entry then does nothing for that event.
    /// </summary>
    public class PasswordVaultJsonItem : Caliburn.Micro.PropertyChangedBase
    {
        private string _itemValue = string.Empty;

        public string ItemValue
        {
            get => _itemValue;
            set
            {
                // Null becomes empty. There is no equality check, so assigning the same text still
                // notifies and still invokes OnValueChanged.
                _itemValue = value ?? string.Empty;
                NotifyOfPropertyChange(() => ItemValue);
                OnValueChanged?.Invoke();
            }
        }

        internal Action OnRemove { get; set; }
        internal Action OnValueChanged { get; set; }

        public void Remove()
        {
            OnRemove?.Invoke();
        }
    }

    public class PasswordVaultSelectOption : Caliburn.Micro.PropertyChangedBase
    {
        private bool _isSelected;

        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;

        public event EventHandler SelectionChanged;

        /// <summary>Returns the current select_option field's selection_type so single-mode can enforce exclusivity.</summary>
        internal Func<string> ParentSelectionType { get; set; }

        /// <summary>Deselects all sibling options so single-select behaves as a radio group.</summary>
        internal Action DeselectOthers { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // This early return keeps DeselectOthers from recursing. When this option is being
                // selected its flag is still false, so if the sibling sweep also sets it to false,
                // that call stops here.
                if (_isSelected == value) return;
                // Exclusivity applies only when selecting and only when the parent type equals
                // "single" ignoring case. Deselecting, a null type or any other type leaves
                // siblings untouched. The sweep runs before this option's flag is set, so this
                // option ends up as the only one selected.
                if (value && string.Equals(ParentSelectionType?.Invoke(), "single", StringComparison.OrdinalIgnoreCase))
                {
                    DeselectOthers?.Invoke();
                }
                _isSelected = value;
                NotifyOfPropertyChange(() => IsSelected);
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Toggle() => IsSelected = !_isSelected;

        // Sets selection state without going through the mode-enforcement/event path.
        internal void SetSelectedSilent(bool selected)
        {
            if (_isSelected == selected) return;
            _isSelected = selected;
            NotifyOfPropertyChange(() => IsSelected);
        }
    }

    /// <summary>
    /// Its properties are plain auto-properties without change notification, so later assignments
    /// do not refresh a bound view.
    /// </summary>
    public class PasswordVaultActivityRow : Caliburn.Micro.PropertyChangedBase
    {
        public string Text { get; set; } = string.Empty;
        public PackIconLucideKind ActivityIcon { get; set; } = PackIconLucideKind.Clock3;
        public string IconBrush { get; set; } = "#AEB7B5";
        public string Timestamp { get; set; } = string.Empty;
    }

    public class PasswordVaultDetailFieldRow : Caliburn.Micro.PropertyChangedBase
    {
        private string _label = string.Empty;
        private string _value = string.Empty;
        private string _totpCode = string.Empty;
        /// <summary>
        /// 30 is also the value restored whenever no code can be computed.
        /// </summary>
        private int _totpSecondsLeft = 30;
        /// <summary>
        /// Created lazily by EnsureTotpTimer on first TOTP use; stopped but kept when the secret is
        /// cleared.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _totpTimer;
        private string _fileNameOverride = string.Empty;

        public string Label
        {
            get { return _label; }
            set { _label = value ?? string.Empty; NotifyOfPropertyChange(() => Label); }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                // Null becomes empty. Every listed property is computed from Value, so each needs
                // its own notification. The TOTP refresh happens here only if IsTotp was already
                // true when Value was assigned.
                _value = value ?? string.Empty;
                NotifyOfPropertyChange(() => Value);
                NotifyOfPropertyChange(() => DisplayValue);
                NotifyOfPropertyChange(() => HasCopyValue);
                NotifyOfPropertyChange(() => CopyText);
                NotifyOfPropertyChange(() => Strength);
                NotifyOfPropertyChange(() => HasStrength);
                if (IsTotp)
                {
                    EnsureTotpTimer();
                    RefreshTotp();
                }
            }
        }

        /// <summary>
        /// These flags are plain auto-properties without notification, so they must be set before
        /// the view first reads DisplayValue or CopyText.
        /// </summary>
        public bool HasFieldIcon { get; set; }
        public PackIconLucideKind FieldIcon { get; set; } = PackIconLucideKind.Circle;
        public bool IsPassword { get; set; }
        public bool IsTotp { get; set; }
        public bool IsFile { get; set; }
        public string FileOpenTarget { get; set; }
        public Action<PasswordVaultDetailFieldRow> CopyValueCallback { get; set; }
        public Action<PasswordVaultDetailFieldRow, string> DownloadCompletedCallback { get; set; }

        public string FileNameOverride
        {
            get { return _fileNameOverride; }
            set
            {
                var normalized = value ?? string.Empty;
                // The ordinal comparison skips notifications when the normalized name is
                // unchanged, so assigning null over an empty name does nothing.
                if (string.Equals(_fileNameOverride, normalized, StringComparison.Ordinal)) return;
                _fileNameOverride = normalized;
                NotifyOfPropertyChange(() => FileNameOverride);
                NotifyOfPropertyChange(() => FileDisplayName);
                NotifyOfPropertyChange(() => DisplayValue);
            }
        }

        private bool _isPasswordVisible;

        public bool IsPasswordVisible
        {
            get { return _isPasswordVisible; }
            set
            {
                _isPasswordVisible = value;
                NotifyOfPropertyChange(() => IsPasswordVisible);
                NotifyOfPropertyChange(() => DisplayValue);
            }
        }

        public string DisplayValue
        {
            get
            {
                // The checks run in a fixed order: TOTP shows nothing here, then files show their
                // name, then hidden passwords show one bullet per character. For example, "abc"
                // hidden becomes "•••".
                if (IsTotp) return string.Empty;
                if (IsFile) return FileDisplayName;
                if (IsPassword && !IsPasswordVisible)
                    return new string('•', (Value ?? string.Empty).Length);
                return Value ?? string.Empty;
            }
        }

        public string TotpCode => _totpCode;
        public int TotpSecondsLeft => _totpSecondsLeft;
        /// <summary>
        /// A code counts as valid only when RefreshTotp stored a six-character result. After a
        /// failed computation the code is empty, so a non-blank secret reads as invalid.
        /// </summary>
        public bool IsValidTotpSecret => IsTotp && _totpCode != null && _totpCode.Length == 6;
        public bool IsInvalidTotpSecret => IsTotp && !string.IsNullOrWhiteSpace(Value) && !IsValidTotpSecret;
        public string TotpValidationMessage => IsInvalidTotpSecret ? "Invalid TOTP secret. Please check the format." : string.Empty;

        /// <summary>
        /// File rows never offer copying. For TOTP rows the copied text is the current code, not
        /// the stored secret.
        /// </summary>
        public bool HasCopyValue => !IsFile && !string.IsNullOrWhiteSpace(CopyText);

        public string CopyText
        {
            get
            {
                if (IsTotp) return _totpCode ?? string.Empty;
                return Value ?? string.Empty;
            }
        }

        public string FileDisplayName
        {
            get
            {
                // A non-blank override wins. Otherwise directories are stripped, so
                // "C:\docs\a.pdf" gives "a.pdf". If GetFileName throws, the raw value is shown.
                if (!string.IsNullOrWhiteSpace(FileNameOverride)) return FileNameOverride;
                try
                {
                    return Path.GetFileName(Value ?? string.Empty);
                }
                catch
                {
                    return Value ?? string.Empty;
                }
            }
        }

        public string Strength
        {
            get
            {
                // Non-password rows and empty values produce no rating, which makes HasStrength
                // false.
                if (!IsPassword || string.IsNullOrEmpty(Value)) return string.Empty;
                return EvaluatePasswordStrength(Value);
            }
        }

        public bool HasStrength => !string.IsNullOrEmpty(Strength);

        /// <summary>
        /// One point each for 12+ characters, 16+ characters, an upper-case letter, a lower-case
        /// letter, a digit and a listed symbol. "Password1!" has 10 characters and scores 4, so it
        /// is rated "Fair Password".
        /// </summary>
        private static string EvaluatePasswordStrength(string password)
        {
            password = password ?? string.Empty;
            if (password.Length == 0) return "Weak";

            int score = 0;
            bool hasLength = password.Length >= 12;
            bool hasStrongLength = password.Length >= 16;
            bool hasUpper = password.Any(char.IsUpper);
            bool hasLower = password.Any(char.IsLower);
            bool hasDigit = password.Any(char.IsDigit);
            // Only the listed ASCII punctuation counts, so "~", "\" or a space earns no symbol
            // point.
            bool hasSymbol = password.Any(ch => "!@#$%^&*()-_=+[]{}|;:,.<>?".Contains(ch));

            if (hasLength) score++;
            if (hasStrongLength) score++;
            if (hasUpper) score++;
            if (hasLower) score++;
            if (hasDigit) score++;
            if (hasSymbol) score++;

            // Scores 0–2 are weak, 3–4 fair and 5–6 strong. Sixteen lowercase letters plus a digit
            // score 2+1+1=4, which is fair.
            if (score <= 2) return "Weak Password";
            if (score <= 4) return "Fair Password";
            return "Strong Password";
        }

        public void ToggleVisibility()
        {
            if (!IsPassword) return;
            IsPasswordVisible = !IsPasswordVisible;
        }

        public void CopyValue()
        {
            // When a callback is set it replaces the clipboard write entirely, even if CopyText is
            // blank.
            if (CopyValueCallback != null)
            {
                CopyValueCallback(this);
                return;
            }

            if (string.IsNullOrWhiteSpace(CopyText)) return;
            System.Windows.Clipboard.SetText(CopyText);
        }

        /// <summary>
        /// Runs on the UI thread. Failures in the download path surface as message boxes rather
        /// than propagating out of the async void method.
        /// </summary>
        public async void OpenFile()
        {
            // Prefer a server-download href (set when parsing JSON rows);
            // fall back to "Value" when it is a URL or a relative server path.
            string target = FileOpenTarget;
            if (string.IsNullOrWhiteSpace(target))
            {
                var v = Value ?? string.Empty;
                // From Value only absolute http(s) URLs and paths starting with "/" are accepted.
                // A local path in Value leaves the target empty, so the local-copy branch below is
                // reached only through FileOpenTarget.
                if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    v.StartsWith("/", StringComparison.Ordinal))
                {
                    target = v;
                }
            }

            if (string.IsNullOrWhiteSpace(target))
            {
                System.Windows.MessageBox.Show(
                    "No download URL is available for this attachment.",
                    "Obdavex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Local file path? Just save a copy and let the user choose
            if (!target.StartsWith("/", StringComparison.Ordinal) &&
                !target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(target))
            {
                // The name falls back from the override to the source file's own name. Cancelling
                // the dialog or any copy error ends the method without a message.
                try
                {
                    var localName = !string.IsNullOrWhiteSpace(FileNameOverride)
                        ? FileNameOverride
                        : Path.GetFileName(target);
                    var savePath = PromptForDownloadPath(localName);
                    if (string.IsNullOrWhiteSpace(savePath)) return;
                    // Overwrite is allowed because the save dialog's OverwritePrompt has already
                    // asked before replacing an existing file.
                    File.Copy(target, savePath, overwrite: true);
                    DownloadCompletedCallback?.Invoke(this, localName);
                }
                catch (Exception)
                {
                }
                return;
            }

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the message boxes, the save
                // dialog and the callback below require. The third tuple element is ignored.
                var (bytes, serverFileName, _) = await VaultApiCalls.VaultDownloadFileAsync(target).ConfigureAwait(true);

                // A null or zero-length payload is treated as a failure, so an empty attachment
                // cannot be saved through this path.
                if (bytes == null || bytes.Length == 0)
                {
                    System.Windows.MessageBox.Show(
                        "Download failed. The file may no longer be available, or your session has expired.",
                        "Obdavex",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Prefer the label typed in the row over the server name so that
                // the saved file matches what the user already sees in the UI.
                var fileName = !string.IsNullOrWhiteSpace(FileDisplayName)
                    ? FileDisplayName
                    : serverFileName;
                // Names fall back in order: display name, then server name, then "attachment". A
                // Value of "/api/download?id=5" yields "download?id=5", which sanitizing turns
                // into "download_id=5".
                if (string.IsNullOrWhiteSpace(fileName)) fileName = "attachment";
                // Every character invalid in a file name becomes an underscore, so "a:b.txt"
                // becomes "a_b.txt".
                fileName = SanitizeFileName(fileName);

                var savePath = PromptForDownloadPath(fileName);
                if (string.IsNullOrWhiteSpace(savePath)) return; // cancelled

                // Write or permission errors fall into the catch below and are reported with their
                // message.
                File.WriteAllBytes(savePath, bytes);
                DownloadCompletedCallback?.Invoke(this, fileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to download this attachment:\n{ex.Message}",
                    "Obdavex",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private static string SanitizeFileName(string name)
        {
            // Blank input yields "attachment". Running the method again on its own output changes
            // nothing, so sanitizing twice through PromptForDownloadPath is harmless.
            if (string.IsNullOrWhiteSpace(name)) return "attachment";
            foreach (var ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');
            return name;
        }

        private static string PromptForDownloadPath(string fileName)
        {
            // AddExtension is false, so the saved name keeps exactly the extension shown or typed.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Choose where to download",
                FileName = SanitizeFileName(fileName),
                InitialDirectory = GetDefaultDownloadDirectory(),
                OverwritePrompt = true,
                CheckPathExists = true,
                AddExtension = false
            };

            // ShowDialog returns a nullable bool. Only an explicit true yields a path; cancel or
            // close returns null, which callers treat as cancellation.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private static string GetDefaultDownloadDirectory()
        {
            // The folder is tried in order: a Downloads folder under the user profile if it
            // exists, then Documents, then the temp directory.
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            if (Directory.Exists(downloads)) return downloads;

            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrWhiteSpace(docs)) return docs;

            return Path.GetTempPath();
        }

        /// <summary>
        /// Needed when IsTotp is set after Value, because the Value setter starts the timer only if
        /// IsTotp is already true.
        /// </summary>
        public void StartTotp()
        {
            if (!IsTotp) return;
            EnsureTotpTimer();
            RefreshTotp();
        }

        private void EnsureTotpTimer()
        {
            if (_totpTimer == null)
            {
                // Without a WPF Application the current thread's dispatcher is used, so ticks run
                // on whichever thread first called this.
                var dispatcher = System.Windows.Application.Current != null
                    ? System.Windows.Application.Current.Dispatcher
                    : System.Windows.Threading.Dispatcher.CurrentDispatcher;
                _totpTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, dispatcher);
                _totpTimer.Interval = TimeSpan.FromSeconds(1);
                // The Tick handler is attached once at creation; later calls only restart a
                // stopped timer.
                _totpTimer.Tick += (s, e) => RefreshTotp();
            }

            if (!_totpTimer.IsEnabled) _totpTimer.Start();
        }

        private void RefreshTotp()
        {
            // A cleared secret, or a row that is not TOTP, resets the state and stops the timer,
            // so ticking happens only while there is a secret to compute.
            if (!IsTotp || string.IsNullOrWhiteSpace(_value))
            {
                _totpCode = string.Empty;
                _totpSecondsLeft = 30;
                _totpTimer?.Stop();
            }
            else
            {
                // A secret that cannot be computed keeps the timer running and is retried every
                // second, with the countdown held at 30.
                if (TotpHelper.TryCompute(_value, out var code, out var secondsLeft))
                {
                    _totpCode = code;
                    _totpSecondsLeft = secondsLeft;
                }
                else
                {
                    _totpCode = string.Empty;
                    _totpSecondsLeft = 30;
                }
            }

            // Raised on every tick so the code, the countdown, validation state and copy
            // availability all stay current in the view.
            NotifyOfPropertyChange(() => TotpCode);
            NotifyOfPropertyChange(() => TotpSecondsLeft);
            NotifyOfPropertyChange(() => IsValidTotpSecret);
            NotifyOfPropertyChange(() => IsInvalidTotpSecret);
            NotifyOfPropertyChange(() => TotpValidationMessage);
            NotifyOfPropertyChange(() => HasCopyValue);
            NotifyOfPropertyChange(() => CopyText);
        }
    }
}
