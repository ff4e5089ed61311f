/*
 * Generates random passwords from selectable character classes and shows them, with a strength
 * rating, in a WPF view through Caliburn.Micro change notifications. The setters for length and
 * for each character-class flag store the value and call RegeneratePassword. RegeneratePassword
 * builds a character pool, draws random characters, forces one character from each enabled class,
 * shuffles, and raises the strength properties. All randomness comes from RandomNumberGenerator
 * through FillBytes. The password can be copied to the clipboard with a timed IsCopied flag, or
 * handed to the vault tab reached through HomeViewModel. The vault tab either opens an add form at
 * once or queues it until the vault is unlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack
{
    public class PasswordGeneratorViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// These are the four class alphabets. BuildCharacterPool joins the enabled ones, so with
        /// every class enabled the pool holds 26+26+10+26 = 88 characters.
        /// </summary>
        private const string LowercaseChars = "abcdefghijklmnopqrstuvwxyz";
        private const string UppercaseChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string DigitChars = "0123456789";
        private const string SymbolChars = "!@#$%^&*()_+-=[]{}|;:,.<>?";

        private readonly HomeViewModel _homeViewModel;
        private string _generatedPassword;
        /// <summary>
        /// Starts at 30, which is inside the 8 to 64 range that the PasswordLength setter enforces;
        /// the constructor's first RegeneratePassword uses this value as is.
        /// </summary>
        private int _passwordLength = 30;
        private bool _isAutoFillAndAutoSaveEnabled = true;
        private bool _useCapitalLetters = true;
        private bool _useDigits = true;
        private bool _useSymbols = true;

        public PasswordGeneratorViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Password Generator";
            // Generates a password right away so GeneratedPassword and the strength properties
            // hold values before the view first binds to them.
            RegeneratePassword();
        }

        public string Title => "Password Generator";
        public Style Icon => null;
        public Uri IconPath => null;
        public Uri IconPathSelected => null;

        public string GeneratedPassword
        {
            get => _generatedPassword;
            set
            {
                if (_generatedPassword == value) return;
                _generatedPassword = value;
                NotifyOfPropertyChange(() => GeneratedPassword);
            }
        }

        /// <summary>
        /// Takes a list snapshot of the vault tab's menu types and falls back to an empty sequence
        /// when the home view model or the vault tab is null. HasPasswordAddOptions evaluates this
        /// again on every read.
        /// </summary>
        public IEnumerable<VaultItemTypeDisplay> PasswordAddOptions => _homeViewModel?.PasswordVaultTab?.GeneratedPasswordAddMenuItemTypes.ToList() ?? Enumerable.Empty<VaultItemTypeDisplay>();
        public bool HasPasswordAddOptions => PasswordAddOptions.Any();

        public int PasswordLength
        {
            get => _passwordLength;
            set
            {
                // Clamps the value to 8..64, so 5 becomes 8 and 100 becomes 64. The comparison
                // uses the clamped value, so writing 100 while the length is already 64 neither
                // notifies nor regenerates.
                var sanitized = Math.Max(8, Math.Min(64, value));
                if (_passwordLength == sanitized) return;
                _passwordLength = sanitized;
                NotifyOfPropertyChange(() => PasswordLength);
                RegeneratePassword();
            }
        }

        public bool IsAutoFillAndAutoSaveEnabled
        {
            get => _isAutoFillAndAutoSaveEnabled;
            set
            {
                if (_isAutoFillAndAutoSaveEnabled == value) return;
                _isAutoFillAndAutoSaveEnabled = value;
                NotifyOfPropertyChange(() => IsAutoFillAndAutoSaveEnabled);
            }
        }

        public bool UseCapitalLetters
        {
            get => _useCapitalLetters;
            set
            {
                if (_useCapitalLetters == value) return;
                _useCapitalLetters = value;
                NotifyOfPropertyChange(() => UseCapitalLetters);
                RegeneratePassword();
            }
        }

        public bool UseDigits
        {
            get => _useDigits;
            set
            {
                if (_useDigits == value) return;
                _useDigits = value;
                NotifyOfPropertyChange(() => UseDigits);
                RegeneratePassword();
            }
        }

        public bool UseSymbols
        {
            get => _useSymbols;
            set
            {
                if (_useSymbols == value) return;
                _useSymbols = value;
                NotifyOfPropertyChange(() => UseSymbols);
                RegeneratePassword();
            }
        }


        /// <summary>
        /// Unlike the other setters, this one raises a change notice even when the value is
        /// unchanged.
        /// </summary>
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

        /// <summary>
        /// Holds the token for the pending reset of IsCopied; each copy replaces it.
        /// </summary>
        private CancellationTokenSource _copyCts;

        public async void CopyPassword()
        {
            if (string.IsNullOrWhiteSpace(GeneratedPassword))
                return;

            Clipboard.SetText(GeneratedPassword);

            // Cancelling the previous delay stops an earlier copy from clearing IsCopied partway
            // through this copy's window, so repeated clicks restart the two-second timer.
            _copyCts?.Cancel();
            _copyCts = new CancellationTokenSource();

            IsCopied = true;

            try
            {
                // After 2000 ms IsCopied goes back to false. If a later copy cancels the token,
                // the delay throws TaskCanceledException and the catch leaves IsCopied as the
                // newer call set it.
                await Task.Delay(2000, _copyCts.Token);
                IsCopied = false;
            }
            catch (TaskCanceledException)
            {
                // Ignore cancellation
            }
        }

        /// <summary>
        /// Scores one point each for length &gt;= 12, length &gt;= 16, an uppercase letter, a
        /// lowercase letter, a digit and a symbol from its own list; 0 to 2 is Weak, 3 to 4 is
        /// Fair, 5 to 6 is Strong. Example: a 30-character password with all four classes scores 6
        /// (Strong), and an 8-character lowercase-only one scores 1 (Weak).
        /// </summary>
        public string PasswordStrengthLabel
        {
            get
            {
                var password = GeneratedPassword ?? string.Empty;
                if (password.Length == 0)
                {
                    return "Weak Password";
                }

                int score = 0;

                bool hasMinLength = password.Length >= 12;
                bool hasGoodLength = password.Length >= 16;
                bool hasUpper = password.Any(char.IsUpper);
                bool hasLower = password.Any(char.IsLower);
                bool hasDigit = password.Any(char.IsDigit);
                bool hasSymbol = password.Any(ch => "!@#$%^&*()-_=+[]{}|;:,.<>?".Contains(ch));

                if (hasMinLength) score++;
                if (hasGoodLength) score++;
                if (hasUpper) score++;
                if (hasLower) score++;
                if (hasDigit) score++;
                if (hasSymbol) score++;

                if (score <= 2)
                {
                    return "Weak Password";
                }

                if (score <= 4)
                {
                    return "Fair Password";
                }

                return "Strong Password";
            }
        }

        /// <summary>
        /// This property and PasswordStrengthBrush work out the label again on every read. Only
        /// RegeneratePassword raises their change notices, so setting GeneratedPassword directly
        /// does not refresh them.
        /// </summary>
        public Uri PasswordStrengthIconPath
        {
            get
            {
                if (PasswordStrengthLabel == "Strong Password")
                    return new Uri("pack://application:,,,/Resources/Images/strong_pass.png");
                if (PasswordStrengthLabel == "Fair Password")
                    return new Uri("pack://application:,,,/Resources/Images/weak_pass.png");
                return new Uri("pack://application:,,,/Resources/Images/risky_pass.png");
            }
        }
        public System.Windows.Media.Brush PasswordStrengthBrush
        {
            get
            {
                if (PasswordStrengthLabel == "Strong Password")
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#12B76A"));
                if (PasswordStrengthLabel == "Fair Password")
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F97316"));
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            }
        }

        public void RegeneratePassword()
        {
            var characterPool = BuildCharacterPool();
            if (string.IsNullOrEmpty(characterPool))
            {
                UseCapitalLetters = true;
                UseDigits = true;
                characterPool = BuildCharacterPool();
            }

            // Holds one random character per enabled class, so at most four. Since PasswordLength
            // is at least 8, they always fit.
            var requiredCharacters = BuildRequiredCharacters();
            var passwordArray = new char[PasswordLength];
            var randomBytes = new byte[4];

            // Each position takes a random 32-bit value modulo the pool size. Example with all
            // classes on: 1000 % 88 = 32, which falls in the uppercase block (26 to 51) at offset
            // 6, giving 'G'.
            for (int index = 0; index < passwordArray.Length; index++)
            {
                FillBytes(randomBytes);
                var selectedIndex = (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)characterPool.Length);
                passwordArray[index] = characterPool[selectedIndex];
            }

            // Overwrites the leading positions with the required characters so that each enabled
            // class appears at least once. Without the shuffle that follows, they would always sit
            // at the start in a fixed class order.
            for (int index = 0; index < requiredCharacters.Length && index < passwordArray.Length; index++)
            {
                passwordArray[index] = requiredCharacters[index];
            }

            Shuffle(passwordArray);
            GeneratedPassword = new string(passwordArray);
            // The strength properties are derived from GeneratedPassword, but its setter does not
            // notify them, so they are raised here.
            NotifyOfPropertyChange(() => PasswordStrengthLabel);
            NotifyOfPropertyChange(() => PasswordStrengthBrush);
            NotifyOfPropertyChange(() => PasswordStrengthIconPath);
        }

        public void UsePasswordInVault()
        {
            // Copies first, so the clipboard holds the password even when there is no vault tab to
            // switch to.
            CopyPassword();

            if (_homeViewModel?.PasswordVaultTab == null)
            {
                return;
            }

            _homeViewModel.SelectedNavigationItem = _homeViewModel.PasswordVaultTab;
        }

        /// <summary>
        /// Returns false without touching the vault tab when there is no tab or the password is
        /// blank. Otherwise it closes the tab's open menus, lets the tab prepare its add-menu
        /// types, and reports whether any exist.
        /// </summary>
        public async Task<bool> PrepareAddOptionsAsync()
        {
            var vaultTab = _homeViewModel?.PasswordVaultTab;
            if (vaultTab == null || string.IsNullOrWhiteSpace(GeneratedPassword))
            {
                return false;
            }

            vaultTab.CloseAddMenu();
            vaultTab.CloseFolderMenu();
            vaultTab.CloseItemMenu();
            // ConfigureAwait(false) lets the continuation run off the UI thread, so the notices
            // and the read of HasPasswordAddOptions are sent to the dispatcher. hasOptions is set
            // inside that delegate before the await completes.
            await vaultTab.PrepareGeneratedPasswordAddMenuAsync().ConfigureAwait(false);
            bool hasOptions = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                NotifyOfPropertyChange(() => PasswordAddOptions);
                NotifyOfPropertyChange(() => HasPasswordAddOptions);
                hasOptions = HasPasswordAddOptions;
            });
            return hasOptions;
        }

        /// <summary>
        /// Brings the vault tab forward on the UI thread, then passes it the type and the current
        /// password. The request is queued for after unlock when the vault is locked and opened at
        /// once otherwise.
        /// </summary>
        public async void OpenGeneratedPasswordAddType(VaultItemTypeDisplay type)
        {
            var vaultTab = _homeViewModel?.PasswordVaultTab;
            if (vaultTab == null || type == null || string.IsNullOrWhiteSpace(GeneratedPassword))
            {
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _homeViewModel.OpenPrimaryTab(vaultTab);
            });

            if (!vaultTab.IsVaultUnlocked)
            {
                vaultTab.QueueGeneratedPasswordAddAfterUnlock(type, GeneratedPassword);
                return;
            }

            await vaultTab.OpenGeneratedPasswordAddTypeAsync(type, GeneratedPassword).ConfigureAwait(false);
        }

        private string BuildCharacterPool()
        {
            // Starts from the lowercase letters and appends each enabled class in a fixed order:
            // upper, digits, symbols.
            var builder = new StringBuilder(LowercaseChars);
            if (UseCapitalLetters)
            {
                builder.Append(UppercaseChars);
            }

            if (UseDigits)
            {
                builder.Append(DigitChars);
            }

            if (UseSymbols)
            {
                builder.Append(SymbolChars);
            }

            return builder.ToString();
        }

        private string BuildRequiredCharacters()
        {
            var builder = new StringBuilder();
            builder.Append(GetRandomCharacter(LowercaseChars));

            if (UseCapitalLetters)
            {
                builder.Append(GetRandomCharacter(UppercaseChars));
            }

            if (UseDigits)
            {
                builder.Append(GetRandomCharacter(DigitChars));
            }

            if (UseSymbols)
            {
                builder.Append(GetRandomCharacter(SymbolChars));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Picks one character from source using a random 32-bit value modulo its length, so source
        /// must not be empty.
        /// </summary>
        private static char GetRandomCharacter(string source)
        {
            var randomBytes = new byte[4];
            FillBytes(randomBytes);
            var index = (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)source.Length);
            return source[index];
        }

        /// <summary>
        /// Shuffles in place using Fisher–Yates. It walks from the last index down to 1 and swaps
        /// each slot with a random index from 0 up to and including itself. Arrays of length 0 or 1
        /// stay unchanged.
        /// </summary>
        private static void Shuffle(char[] chars)
        {
            var randomBytes = new byte[4];
            for (int index = chars.Length - 1; index > 0; index--)
            {
                FillBytes(randomBytes);
                var swapIndex = (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)(index + 1));
                var temp = chars[index];
                chars[index] = chars[swapIndex];
                chars[swapIndex] = temp;
            }
        }

        private static void FillBytes(byte[] buffer)
        {
            // Fills the whole buffer with cryptographically strong bytes, creating and disposing a
            // generator on every call.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
        }


    }
}
