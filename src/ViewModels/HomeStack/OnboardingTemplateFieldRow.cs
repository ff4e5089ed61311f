/*
 * Holds the state of one onboarding form field for data binding, and raises Caliburn.Micro change
 * notifications so that the properties derived from each stored value refresh together. The
 * field's kind (password, multiline, select, date, number or plain text) is worked out from
 * FieldType and from words inside Name. Every write to Value goes through a digits-only filter for
 * number fields, and choosing a select option or a date also writes that Value. Password fields
 * also get a generator: its length and character-class settings rebuild a random suggestion, which
 * is scored for strength and can be copied or used as the field's value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;

namespace Obdavex.ViewModels.HomeStack
{
    public class OnboardingTemplateFieldRow : PropertyChangedBase
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Placeholder { get; set; }
        public string HelpText { get; set; }
        public string FieldType { get; set; }
        public bool IsRequired { get; set; }
        public PackIconLucideKind? IconKind { get; set; }
        public bool HasIcon { get; set; }

        /// <summary>
        /// Appends "(Required)" directly after Label, with no space between them.
        /// </summary>
        public string DisplayLabel => IsRequired ? $"{Label}(Required)" : Label;

        /// <summary>
        /// The setter also notifies DateValue and both requirement checks, because all three are
        /// computed from the same stored text.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = NormalizeValue(value);
                NotifyOfPropertyChange(() => Value);
                NotifyOfPropertyChange(() => DateValue);
                NotifyOfPropertyChange(() => MeetsLengthRequirement);
                NotifyOfPropertyChange(() => MeetsComplexityRequirement);
            }
        }

        private string _value = string.Empty;
        private bool _isPasswordVisible;
        private bool _isGeneratorOpen;
        private string _generatedSuggestion = string.Empty;
        private bool _isSuggestionCopied;
        private const int MinGeneratorLength = 8;
        private const int MaxGeneratorLength = 64;
        /// <summary>
        /// Starts at 16 characters. The GeneratorLength setter keeps it within
        /// MinGeneratorLength..MaxGeneratorLength.
        /// </summary>
        private int _generatorLength = 16;
        private bool _generatorUseUpper = true;
        private bool _generatorUseDigits = true;
        private bool _generatorUseSymbols = true;

        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set
            {
                _isPasswordVisible = value;
                NotifyOfPropertyChange(() => IsPasswordVisible);
            }
        }

        /// <summary>
        /// Uses Placeholder when it has visible text, otherwise builds one from Label: a Label of
        /// "Email" gives "Enter your Email". When neither has text, the result is empty.
        /// </summary>
        public string PlaceholderText =>
            !string.IsNullOrWhiteSpace(Placeholder)
                ? Placeholder
                : (!string.IsNullOrWhiteSpace(Label) ? $"Enter your {Label}" : string.Empty);

        private OnboardingTemplateSelectOption _selectedOption;
        private ObservableCollection<OnboardingTemplateSelectOption> _options = new ObservableCollection<OnboardingTemplateSelectOption>();

        public ObservableCollection<OnboardingTemplateSelectOption> Options => _options;

        public bool HasHelpText => !string.IsNullOrWhiteSpace(HelpText);

        /// <summary>
        /// Also matches on Name, ignoring case, so a field named "confirmPassword" counts as a
        /// password even without FieldType "password".
        /// </summary>
        public bool IsPassword
        {
            get
            {
                var fieldType = (FieldType ?? string.Empty).Trim().ToLowerInvariant();
                var name = (Name ?? string.Empty).Trim().ToLowerInvariant();
                return fieldType == "password" || name.IndexOf("password", StringComparison.Ordinal) >= 0 || name.IndexOf("passcode", StringComparison.Ordinal) >= 0;
            }
        }

        public bool IsTextArea
        {
            get
            {
                var fieldType = (FieldType ?? string.Empty).Trim().ToLowerInvariant();
                return fieldType == "textarea" || fieldType == "multiline";
            }
        }

        public bool IsSelect
        {
            get
            {
                var fieldType = (FieldType ?? string.Empty).Trim().ToLowerInvariant();
                return fieldType == "select" || fieldType == "dropdown";
            }
        }

        public bool IsDate
        {
            get
            {
                var fieldType = (FieldType ?? string.Empty).Trim().ToLowerInvariant();
                return fieldType == "date";
            }
        }

        /// <summary>
        /// Matching on Name means a field whose name contains "number" (such as "phone_number")
        /// becomes numeric. Its Value is then stripped to digits by NormalizeValue.
        /// </summary>
        public bool IsNumber
        {
            get
            {
                var fieldType = (FieldType ?? string.Empty).Trim().ToLowerInvariant();
                var name = (Name ?? string.Empty).Trim().ToLowerInvariant();
                return fieldType == "number" || fieldType == "numeric" || name.IndexOf("number", StringComparison.Ordinal) >= 0 || name.IndexOf("quantity", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// Fallback for when no other kind matches. The other checks are independent of each other,
        /// so a date field whose Name contains "number" reports both IsDate and IsNumber.
        /// </summary>
        public bool IsStandardText => !IsPassword && !IsTextArea && !IsSelect && !IsDate && !IsNumber;

        /// <summary>
        /// A null sequence just empties the list. The first option is selected only when nothing is
        /// selected yet, and that selection also writes Value through SelectedOption.
        /// </summary>
        public void SetOptions(IEnumerable<OnboardingTemplateSelectOption> options)
        {
            _options.Clear();
            foreach (var option in options ?? Enumerable.Empty<OnboardingTemplateSelectOption>())
            {
                _options.Add(option);
            }

            if (_options.Count > 0 && _selectedOption == null)
            {
                SelectedOption = _options[0];
            }
            NotifyOfPropertyChange(() => Options);
        }

        public DateTime? DateValue
        {
            // Returns null when the stored text is not a date DateTime.TryParse accepts, such as
            // an empty value.
            get => DateTime.TryParse(_value, out var dt) ? dt : (DateTime?)null;
            set
            {
                // Writes the backing field directly in yyyy-MM-dd form. This skips NormalizeValue
                // and the requirement notifications that the Value setter raises.
                _value = value.HasValue ? value.Value.ToString("yyyy-MM-dd") : string.Empty;
                NotifyOfPropertyChange(() => DateValue);
                NotifyOfPropertyChange(() => Value);
            }
        }

        public bool MeetsLengthRequirement => (Value ?? string.Empty).Length >= 9;

        /// <summary>
        /// Each character falls into exactly one class, and anything that is not an upper-case
        /// letter, lower-case letter or digit counts as a symbol, spaces included. "Abc1!" passes;
        /// "Abc12" fails because it has no symbol.
        /// </summary>
        public bool MeetsComplexityRequirement
        {
            get
            {
                var text = Value ?? string.Empty;
                if (text.Length == 0) return false;
                bool hasUpper = false, hasLower = false, hasDigit = false, hasSymbol = false;
                foreach (var c in text)
                {
                    if (char.IsUpper(c)) hasUpper = true;
                    else if (char.IsLower(c)) hasLower = true;
                    else if (char.IsDigit(c)) hasDigit = true;
                    else hasSymbol = true;
                }
                return hasUpper && hasLower && hasDigit && hasSymbol;
            }
        }

        /// <summary>
        /// Acts only when the state actually changes. On opening, it raises a too-short length to
        /// the minimum and builds a suggestion only if none exists yet, so reopening keeps the
        /// previous suggestion.
        /// </summary>
        public bool IsGeneratorOpen
        {
            get => _isGeneratorOpen;
            set
            {
                if (_isGeneratorOpen == value) return;
                _isGeneratorOpen = value;
                NotifyOfPropertyChange(() => IsGeneratorOpen);

                if (_isGeneratorOpen)
                {
                    if (_generatorLength < MinGeneratorLength)
                    {
                        _generatorLength = MinGeneratorLength;
                        NotifyOfPropertyChange(() => GeneratorLength);
                    }

                    if (string.IsNullOrWhiteSpace(_generatedSuggestion))
                    {
                        RegenerateSuggestion();
                    }
                }
            }
        }

        public string GeneratedSuggestion
        {
            get => _generatedSuggestion;
            // Private because only RegenerateSuggestion writes it. The strength, label, icon and
            // has-strength properties are all computed from this text, so each one is notified
            // here.
            private set
            {
                _generatedSuggestion = value ?? string.Empty;
                NotifyOfPropertyChange(() => GeneratedSuggestion);
                NotifyOfPropertyChange(() => GeneratorStrength);
                NotifyOfPropertyChange(() => GeneratorStrengthLabel);
                NotifyOfPropertyChange(() => GeneratorStrengthIconPath);
                NotifyOfPropertyChange(() => HasGeneratorStrength);
            }
        }

        public int GeneratorLength
        {
            get => _generatorLength;
            set
            {
                // Clamps into the allowed range before comparing: 100 becomes 64 and 3 becomes 8.
                // A value that clamps to the current length neither notifies nor regenerates.
                var normalized = Math.Max(MinGeneratorLength, Math.Min(MaxGeneratorLength, value));
                if (_generatorLength == normalized) return;
                _generatorLength = normalized;
                NotifyOfPropertyChange(() => GeneratorLength);
                RegenerateSuggestion();
            }
        }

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
        /// Recomputed on each read from the current suggestion rather than stored.
        /// </summary>
        public string GeneratorStrength => EvaluatePasswordStrength(_generatedSuggestion);

        public bool HasGeneratorStrength => !string.IsNullOrEmpty(GeneratorStrength);

        public string GeneratorStrengthLabel
        {
            get
            {
                switch (GeneratorStrength)
                {
                    case "Weak":
                        return "Weak Password";
                    case "Fair":
                        return "Fair Password";
                    case "Strong":
                        return "Strong Password";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Maps "Strong" and "Fair" to their own images. Every other result, including "Weak", gets
        /// the third image.
        /// </summary>
        public Uri GeneratorStrengthIconPath
        {
            get
            {
                switch (GeneratorStrength)
                {
                    case "Strong":
                        return new Uri("pack://application:,,,/Resources/Images/strong_pass.png");
                    case "Fair":
                        return new Uri("pack://application:,,,/Resources/Images/weak_pass.png");
                    default:
                        return new Uri("pack://application:,,,/Resources/Images/risky_pass.png");
                }
            }
        }

        public bool IsSuggestionCopied
        {
            get => _isSuggestionCopied;
            set
            {
                _isSuggestionCopied = value;
                NotifyOfPropertyChange(() => IsSuggestionCopied);
            }
        }

        /// <summary>
        /// Also copies the option's Value into the field (or empty for null), so the field's value
        /// follows the dropdown selection.
        /// </summary>
        public OnboardingTemplateSelectOption SelectedOption
        {
            get => _selectedOption;
            set
            {
                _selectedOption = value;
                Value = value != null ? value.Value : string.Empty;
                NotifyOfPropertyChange(() => SelectedOption);
            }
        }

        /// <summary>
        /// A value that does not parse, including a digit string too large for int, counts as 0, so
        /// increasing it gives "1".
        /// </summary>
        public void IncreaseNumber()
        {
            var current = ParseNumber(Value);
            Value = (current + 1).ToString();
        }

        public void DecreaseNumber()
        {
            var current = ParseNumber(Value);
            // Clamped so the value never goes below 0; decreasing "0" leaves "0".
            Value = Math.Max(0, current - 1).ToString();
        }

        public void CopySuggestion()
        {
            if (string.IsNullOrEmpty(_generatedSuggestion))
                return;

            // Uses the WPF Clipboard.
            Clipboard.SetText(_generatedSuggestion);
            IsSuggestionCopied = true;
        }

        /// <summary>
        /// Closes the generator even when there is no suggestion to apply.
        /// </summary>
        public void UseSuggestedPassword()
        {
            if (!string.IsNullOrEmpty(_generatedSuggestion))
            {
                Value = _generatedSuggestion;
            }
            IsGeneratorOpen = false;
        }

        /// <summary>
        /// Lower-case letters are always in the pool. Each enabled extra class is appended to the
        /// pool and also contributes one guaranteed character.
        /// </summary>
        public void RegenerateSuggestion()
        {
            var pool = "abcdefghijklmnopqrstuvwxyz";
            if (_generatorUseUpper) pool += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            if (_generatorUseDigits) pool += "0123456789";
            if (_generatorUseSymbols) pool += "!@#$%^&*()-_=+[]{}|;:,.<>?";

            var requirements = new List<char>();
            requirements.Add(GenRng("abcdefghijklmnopqrstuvwxyz"));
            if (_generatorUseUpper) requirements.Add(GenRng("ABCDEFGHIJKLMNOPQRSTUVWXYZ"));
            if (_generatorUseDigits) requirements.Add(GenRng("0123456789"));
            if (_generatorUseSymbols) requirements.Add(GenRng("!@#$%^&*()-_=+[]{}|;:,.<>?"));

            var length = Math.Max(MinGeneratorLength, _generatorLength);
            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = GenRng(pool);
            }

            // Overwrites the first slots with the guaranteed characters, so each enabled class
            // appears at least once. At most four requirements exist and length is at least 8, so
            // the length guard always holds here.
            for (int i = 0; i < requirements.Count && i < length; i++)
            {
                chars[i] = requirements[i];
            }

            // Shuffling afterwards spreads the guaranteed characters out of the leading positions.
            GenShuffle(chars);
            GeneratedSuggestion = new string(chars);
        }

        private string NormalizeValue(string rawValue)
        {
            var value = rawValue ?? string.Empty;
            // Non-number fields keep the text unchanged; number fields keep only digits, so
            // "1a2-3" becomes "123".
            if (!IsNumber) return value;
            return new string(value.Where(char.IsDigit).ToArray());
        }

        private static int ParseNumber(string rawValue)
        {
            return int.TryParse(rawValue, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Gives one point for each of: at least 12 characters, at least 16 characters, an
        /// upper-case letter, a lower-case letter, a digit, and a symbol from the generator's set.
        /// A score of 0–2 is Weak, 3–4 is Fair and 5–6 is Strong. For example, "Abcdef12" scores 3
        /// (Fair), and a 16-character mix of all four classes scores 6 (Strong).
        /// </summary>
        private static string EvaluatePasswordStrength(string password)
        {
            password = password ?? string.Empty;
            if (password.Length == 0)
                return "Weak";

            var score = 0;
            const string symbols = "!@#$%^&*()-_=+[]{}|;:,.<>?";
            var hasUpper = password.Any(char.IsUpper);
            var hasLower = password.Any(char.IsLower);
            var hasDigit = password.Any(char.IsDigit);
            var hasSymbol = password.Any(ch => symbols.Contains(ch));
            var hasLongLength = password.Length >= 12;
            var hasVeryLongLength = password.Length >= 16;

            if (hasLongLength) score += 1;
            if (hasVeryLongLength) score += 1;
            if (hasUpper) score += 1;
            if (hasLower) score += 1;
            if (hasDigit) score += 1;
            if (hasSymbol) score += 1;

            if (score <= 2) return "Weak";
            if (score <= 4) return "Fair";
            return "Strong";
        }

        /// <summary>
        /// Draws four bytes from the platform cryptographic generator, reads them as an int, and
        /// maps its absolute value into the pool by remainder.
        /// </summary>
        private static char GenRng(string pool)
        {
            var buf = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return pool[Math.Abs(BitConverter.ToInt32(buf, 0)) % pool.Length];
        }

        /// <summary>
        /// Fisher–Yates shuffle from the end: each position i is swapped with a random index j in
        /// 0..i.
        /// </summary>
        private static void GenShuffle(char[] arr)
        {
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                for (int i = arr.Length - 1; i > 0; i--)
                {
                    var buf = new byte[4];
                    rng.GetBytes(buf);
                    var j = Math.Abs(BitConverter.ToInt32(buf, 0)) % (i + 1);
                    var tmp = arr[i];
                    arr[i] = arr[j];
                    arr[j] = tmp;
                }
            }
        }
    }

    /// <summary>
    /// Immutable label/value pair for select fields; the constructor turns null arguments into
    /// empty strings.
    /// </summary>
    public class OnboardingTemplateSelectOption
    {
        public OnboardingTemplateSelectOption(string label, string value)
        {
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Label { get; }

        public string Value { get; }
    }
}
