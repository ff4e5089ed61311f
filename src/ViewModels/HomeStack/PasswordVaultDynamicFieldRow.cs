/*
 * Holds the state of one dynamic field in a password-vault form and exposes bindable properties
 * for the view. The field's kind (password, TOTP, number, select, JSON list, file, email, URL,
 * date, multiline) is never stored. It is recomputed from substrings of Name and FieldType, so
 * those two must be set before Value for normalization and the sync branches in the Value setter
 * to apply. Value is the single string every kind reads and writes. Select options, JSON items and
 * the TOTP timer each translate to and from that string. A generator section builds random
 * passwords and can copy one to the clipboard or write it into Value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Caliburn.Micro;
using Newtonsoft.Json;
using MahApps.Metro.IconPacks;
using Obdavex.Util;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// View model for a single field row; inline editing and removal are handed to owner-supplied
    /// callbacks, and all other behaviour works on this row's own state.
    /// </summary>
    public class PasswordVaultDynamicFieldRow : PropertyChangedBase
    {
        private string _fieldUuid = string.Empty;
        private string _name = string.Empty;
        private string _label = string.Empty;
        private string _placeholder = string.Empty;
        private string _helpText = string.Empty;
        private string _fieldType = string.Empty;
        private string _iconPath = string.Empty;
        private string _value = string.Empty;
        private string _fileNameOverride = string.Empty;
        private string _fileMetaOverride = string.Empty;
        private PackIconLucideKind _lucideIcon = PackIconLucideKind.Circle;
        private string _totpCode = string.Empty;
        /// <summary>
        /// Seconds left in the current TOTP window; RefreshTotp resets it to 30 whenever no code
        /// can be produced.
        /// </summary>
        private int _totpSecondsLeft = 30;
        /// <summary>
        /// Read by every option through ParentSelectionType, so changing it later also changes how
        /// options select.
        /// </summary>
        private string _optionSelectionType = "single";
        private string _selectSearchText = string.Empty;
        /// <summary>
        /// Readonly and never replaced, so bindings to SelectOptions stay valid across
        /// SetSelectOptions calls, which clear and refill it in place.
        /// </summary>
        private readonly ObservableCollection<PasswordVaultSelectOption> _selectOptions = new();

        // ── Password Generator ──────────────────────────────────
        private string _generatedSuggestion = string.Empty;
        /// <summary>
        /// Default length 16 sits inside the 8 to 64 range that the GeneratorLength setter
        /// enforces.
        /// </summary>
        private int _generatorLength = 16;
        private bool _generatorUseUpper = true;
        private bool _generatorUseDigits = true;
        private bool _generatorUseSymbols = true;
        /// <summary>
        /// Bounds used by the GeneratorLength setter, AdjustGeneratorLength and IsGeneratorOpen;
        /// RegenerateSuggestion also refuses to build fewer than MinGeneratorLength characters.
        /// </summary>
        private const int MinGeneratorLength = 8;
        private const int MaxGeneratorLength = 64;

        // ── Inline Edit State ───────────────────────────────────

        private bool _isInlineEditing;

        public bool IsInlineEditing
        {
            get => _isInlineEditing;
            set
            {
                if (_isInlineEditing == value) return;
                _isInlineEditing = value;
                NotifyOfPropertyChange(() => IsInlineEditing);
            }
        }

        /// <summary>
        /// When the owner sets these callbacks, the owner decides what entering or leaving edit
        /// mode means; the row then leaves IsInlineEditing to the owner.
        /// </summary>
        public Action<PasswordVaultDynamicFieldRow>? EnterInlineEditCallback { get; set; }
        public Action<PasswordVaultDynamicFieldRow>? ExitInlineEditCallback { get; set; }
        public Action<PasswordVaultDynamicFieldRow>? RemoveFieldCallback { get; set; }

        /// <summary>
        /// The equality guard stops the view from being notified again when the value is unchanged.
        /// </summary>
        private bool _shouldReceiveVisibleFocus;
        public bool ShouldReceiveVisibleFocus
        {
            get => _shouldReceiveVisibleFocus;
            set
            {
                if (_shouldReceiveVisibleFocus == value) return;
                _shouldReceiveVisibleFocus = value;
                NotifyOfPropertyChange(() => ShouldReceiveVisibleFocus);
            }
        }

        /// <summary>
        /// With a callback present the flag is not touched here, so the callback must set
        /// IsInlineEditing itself if the view should switch; without one, the row switches itself.
        /// </summary>
        public void RequestInlineEdit()
        {
            if (EnterInlineEditCallback != null)
                EnterInlineEditCallback(this);
            else
                IsInlineEditing = true;
        }

        /// <summary>
        /// Mirrors RequestInlineEdit: the callback takes precedence, and only without it is
        /// IsInlineEditing cleared locally.
        /// </summary>
        public void EndInlineEdit()
        {
            if (ExitInlineEditCallback != null)
                ExitInlineEditCallback(this);
            else
                IsInlineEditing = false;
        }

        /// <summary>
        /// Does nothing when no owner has set RemoveFieldCallback; the row cannot remove itself
        /// from any collection.
        /// </summary>
        public void RemoveField()
        {
            RemoveFieldCallback?.Invoke(this);
        }

        public string FieldUuid
        {
            get => _fieldUuid;
            set
            {
                _fieldUuid = value;
                NotifyOfPropertyChange(() => FieldUuid);
            }
        }

        /// <summary>
        /// Every Is* kind flag reads Name, so each of them, along with the validation text that
        /// depends on IsEmail and IsUrl, is re-raised on every assignment.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                NotifyOfPropertyChange(() => Name);
                NotifyOfPropertyChange(() => IsPassword);
                NotifyOfPropertyChange(() => IsMultiline);
                NotifyOfPropertyChange(() => IsFile);
                NotifyOfPropertyChange(() => IsEmail);
                NotifyOfPropertyChange(() => IsUrl);
                NotifyOfPropertyChange(() => IsNumber);
                NotifyOfPropertyChange(() => IsDate);
                NotifyOfPropertyChange(() => IsTotp);
                NotifyOfPropertyChange(() => IsSelect);
                NotifyOfPropertyChange(() => IsJson);
                NotifyOfPropertyChange(() => HasValidationError);
                NotifyOfPropertyChange(() => ValidationMessage);
                NotifyOfPropertyChange(() => SupportingText);
            }
        }

        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                NotifyOfPropertyChange(() => Label);
                NotifyOfPropertyChange(() => DisplayLabel);
                NotifyOfPropertyChange(() => PlaceholderText);
            }
        }

        public string Placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                NotifyOfPropertyChange(() => Placeholder);
                NotifyOfPropertyChange(() => PlaceholderText);
            }
        }

        public string HelpText
        {
            get => _helpText;
            set
            {
                _helpText = value;
                NotifyOfPropertyChange(() => HelpText);
            }
        }

        /// <summary>
        /// Same fan-out as Name, because the kind flags search the combined "Name|FieldType"
        /// string.
        /// </summary>
        public string FieldType
        {
            get => _fieldType;
            set
            {
                _fieldType = value;
                NotifyOfPropertyChange(() => FieldType);
                NotifyOfPropertyChange(() => IsPassword);
                NotifyOfPropertyChange(() => IsMultiline);
                NotifyOfPropertyChange(() => IsFile);
                NotifyOfPropertyChange(() => IsEmail);
                NotifyOfPropertyChange(() => IsUrl);
                NotifyOfPropertyChange(() => IsNumber);
                NotifyOfPropertyChange(() => IsDate);
                NotifyOfPropertyChange(() => IsTotp);
                NotifyOfPropertyChange(() => IsSelect);
                NotifyOfPropertyChange(() => IsJson);
                NotifyOfPropertyChange(() => HasValidationError);
                NotifyOfPropertyChange(() => ValidationMessage);
                NotifyOfPropertyChange(() => SupportingText);
            }
        }

        public string IconPath
        {
            get => _iconPath;
            set
            {
                _iconPath = value;
                NotifyOfPropertyChange(() => IconPath);
                NotifyOfPropertyChange(() => HasIcon);
            }
        }

        public PackIconLucideKind LucideIcon
        {
            get => _lucideIcon;
            set
            {
                _lucideIcon = value;
                NotifyOfPropertyChange(() => LucideIcon);
            }
        }

        /// <summary>
        /// Set independently of LucideIcon; assigning an icon kind does not turn this on.
        /// </summary>
        private bool _hasLucideIcon;
        public bool HasLucideIcon
        {
            get => _hasLucideIcon;
            set
            {
                _hasLucideIcon = value;
                NotifyOfPropertyChange(() => HasLucideIcon);
            }
        }

        private bool _isRequired;
        public bool IsRequired
        {
            get => _isRequired;
            set
            {
                _isRequired = value;
                NotifyOfPropertyChange(() => IsRequired);
                NotifyOfPropertyChange(() => DisplayLabel);
            }
        }

        /// <summary>
        /// A hidden field is always treated as a password, which also makes DisplayValue mask it.
        /// </summary>
        private bool _isHidden;
        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                _isHidden = value;
                NotifyOfPropertyChange(() => IsHidden);
                NotifyOfPropertyChange(() => IsPassword);
                NotifyOfPropertyChange(() => DisplayValue);
            }
        }

        /// <summary>
        /// The stored value always passes through NormalizeValue first, so what is read back can
        /// differ from what was assigned, for example digits only for number fields.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                // Normalization runs before the sync branches below, so TOTP and select parsing
                // see the cleaned string.
                _value = NormalizeValue(value);
                NotifyOfPropertyChange(() => Value);
                NotifyOfPropertyChange(() => DisplayValue);
                NotifyOfPropertyChange(() => DateValue);
                NotifyOfPropertyChange(() => MeetsLengthRequirement);
                NotifyOfPropertyChange(() => MeetsComplexityRequirement);
                NotifyOfPropertyChange(() => HasValue);
                NotifyOfPropertyChange(() => SelectedFileName);
                NotifyOfPropertyChange(() => SelectedFileMeta);
                NotifyOfPropertyChange(() => HasValidationError);
                NotifyOfPropertyChange(() => ValidationMessage);
                NotifyOfPropertyChange(() => SupportingText);
                // Starts the one-second refresh only for TOTP fields; RefreshTotp stops the timer
                // again once the value is empty.
                if (IsTotp)
                {
                    EnsureTotpTimer();
                    RefreshTotp();
                }
                if (IsSelect)
                    SyncOptionsToValue();
                if (IsJson)
                    SyncJsonFromValue();
                // A path that exists on disk means a new local file was picked, so the server-file
                // removal flag and display overrides are cleared and name and size come from the
                // file itself.
                if (IsFile && !string.IsNullOrWhiteSpace(_value) && System.IO.File.Exists(_value))
                {
                    IsExistingServerFileRemoved = false;
                    FileNameOverride = string.Empty;
                    FileMetaOverride = string.Empty;
                }
            }
        }

        private bool _hasExistingServerFile;
        public bool HasExistingServerFile
        {
            get => _hasExistingServerFile;
            set
            {
                if (_hasExistingServerFile == value) return;
                _hasExistingServerFile = value;
                NotifyOfPropertyChange(() => HasExistingServerFile);
            }
        }

        private bool _isExistingServerFileRemoved;
        public bool IsExistingServerFileRemoved
        {
            get => _isExistingServerFileRemoved;
            set
            {
                if (_isExistingServerFileRemoved == value) return;
                _isExistingServerFileRemoved = value;
                NotifyOfPropertyChange(() => IsExistingServerFileRemoved);
            }
        }

        /// <summary>
        /// A null value is stored as empty, and an ordinal equality check skips notifications when
        /// the text is unchanged.
        /// </summary>
        public string FileNameOverride
        {
            get => _fileNameOverride;
            set
            {
                var next = value ?? string.Empty;
                if (string.Equals(_fileNameOverride, next, StringComparison.Ordinal)) return;
                _fileNameOverride = next;
                NotifyOfPropertyChange(() => FileNameOverride);
                NotifyOfPropertyChange(() => SelectedFileName);
            }
        }

        public string FileMetaOverride
        {
            get => _fileMetaOverride;
            set
            {
                var next = value ?? string.Empty;
                if (string.Equals(_fileMetaOverride, next, StringComparison.Ordinal)) return;
                _fileMetaOverride = next;
                NotifyOfPropertyChange(() => FileMetaOverride);
                NotifyOfPropertyChange(() => SelectedFileMeta);
            }
        }

        /// <summary>
        /// Passwords and TOTP secrets show one bullet per character, capped at 24, so a
        /// 30-character secret shows 24 bullets; other kinds return the raw value.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if ((IsPassword || IsTotp) && !string.IsNullOrEmpty(_value))
                    return new string('●', Math.Min(_value.Length, 24));

                return _value ?? string.Empty;
            }
        }

        /// <summary>
        /// Nine or more characters pass, so an 8-character value fails.
        /// </summary>
        public bool MeetsLengthRequirement => (Value ?? string.Empty).Length >= 9;

        /// <summary>
        /// Requires one uppercase, one lowercase, one digit and one other character; "Abc1!" passes
        /// and "Abc12" fails for lack of a symbol.
        /// </summary>
        public bool MeetsComplexityRequirement
        {
            get
            {
                var value = Value ?? string.Empty;
                if (value.Length == 0)
                    return false;

                var hasUpper = false;
                var hasLower = false;
                var hasDigit = false;
                var hasSymbol = false;

                // Each character lands in exactly one bucket, so whitespace and any non-letter,
                // non-digit character count as a symbol.
                foreach (var ch in value)
                {
                    if (char.IsUpper(ch)) hasUpper = true;
                    else if (char.IsLower(ch)) hasLower = true;
                    else if (char.IsDigit(ch)) hasDigit = true;
                    else hasSymbol = true;
                }

                return hasUpper && hasLower && hasDigit && hasSymbol;
            }
        }

        /// <summary>
        /// For example, Label "Email" on a required field shows "Email (Required)".
        /// </summary>
        public string DisplayLabel => IsRequired ? $"{Label} (Required)" : Label;
        /// <summary>
        /// An explicit Placeholder wins; otherwise one is built from Label, so "Email" becomes
        /// "Enter your Email"; with neither, the result is empty.
        /// </summary>
        public string PlaceholderText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Placeholder)) return Placeholder;
                if (!string.IsNullOrWhiteSpace(Label)) return $"Enter your {Label}";
                return string.Empty;
            }
        }

        /// <summary>
        /// IsHidden short-circuits to true; otherwise the kind comes from a substring search, so a
        /// name merely containing "pin" also counts as a password.
        /// </summary>
        public bool IsPassword
        {
            get
            {
                if (_isHidden) return true;
                // Name and FieldType are joined with "|" and lowercased once, so a keyword in
                // either part matches; the other kind flags below use the same scheme.
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("pin", StringComparison.Ordinal) >= 0;
            }
        }

        public bool IsMultiline
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("textarea", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("multiline", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// IsSelect checks this first, so a field matching both file and select keywords is handled
        /// as a file.
        /// </summary>
        public bool IsFile
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("file", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("attachment", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("upload", StringComparison.Ordinal) >= 0;
            }
        }

        public bool IsEmail
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("email", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// Any name containing "link" or "domain" counts as a URL, which makes ValidationMessage
        /// require an absolute http or https address.
        /// </summary>
        public bool IsUrl
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("domain", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("link", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// Number fields have their value stripped to digits by NormalizeValue, and IncreaseNumber
        /// and DecreaseNumber step it.
        /// </summary>
        public bool IsNumber
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("number", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("numeric", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("integer", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("quantity", StringComparison.Ordinal) >= 0;
            }
        }

        public bool IsDate
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("date", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("calendar", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// Parses with the current culture's rules and returns null for empty or unparseable text.
        /// </summary>
        public DateTime? DateValue
        {
            get
            {
                if (DateTime.TryParse(_value, out var parsed))
                    return parsed;

                return null;
            }
            set
            {
                // The date is written straight into the field as yyyy-MM-dd, and null clears it;
                // only DateValue, Value and HasValue are re-raised.
                _value = value.HasValue ? value.Value.ToString("yyyy-MM-dd") : string.Empty;
                NotifyOfPropertyChange(() => DateValue);
                NotifyOfPropertyChange(() => Value);
                NotifyOfPropertyChange(() => HasValue);
            }
        }

        public bool IsTotp
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("totp", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("2fa", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("authenticator", StringComparison.Ordinal) >= 0;
            }
        }

        public string TotpCode => _totpCode;
        public int TotpSecondsLeft => _totpSecondsLeft;
        /// <summary>
        /// A secret counts as valid exactly when the last refresh produced a six-character code.
        /// </summary>
        public bool IsValidTotpSecret => IsTotp && _totpCode != null && _totpCode.Length == 6;
        /// <summary>
        /// Invalid only when there is a non-blank value that produced no six-character code; an
        /// empty TOTP field is neither valid nor invalid.
        /// </summary>
        public bool IsInvalidTotpSecret => IsTotp && !string.IsNullOrWhiteSpace(_value) && !IsValidTotpSecret;
        public string TotpValidationMessage => IsInvalidTotpSecret ? "Invalid TOTP secret. Please check the format." : string.Empty;

        private bool _isTotpVisible;
        public bool IsTotpVisible
        {
            get => _isTotpVisible;
            set
            {
                _isTotpVisible = value;
                NotifyOfPropertyChange(() => IsTotpVisible);
            }
        }

        private DispatcherTimer? _totpTimer;

        /// <summary>
        /// Creates the timer once and reuses it; later calls only restart it if RefreshTotp has
        /// stopped it.
        /// </summary>
        private void EnsureTotpTimer()
        {
            if (_totpTimer == null)
            {
                // Prefers the application dispatcher so ticks run on the UI thread, and falls back
                // to the current thread's dispatcher when no application object exists.
                var disp = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                _totpTimer = new DispatcherTimer(DispatcherPriority.Normal, disp) { Interval = TimeSpan.FromSeconds(1) };
                _totpTimer.Tick += (s, e) => RefreshTotp();
            }

            // Guards against starting an already running timer each time Value is set.
            if (!_totpTimer.IsEnabled)
                _totpTimer.Start();
        }

        /// <summary>
        /// Recomputes the code and countdown from the current secret, then raises every
        /// TOTP-derived property so the view reflects the new state.
        /// </summary>
        private void RefreshTotp()
        {
            // With nothing to compute, state resets to empty code and 30 seconds and the timer
            // stops, so ticks do not continue for a cleared field.
            if (!IsTotp || string.IsNullOrWhiteSpace(_value))
            {
                _totpCode = string.Empty;
                _totpSecondsLeft = 30;
                _totpTimer?.Stop();
            }
            else
            {
                // A secret TryCompute rejects keeps the timer running but shows no code, which in
                // turn makes IsInvalidTotpSecret true.
                if (Obdavex.Util.TotpHelper.TryCompute(_value, out var code, out var secondsLeft))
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

            NotifyOfPropertyChange(() => TotpCode);
            NotifyOfPropertyChange(() => TotpSecondsLeft);
            NotifyOfPropertyChange(() => IsValidTotpSecret);
            NotifyOfPropertyChange(() => IsInvalidTotpSecret);
            NotifyOfPropertyChange(() => TotpValidationMessage);
        }

        public void ToggleTotpVisibility()
        {
            IsTotpVisible = !IsTotpVisible;
        }

        /// <summary>
        /// Select keywords are checked only after ruling out file kinds.
        /// </summary>
        public bool IsSelect
        {
            get
            {
                if (IsFile) return false;
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("select", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("dropdown", StringComparison.Ordinal) >= 0 ||
                       lower.IndexOf("choice", StringComparison.Ordinal) >= 0;
            }
        }

        public bool IsJson
        {
            get
            {
                var lower = ((Name ?? string.Empty) + "|" + (FieldType ?? string.Empty)).ToLowerInvariant();
                return lower.IndexOf("json", StringComparison.Ordinal) >= 0;
            }
        }

        private ObservableCollection<PasswordVaultJsonItem>? _jsonItems;
        /// <summary>
        /// Created lazily on first access; SyncJsonFromValue also creates it, so it is never null
        /// once read.
        /// </summary>
        public ObservableCollection<PasswordVaultJsonItem> JsonItems => _jsonItems ??= new ObservableCollection<PasswordVaultJsonItem>();

        public void AddJsonItem()
        {
            JsonItems.Add(CreateJsonItem(string.Empty));
            SyncJsonToValue();
        }

        private void RemoveJsonItem(PasswordVaultJsonItem item)
        {
            JsonItems.Remove(item);
            SyncJsonToValue();
        }

        /// <summary>
        /// Each item gets callbacks that point back to this row, so removing or editing an item
        /// rewrites Value without the view calling the row directly.
        /// </summary>
        private PasswordVaultJsonItem CreateJsonItem(string value)
        {
            var item = new PasswordVaultJsonItem { ItemValue = value };
            item.OnRemove = () => RemoveJsonItem(item);
            item.OnValueChanged = () => SyncJsonToValue();
            return item;
        }

        /// <summary>
        /// Serializes item texts as a JSON string array, so items "a" and "b" become ["a","b"]. The
        /// field is written directly, so the Value setter's SyncJsonFromValue does not rebuild the
        /// items being edited.
        /// </summary>
        private void SyncJsonToValue()
        {
            _value = JsonConvert.SerializeObject(JsonItems.Select(i => i.ItemValue).ToArray());
            NotifyOfPropertyChange(() => Value);
            NotifyOfPropertyChange(() => HasValue);
        }

        /// <summary>
        /// Rebuilds the item list from Value; every item is recreated, so items held elsewhere are
        /// no longer part of the list afterwards.
        /// </summary>
        private void SyncJsonFromValue()
        {
            if (_jsonItems == null) _jsonItems = new ObservableCollection<PasswordVaultJsonItem>();
            try
            {
                // A null value is treated as an empty array and a null deserialization result
                // falls back to no items; malformed text throws and the catch leaves the current
                // items in place.
                var arr = JsonConvert.DeserializeObject<string[]>(_value ?? "[]") ?? Array.Empty<string>();
                _jsonItems.Clear();
                foreach (var item in arr)
                    _jsonItems.Add(CreateJsonItem(item));
            }
            catch
            {
                // Invalid JSON, keep existing items
            }
            NotifyOfPropertyChange(() => JsonItems);
        }

        public ObservableCollection<PasswordVaultSelectOption> SelectOptions => _selectOptions;
        /// <summary>
        /// Null falls back to "single".
        /// </summary>
        public string OptionSelectionType
        {
            get => _optionSelectionType;
            set
            {
                _optionSelectionType = value ?? "single";
                NotifyOfPropertyChange(() => OptionSelectionType);
            }
        }

        public string SelectSearchText
        {
            get => _selectSearchText;
            set
            {
                _selectSearchText = value ?? string.Empty;
                NotifyOfPropertyChange(() => SelectSearchText);
                NotifyOfPropertyChange(() => FilteredSelectOptions);
            }
        }

        /// <summary>
        /// Matches option labels case-insensitively as substrings, so "ma" finds "Email"; blank
        /// search text returns the full collection itself.
        /// </summary>
        public IEnumerable<PasswordVaultSelectOption> FilteredSelectOptions
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_selectSearchText))
                    return _selectOptions;

                return _selectOptions.Where(o => (o.Label ?? string.Empty).IndexOf(_selectSearchText, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// Selected labels are joined with ", "; when nothing is selected, the placeholder text is
        /// shown.
        /// </summary>
        public string SelectedDisplayText
        {
            get
            {
                var selected = _selectOptions.Where(o => o.IsSelected).Select(o => o.Label).ToArray();
                return selected.Length > 0 ? string.Join(", ", selected) : PlaceholderText;
            }
        }

        /// <summary>
        /// Clears the old options, sets the selection type, wires each new option to this row, then
        /// applies the current Value so matching options start selected. With null options, the
        /// collection is left empty.
        /// </summary>
        public void SetSelectOptions(IEnumerable<PasswordVaultSelectOption> options, string selectionType)
        {
            _selectOptions.Clear();
            OptionSelectionType = selectionType;
            if (options == null) return;
            foreach (var opt in options)
            {
                opt.SelectionChanged += OnOptionSelectionChanged;
                // Options read the type through this delegate at the time of use, so a later
                // OptionSelectionType change takes effect without rewiring.
                opt.ParentSelectionType = () => _optionSelectionType;
                // Lets an option clear its siblings silently, without raising SelectionChanged for
                // each one, presumably so single selection does not trigger a cascade of syncs.
                opt.DeselectOthers = () =>
                {
                    foreach (var other in _selectOptions.Where(x => x != opt))
                    {
                        other.SetSelectedSilent(false);
                    }
                };
                _selectOptions.Add(opt);
            }
            // Runs after all options are added, because SyncOptionsToValue returns early on an
            // empty collection.
            SyncOptionsToValue();
        }

        private void OnOptionSelectionChanged(object sender, EventArgs e)
        {
            SyncValueFromOptions();
            NotifyOfPropertyChange(() => SelectedDisplayText);
        }

        /// <summary>
        /// Runs whenever an option raises SelectionChanged and turns the current selection back
        /// into the stored string.
        /// </summary>
        private void SyncValueFromOptions()
        {
            var selected = _selectOptions.Where(o => o.IsSelected).Select(o => o.Value).ToArray();
            // Option values are joined with a bare comma, so selecting "a" and "b" stores "a,b".
            // Writing the field directly keeps the Value setter from re-running
            // SyncOptionsToValue.
            _value = string.Join(",", selected);
            NotifyOfPropertyChange(() => Value);
            NotifyOfPropertyChange(() => HasValue);
        }

        /// <summary>
        /// Does nothing until options exist; a Value set before SetSelectOptions is applied when
        /// SetSelectOptions calls this method.
        /// </summary>
        private void SyncOptionsToValue()
        {
            if (_selectOptions.Count == 0) return;
            // Splits on commas, drops empty parts and trims, so " a, ,B " yields {a, B}, compared
            // case-insensitively.
            var parts = (_value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var opt in _selectOptions)
                opt.SetSelectedSilent(parts.Contains(opt.Value) || parts.Contains(opt.Label));
            NotifyOfPropertyChange(() => SelectedDisplayText);
        }

        public bool HasValue => !string.IsNullOrWhiteSpace(Value);
        /// <summary>
        /// Errors are shown only after ShowValidationState is switched on, while HasValidationIssue
        /// reports a problem whether or not it is displayed.
        /// </summary>
        public bool HasValidationError => ShowValidationState && HasValidationIssue;
        public bool HasValidationIssue => !string.IsNullOrWhiteSpace(ValidationMessage);

        private bool _showValidationState;
        /// <summary>
        /// Toggling this re-raises the dependent display properties so existing problems appear or
        /// disappear without the value changing.
        /// </summary>
        public bool ShowValidationState
        {
            get => _showValidationState;
            set
            {
                if (_showValidationState == value) return;
                _showValidationState = value;
                NotifyOfPropertyChange(() => ShowValidationState);
                NotifyOfPropertyChange(() => HasValidationError);
                NotifyOfPropertyChange(() => SupportingText);
            }
        }

        /// <summary>
        /// Checks in order: blank (an error only when required), then email format, then URL
        /// format. A blank optional field always passes, and a value that is neither email nor URL
        /// passes whenever it is non-blank.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                var trimmed = (Value ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(trimmed))
                    return IsRequired ? "This field is required." : string.Empty;

                // Each check runs on the trimmed text, so surrounding spaces do not cause a
                // failure.
                if (IsEmail && !LooksLikeEmail(trimmed))
                    return "Please enter a valid email address.";

                // A field matching both email and URL keywords reports the email message first.
                if (IsUrl && !LooksLikeUrl(trimmed))
                    return "Please enter a valid URL.";

                return string.Empty;
            }
        }

        public string SupportingText
        {
            get
            {
                if (HasValidationError)
                    return ValidationMessage;

                return string.Empty;
            }
        }

        /// <summary>
        /// An override name (set for a file already on the server) wins; otherwise the file name is
        /// taken from the stored path, and if that throws, the raw value is shown.
        /// </summary>
        public string SelectedFileName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileNameOverride)) return FileNameOverride;
                if (string.IsNullOrWhiteSpace(Value)) return string.Empty;

                try
                {
                    return Path.GetFileName(Value);
                }
                catch
                {
                    return Value;
                }
            }
        }

        /// <summary>
        /// An override wins. A non-blank path that does not exist on disk shows "File selected"; an
        /// existing file shows its type and size, and any exception falls back to the same
        /// placeholder.
        /// </summary>
        public string SelectedFileMeta
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileMetaOverride)) return FileMetaOverride;
                if (string.IsNullOrWhiteSpace(Value)) return string.Empty;

                try
                {
                    if (!File.Exists(Value))
                        return "File selected";

                    var info = new FileInfo(Value);
                    var extension = Path.GetExtension(Value);
                    var type = string.IsNullOrWhiteSpace(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant() + " file";
                    // Size is shown in kilobytes with at most one decimal and a floor of 1, so
                    // 1536 bytes gives "PDF file • 1.5 KB" and 200 bytes gives "1 KB".
                    var kb = Math.Max(1, info.Length / 1024d);
                    return $"{type} • {kb:0.#} KB";
                }
                catch
                {
                    return "File selected";
                }
            }
        }

        public bool HasIcon => !string.IsNullOrWhiteSpace(IconPath);

        /// <summary>
        /// Goes through the Value setter, so the result is normalized and notified; a digit string
        /// too long for int parses as 0 and becomes "1".
        /// </summary>
        public void IncreaseNumber()
        {
            var current = ParseNumber(Value);
            Value = (current + 1).ToString();
        }

        /// <summary>
        /// Floors at zero, so stepping down from "0" stays "0".
        /// </summary>
        public void DecreaseNumber()
        {
            var current = ParseNumber(Value);
            Value = Math.Max(0, current - 1).ToString();
        }

        /// <summary>
        /// TOTP secrets lose all whitespace and are uppercased, so "abcd efgh" becomes "ABCDEFGH";
        /// TOTP takes precedence over number, and other kinds keep the raw text.
        /// </summary>
        private string NormalizeValue(string? rawValue)
        {
            var value = rawValue ?? string.Empty;

            if (IsTotp)
            {
                value = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
                return value.ToUpperInvariant();
            }

            if (!IsNumber)
                return value;

            // Removes every non-digit, so "-5" becomes "5" and "1.5" becomes "15"; number values
            // are therefore always non-negative integers or empty.
            var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
            return digitsOnly;
        }

        /// <summary>
        /// Any unparseable input, including the empty string, counts as 0.
        /// </summary>
        private static int ParseNumber(string? rawValue)
        {
            return int.TryParse(rawValue, out var number) ? number : 0;
        }

        /// <summary>
        /// Parses with MailAddress and treats any exception as not an email.
        /// </summary>
        private static bool LooksLikeEmail(string value)
        {
            try
            {
                var address = new MailAddress(value);
                return string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only absolute http or https URIs pass, so "example.com" with no scheme fails.
        /// </summary>
        private static bool LooksLikeUrl(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
                return false;

            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        // ── Password Generator ──────────────────────────────────

        public bool IsGeneratorOpen
        {
            get => _isGeneratorOpen;
            set
            {
                if (_isGeneratorOpen == value) return;
                _isGeneratorOpen = value;
                NotifyOfPropertyChange(() => IsGeneratorOpen);
                // Opening raises a length below the minimum and builds a suggestion only if none
                // exists yet; closing changes nothing else.
                if (_isGeneratorOpen)
                {
                    // Clamp generator length to at least 8 when opening
                    if (_generatorLength < MinGeneratorLength)
                    {
                        _generatorLength = MinGeneratorLength;
                        NotifyOfPropertyChange(() => GeneratorLength);
                    }
                    if (string.IsNullOrWhiteSpace(_generatedSuggestion))
                        RegenerateSuggestion();
                }
            }
        }
        private bool _isGeneratorOpen;

        /// <summary>
        /// Private setter: suggestions come only from RegenerateSuggestion, and each change
        /// re-raises every strength property derived from it.
        /// </summary>
        public string GeneratedSuggestion
        {
            get => _generatedSuggestion;
            private set
            {
                _generatedSuggestion = value;
                NotifyOfPropertyChange(() => GeneratedSuggestion);
                NotifyOfPropertyChange(() => GeneratorStrength);
                NotifyOfPropertyChange(() => GeneratorStrengthColor);
                NotifyOfPropertyChange(() => GeneratorStrengthLabel);
                NotifyOfPropertyChange(() => GeneratorStrengthIconPath);
                NotifyOfPropertyChange(() => HasGeneratorStrength);
            }
        }

        /// <summary>
        /// Input is clamped to 8..64, so 100 becomes 64 and 3 becomes 8; a new suggestion is built
        /// only when the clamped length actually changes.
        /// </summary>
        public int GeneratorLength
        {
            get => _generatorLength;
            set
            {
                // Clamping happens before the equality check, so out-of-range input equal to the
                // current bound after clamping is a no-op.
                var clamped = Math.Max(MinGeneratorLength, Math.Min(MaxGeneratorLength, value));
                if (_generatorLength == clamped) return;
                _generatorLength = clamped;
                NotifyOfPropertyChange(() => GeneratorLength);
                RegenerateSuggestion();
            }
        }

        /// <summary>
        /// Unlike GeneratorLength there is no equality guard, so every assignment builds a new
        /// suggestion; the digits and symbols toggles below behave the same way.
        /// </summary>
        public bool GeneratorUseUpper
        {
            get => _generatorUseUpper;
            set
            {
                _generatorUseUpper = value;
                NotifyOfPropertyChange(() => GeneratorUseUpper);
                RegenerateSuggestion();
            }
        }

        public bool GeneratorUseDigits
        {
            get => _generatorUseDigits;
            set
            {
                _generatorUseDigits = value;
                NotifyOfPropertyChange(() => GeneratorUseDigits);
                RegenerateSuggestion();
            }
        }

        public bool GeneratorUseSymbols
        {
            get => _generatorUseSymbols;
            set
            {
                _generatorUseSymbols = value;
                NotifyOfPropertyChange(() => GeneratorUseSymbols);
                RegenerateSuggestion();
            }
        }

        /// <summary>
        /// Recomputed from the current suggestion on every read rather than stored.
        /// </summary>
        public string GeneratorStrength
        {
            get => EvaluatePasswordStrength(_generatedSuggestion);
        }

        public bool HasGeneratorStrength => !string.IsNullOrEmpty(GeneratorStrength);

        /// <summary>
        /// Maps each strength rating to its display text; any unknown rating yields an empty label.
        /// </summary>
        public string GeneratorStrengthLabel
        {
            get => GeneratorStrength switch
            {
                "Weak" => "Weak Password",
                "Fair" => "Fair Password",
                "Strong" => "Strong Password",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Strong uses strong_pass and Fair uses weak_pass; Weak and every other value fall through
        /// to risky_pass.
        /// </summary>
        public Uri GeneratorStrengthIconPath
        {
            get => GeneratorStrength switch
            {
                "Strong" => new Uri("pack://application:,,,/Resources/Images/strong_pass.png"),
                "Fair" => new Uri("pack://application:,,,/Resources/Images/weak_pass.png"),
                _ => new Uri("pack://application:,,,/Resources/Images/risky_pass.png"),
            };
        }

        public bool IsSuggestionCopied
        {
            get => _isSuggestionCopied;
            set { _isSuggestionCopied = value; NotifyOfPropertyChange(() => IsSuggestionCopied); }
        }
        private bool _isSuggestionCopied;

        /// <summary>
        /// Copies only a non-empty suggestion and raises IsSuggestionCopied for two seconds.
        /// </summary>
        public void CopySuggestion()
        {
            if (string.IsNullOrEmpty(_generatedSuggestion))
                return;

            System.Windows.Clipboard.SetText(_generatedSuggestion);
            IsSuggestionCopied = true;

            // Every copy creates its own one-shot timer, which clears the flag and stops itself on
            // its first tick.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(2)
            };
            timer.Tick += (s, e) =>
            {
                IsSuggestionCopied = false;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Builds a new brush on each read from a fixed hex code per rating.
        /// </summary>
        public Brush GeneratorStrengthColor
        {
            get
            {
                var strength = GeneratorStrength;
                var hex = strength switch
                {
                    "Weak" => "#EF4444",
                    "Fair" => "#F97316",
                    "Strong" => "#12B76A",
                    _ => "#FFFFFF",
                };
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
        }

        /// <summary>
        /// Scores one point each for length ≥12, length ≥16, uppercase, lowercase, digit and a
        /// symbol from the generator's set, giving 0 to 6.
        /// </summary>
        private static string EvaluatePasswordStrength(string password)
        {
            password = password ?? string.Empty;
            if (password.Length == 0) return "Weak";

            int score = 0;
            var hasMinLength = password.Length >= 12;
            var hasBetterLength = password.Length >= 16;
            var hasUpper = password.Any(char.IsUpper);
            var hasLower = password.Any(char.IsLower);
            var hasDigit = password.Any(char.IsDigit);
            // Only symbols in this list score, so spaces or other punctuation add nothing here
            // even though MeetsComplexityRequirement counts them.
            var hasSymbol = password.Any(ch => "!@#$%^&*()-_=+[]{}|;:,.<>?".Contains(ch));

            if (hasMinLength) score++;
            if (hasBetterLength) score++;
            if (hasUpper) score++;
            if (hasLower) score++;
            if (hasDigit) score++;
            if (hasSymbol) score++;

            // 0 to 2 is Weak, 3 to 4 is Fair and 5 to 6 is Strong; for example, 12 characters
            // mixing upper, lower and digits scores 4, which is Fair.
            if (score <= 2) return "Weak";
            if (score <= 4) return "Fair";
            return "Strong";
        }

        /// <summary>
        /// Generates before opening so each open shows a fresh suggestion; the IsGeneratorOpen
        /// setter then skips its own generation because the suggestion is no longer empty.
        /// </summary>
        public void ToggleGenerator()
        {
            if (!_isGeneratorOpen)
                RegenerateSuggestion();
            IsGeneratorOpen = !_isGeneratorOpen;
        }

        /// <summary>
        /// Steps that would leave the range are ignored rather than clamped: at 10, a delta of -5
        /// does nothing instead of going to 8.
        /// </summary>
        public void AdjustGeneratorLength(int delta)
        {
            var next = _generatorLength + delta;
            if (next >= MinGeneratorLength && next <= MaxGeneratorLength)
                GeneratorLength = next;
        }

        /// <summary>
        /// Lowercase letters are always in the pool and the other classes are added per toggle. One
        /// character of each enabled class is forced in, so every enabled class appears at least
        /// once.
        /// </summary>
        public void RegenerateSuggestion()
        {
            var pool = "abcdefghijklmnopqrstuvwxyz";
            if (_generatorUseUpper)   pool += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            if (_generatorUseDigits)  pool += "0123456789";
            if (_generatorUseSymbols) pool += "!@#$%^&*()-_=+[]{}|;:,.<>?";

            // With all classes enabled this holds four characters, placed at the start of the
            // array before shuffling.
            var requiredChars = new List<char> { GenRng("abcdefghijklmnopqrstuvwxyz") };
            if (_generatorUseUpper)   requiredChars.Add(GenRng("ABCDEFGHIJKLMNOPQRSTUVWXYZ"));
            if (_generatorUseDigits)  requiredChars.Add(GenRng("0123456789"));
            if (_generatorUseSymbols) requiredChars.Add(GenRng("!@#$%^&*()-_=+[]{}|;:,.<>?"));

            var targetLength = Math.Max(MinGeneratorLength, _generatorLength);
            var arr = new char[targetLength];

            for (int i = 0; i < targetLength; i++)
                arr[i] = GenRng(pool);

            // Overwrites the first slots with the forced characters; with length 16 and all
            // classes, 4 slots are forced and 12 come from the full pool.
            for (int i = 0; i < requiredChars.Count && i < targetLength; i++)
                arr[i] = requiredChars[i];

            // The shuffle moves the forced characters away from the leading positions.
            GenShuffle(arr);
            GeneratedSuggestion = new string(arr);
        }

        /// <summary>
        /// Goes through the Value setter, so the field's normalization applies to the suggestion;
        /// the generator closes even when there was nothing to use.
        /// </summary>
        public void UseSuggestedPassword()
        {
            if (!string.IsNullOrEmpty(_generatedSuggestion))
                Value = _generatedSuggestion;
            IsGeneratorOpen = false;
        }

        /// <summary>
        /// Draws four random bytes, reads them as an int and reduces the absolute value modulo the
        /// pool length to pick one character; a new generator is created for each call.
        /// </summary>
        private static char GenRng(string pool)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return pool[Math.Abs(BitConverter.ToInt32(bytes, 0)) % pool.Length];
        }

        /// <summary>
        /// Fisher–Yates shuffle from the end, swapping each slot with a random index in 0..i, using
        /// one generator for the whole pass.
        /// </summary>
        private static void GenShuffle(char[] arr)
        {
            using var rng = RandomNumberGenerator.Create();
            for (int i = arr.Length - 1; i > 0; i--)
            {
                var b = new byte[4];
                rng.GetBytes(b);
                int j = Math.Abs(BitConverter.ToInt32(b, 0)) % (i + 1);
                var t = arr[i]; arr[i] = arr[j]; arr[j] = t;
            }
        }
    }
}
