/*
 * These are the display-side types for the password vault screen. They include the sort and
 * shared-view enums nested in the view model, the folder and item-type rows, the template groups
 * and list items, and the editable website and field rows. Item-type rows come from factory
 * methods that turn an API type, a password entry or a fixed pseudo-entry into a label, a Lucide
 * icon and a stroke color. Names are folded into a few canonical categories, and those categories
 * also set a sort priority. Template groups never change after construction, so filtering returns
 * a group rather than changing one. Selection, menu and check flags raise change notifications for
 * bound views, but most other properties are plain auto-properties that do not.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using MahApps.Metro.IconPacks;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// None is the first member, so an unset field of this type reads as None.
        /// </summary>
        private enum VaultSortColumn
        {
            None,
            Title,
            LastUsed,
            LastModified,
            CreatedAt,
            Folder,
        }

        /// <summary>
        /// None is the first member and therefore the default value, meaning no shared view is
        /// active.
        /// </summary>
        public enum SharedViewMode
        {
            None,
            SharedByMe,
            SharedOnMe,
            SecureLinks,
        }
    }

    /// <summary>
    /// Only IsSelected, IsMenuOpen and IsEditorSelected raise change notifications. Changing any
    /// other property after binding, including the inputs to SharedByDisplay, will not refresh the
    /// view.
    /// </summary>
    public class FolderDisplay : PropertyChangedBase
    {
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Color { get; set; }
        public int? SortOrder { get; set; }
        public string ParentFolderId { get; set; }
        public string Status { get; set; }
        public int MemberCount { get; set; }
        public bool IsSharedFolder { get; set; }
        public bool IsPendingShare { get; set; }
        public string SharedByEmail { get; set; } = string.Empty;
        /// <summary>
        /// This is false for zero and for any negative count.
        /// </summary>
        public bool HasMemberCount => MemberCount > 0;
        public string SharedByDisplay
        {
            get
            {
                // A pending share shows "Pending", or "Pending — " plus the email when one is set.
                // A non-pending share shows "by " plus the email, or an empty string when there is
                // no email.
                if (IsPendingShare)
                    return string.IsNullOrEmpty(SharedByEmail) ? "Pending" : $"Pending — {SharedByEmail}";
                return string.IsNullOrEmpty(SharedByEmail) ? string.Empty : $"by {SharedByEmail}";
            }
        }
        public MahApps.Metro.IconPacks.PackIconLucideKind LucideIcon { get; set; }
        public System.Drawing.Color IconStroke { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // This notifies on every assignment, even when the value does not change.
            set { _isSelected = value; NotifyOfPropertyChange(() => IsSelected); }
        }

        private bool _isMenuOpen;
        public bool IsMenuOpen
        {
            get => _isMenuOpen;
            set { _isMenuOpen = value; NotifyOfPropertyChange(() => IsMenuOpen); }
        }

        private bool _isEditorSelected;
        public bool IsEditorSelected
        {
            get => _isEditorSelected;
            set { _isEditorSelected = value; NotifyOfPropertyChange(() => IsEditorSelected); }
        }

        /// <summary>
        /// Both image paths are constants and do not depend on the selection state.
        /// </summary>
        public string IconPath => "/Resources/Images/folder.png";
        public string SelectedIconPath => "/Resources/Images/folder_selected.png";
    }

    public class VaultItemTypeDisplay : PropertyChangedBase
    {
        /// <summary>
        /// This is parsed once and used as the stroke for every row whose color is not taken from
        /// an API type.
        /// </summary>
        private static readonly System.Drawing.Color DefaultIconStroke = ColorFromHex("#5D6679");
        /// <summary>
        /// Keys are matched case-insensitively. FromApiType reads this map only when the icon name
        /// does not parse directly as a Lucide enum member. For example, "Globe" resolves through
        /// the enum and never reaches this map. Several keys share the same glyph, such as "Key"
        /// and "Password", which both map to KeyRound.
        /// </summary>
        private static readonly Dictionary<string, IconStyle> IconMap =
            new Dictionary<string, IconStyle>(StringComparer.OrdinalIgnoreCase)
            {
                { "Globe", new IconStyle(PackIconLucideKind.Globe, "#3B82F6") },
                { "Lock", new IconStyle(PackIconLucideKind.Lock, "#3B82F6") },
                { "Key", new IconStyle(PackIconLucideKind.KeyRound, "#F59E0B") },
                { "CreditCard", new IconStyle(PackIconLucideKind.CreditCard, "#FACC15") },
                { "Wifi", new IconStyle(PackIconLucideKind.BadgeInfo, "#727272") },
                { "Note", new IconStyle(PackIconLucideKind.NotebookPen, "#727272") },
                { "Document", new IconStyle(PackIconLucideKind.FileText, "#9CA3AF") },
                { "File", new IconStyle(PackIconLucideKind.Folder, "#9CA3AF") },
                { "Identity", new IconStyle(PackIconLucideKind.Badge, "#9CA3AF") },
                { "Server", new IconStyle(PackIconLucideKind.Server, "#38BDF8") },
                { "Database", new IconStyle(PackIconLucideKind.Database, "#A78BFA") },
                { "Email", new IconStyle(PackIconLucideKind.Mail, "#F97316") },
                { "Phone", new IconStyle(PackIconLucideKind.Phone, "#727272") },
                { "Shield", new IconStyle(PackIconLucideKind.Shield, "#9CA3AF") },
                { "Star", new IconStyle(PackIconLucideKind.Star, "#FACC15") },
                { "Code", new IconStyle(PackIconLucideKind.Code, "#60A5FA") },
                { "Api", new IconStyle(PackIconLucideKind.FileCode, "#60A5FA") },
                { "Bank", new IconStyle(PackIconLucideKind.BadgeCent, "#FACC15") },
                { "User", new IconStyle(PackIconLucideKind.User, "#9CA3AF") },
                { "Password", new IconStyle(PackIconLucideKind.KeyRound, "#F59E0B") },
                { "SecureNote", new IconStyle(PackIconLucideKind.NotebookPen, "#727272") },
                { "WifiPassword", new IconStyle(PackIconLucideKind.BadgeInfo, "#727272") }
            };

        /// <summary>
        /// This pairs a glyph with an unparsed hex color string. The color is parsed only when the
        /// style is used.
        /// </summary>
        private sealed class IconStyle
        {
            public IconStyle(PackIconLucideKind icon, string hexColor)
            {
                Icon = icon;
                HexColor = hexColor;
            }

            public PackIconLucideKind Icon { get; private set; }
            public string HexColor { get; private set; }
        }

        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public MahApps.Metro.IconPacks.PackIconLucideKind LucideIcon { get; set; }
        public Color IconStroke { get; set; }
        public bool IsAll { get; set; }
        public bool IsTemplateMenuEntry { get; set; }

        private int _itemCount;
        public int ItemCount
        {
            get => _itemCount;
            set
            {
                // Assigning the same count is a no-op, so no redundant notification is raised.
                if (_itemCount == value) return;
                _itemCount = value;
                NotifyOfPropertyChange(() => ItemCount);
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; NotifyOfPropertyChange(() => IsSelected); }
        }

        private bool _isMenuOpen;
        public bool IsMenuOpen
        {
            get => _isMenuOpen;
            set { _isMenuOpen = value; NotifyOfPropertyChange(() => IsMenuOpen); }
        }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set { _isChecked = value; NotifyOfPropertyChange(() => IsChecked); }
        }

        /// <summary>
        /// The checks run in order and the first match wins. IsAll is tested first, so "All Items"
        /// gets the vault icon. A name such as "Secure Password" contains "password" and gets
        /// password_lock.png, not note.png. A name like "Web Account" matches nothing and returns
        /// an empty string.
        /// </summary>
        public string IconPath
        {
            get
            {
                var lower = (Name ?? string.Empty).Trim().ToLowerInvariant();
                if (IsAll) return "/Resources/Images/vault_icon.png";
                if (lower.IndexOf("password", StringComparison.Ordinal) >= 0) return "/Resources/Images/password_lock.png";
                if (lower.IndexOf("secure", StringComparison.Ordinal) >= 0) return "/Resources/Images/note.png";
                if (lower.IndexOf("document", StringComparison.Ordinal) >= 0) return "/Resources/Images/diploma.png";
                if (lower.IndexOf("credit", StringComparison.Ordinal) >= 0 || lower.IndexOf("card", StringComparison.Ordinal) >= 0) return "/Resources/Images/card.png";
                if (lower.IndexOf("wifi", StringComparison.Ordinal) >= 0) return "/Resources/Images/wifi.png";
                return string.Empty;
            }
        }

        /// <summary>
        /// The argument t must not be null, because Uuid and Code are read without a null check. If
        /// t.Icon parses as an enum name, that icon is used with the default gray stroke and
        /// t.Color is ignored. Otherwise the icon comes from IconMap, or from Folder with #9CA3AF
        /// when there is no entry. In that case the stroke is t.Color when it parses, and the map's
        /// color otherwise.
        /// </summary>
        public static VaultItemTypeDisplay FromApiType(VaultItemType t)
        {
            var resolvedIcon = ResolveIconName(t?.Icon);
            var stroke = DefaultIconStroke;
            if (resolvedIcon == null)
            {
                IconStyle style;
                if (t?.Icon == null || !IconMap.TryGetValue(t.Icon, out style))
                    style = new IconStyle(PackIconLucideKind.Folder, "#9CA3AF");
                resolvedIcon = style.Icon;
                stroke = ColorFromHexOrDefault(t?.Color, ColorFromHex(style.HexColor));
            }
            return new VaultItemTypeDisplay
            {
                Uuid = t.Uuid,
                Name = NormalizeDisplayName(t?.Code, t?.Name),
                Code = t.Code,
                LucideIcon = resolvedIcon.Value,
                IconStroke = stroke,
                IsAll = false
            };
        }

        /// <summary>
        /// This takes the icon straight from the entry but always uses the default stroke, because
        /// an entry carries no type color here.
        /// </summary>
        public static VaultItemTypeDisplay FromEntry(PasswordEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            return new VaultItemTypeDisplay
            {
                Uuid = entry.TypeUuid,
                Name = NormalizeDisplayName(entry.TypeCode, entry.TypeName),
                Code = entry.TypeCode,
                LucideIcon = entry.LucideIcon,
                IconStroke = DefaultIconStroke,
                IsAll = false
            };
        }

        /// <summary>
        /// This is a pseudo-row with a null Uuid. IsAll is true, which is what makes IconPath
        /// return the vault image.
        /// </summary>
        public static VaultItemTypeDisplay AllItems()
        {
            return new VaultItemTypeDisplay
            {
                Uuid = null,
                Name = "All Items",
                Code = string.Empty,
                LucideIcon = MahApps.Metro.IconPacks.PackIconLucideKind.Shield,
                IconStroke = DefaultIconStroke,
                IsAll = true
            };
        }

        /// <summary>
        /// This is a sentinel row. The "__template__" Uuid and the IsTemplateMenuEntry flag
        /// separate it from real item types.
        /// </summary>
        public static VaultItemTypeDisplay TemplateMenu()
        {
            return new VaultItemTypeDisplay
            {
                Uuid = "__template__",
                Name = "Add from template",
                Code = "template",
                LucideIcon = MahApps.Metro.IconPacks.PackIconLucideKind.FileCode,
                IconStroke = DefaultIconStroke,
                IsAll = false,
                IsTemplateMenuEntry = true
            };
        }

        /// <summary>
        /// ColorTranslator.FromHtml accepts "#RRGGBB" and named colors, and throws on text it
        /// cannot parse. Call ColorFromHexOrDefault when the input may be invalid.
        /// </summary>
        public static Color ColorFromHex(string hex)
        {
            return System.Drawing.ColorTranslator.FromHtml(hex);
        }

        /// <summary>
        /// This exposes the private normalization to the rest of the assembly, so sort keys use the
        /// same canonical names as the labels.
        /// </summary>
        internal static string NormalizeDisplayNameForSorting(string code, string name)
        {
            return NormalizeDisplayName(code, name);
        }

        /// <summary>
        /// The four canonical categories rank first in a fixed order: Web Account 0, Secure Notes
        /// 1, Bank 2, WiFi 3. Every other name gets 10, so all of them tie with each other.
        /// </summary>
        internal static int GetDisplayPriority(string code, string name)
        {
            var normalized = NormalizeDisplayName(code, name);
            if (string.Equals(normalized, "Web Account", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(normalized, "Secure Notes", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(normalized, "Bank", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(normalized, "WiFi", StringComparison.OrdinalIgnoreCase)) return 3;
            return 10;
        }

        /// <summary>
        /// Both code and name are trimmed and lowercased, and the rules are tried in order. For
        /// example, the name "Home WiFi Card" matches the WiFi rule before the Bank rule and
        /// becomes "WiFi". The code "web_account" becomes "Web Account" whatever the name is.
        /// </summary>
        private static string NormalizeDisplayName(string code, string name)
        {
            var normalizedCode = (code ?? string.Empty).Trim().ToLowerInvariant();
            var trimmedName = (name ?? string.Empty).Trim();
            var normalizedName = trimmedName.ToLowerInvariant();

            if (normalizedCode == "password" || normalizedCode == "web_account" || normalizedName.IndexOf("web account", StringComparison.Ordinal) >= 0 || normalizedName.IndexOf("website", StringComparison.Ordinal) >= 0)
                return "Web Account";
            if (normalizedCode == "secure_note" || normalizedName.IndexOf("secure note", StringComparison.Ordinal) >= 0)
                return "Secure Notes";
            if (normalizedCode == "wifi_password" || normalizedName.IndexOf("wifi", StringComparison.Ordinal) >= 0)
                return "WiFi";
            // Here "bank" is a substring test on both the code and the name, while "card" is an
            // exact match on the code but a substring test on the name. So the name "Gift cards"
            // maps to "Bank".
            if (normalizedCode.IndexOf("bank", StringComparison.Ordinal) >= 0 || normalizedCode == "card" || normalizedName.IndexOf("bank", StringComparison.Ordinal) >= 0 || normalizedName.IndexOf("card", StringComparison.Ordinal) >= 0)
                return "Bank";

            // When nothing matches, the trimmed name keeps its original casing. A blank name
            // becomes "Item".
            return string.IsNullOrWhiteSpace(trimmedName) ? "Item" : trimmedName;
        }

        public static Color ColorFromHexOrDefault(string hex, Color fallback)
        {
            // Blank input returns the fallback without trying to parse. Any parse exception is
            // swallowed and also returns the fallback.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                return ColorFromHex(hex);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The name is trimmed, a leading "Lucide" is removed in any case, separator characters are
        /// trimmed, and only letters and digits are kept. The result is then parsed
        /// case-insensitively. For example, " Lucide:key-round " becomes ":key-round", then
        /// "key-round", then "keyround", which gives KeyRound.
        /// </summary>
        public static PackIconLucideKind? ResolveIconName(string rawIcon)
        {
            if (string.IsNullOrWhiteSpace(rawIcon))
            {
                return null;
            }

            var iconName = rawIcon.Trim();
            if (iconName.StartsWith("Lucide", StringComparison.OrdinalIgnoreCase))
            {
                iconName = iconName.Substring("Lucide".Length);
            }
            iconName = iconName.TrimStart(':', '-', '_', ' ');
            // Removing every non-alphanumeric character turns kebab-case or snake_case names into
            // the concatenated form that matches enum member names.
            iconName = new string(iconName.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(iconName))
            {
                return null;
            }

            // Enum.TryParse also accepts a digits-only string and returns that number as an enum
            // value.
            if (Enum.TryParse(iconName, true, out PackIconLucideKind icon))
            {
                return icon;
            }

            return null;
        }
    }

    /// <summary>
    /// The constructor copies the templates into a read-only list, so later changes to the source
    /// sequence do not affect the group. Null templates give an empty group, and a blank name gives
    /// the title "Templates".
    /// </summary>
    public class VaultTemplateCategoryGroup
    {
        public VaultTemplateCategoryGroup(string name, IEnumerable<PasswordVaultTemplateListItem> templates)
        {
            Title = string.IsNullOrWhiteSpace(name) ? "Templates" : name;
            Templates = new ReadOnlyCollection<PasswordVaultTemplateListItem>((templates ?? Enumerable.Empty<PasswordVaultTemplateListItem>()).ToList());
        }

        public string Title { get; }
        public IReadOnlyList<PasswordVaultTemplateListItem> Templates { get; }
        public int TemplateCount => Templates.Count;

        /// <summary>
        /// The query is trimmed, so " bank " searches for "bank". A blank query returns this same
        /// instance. Otherwise a new group with the same title holds the templates whose title or
        /// category contains the query, ignoring case.
        /// </summary>
        public VaultTemplateCategoryGroup Filter(string query)
        {
            var normalizedQuery = (query ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                return this;
            }

            var items = Templates
                .Where(template =>
                    template.Title.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0
                    || template.CategoryName.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            return new VaultTemplateCategoryGroup(Title, items);
        }

        /// <summary>
        /// A null predicate returns this group unchanged. Null list items are skipped, but the
        /// predicate can still receive a null Template from an item that exists.
        /// </summary>
        public VaultTemplateCategoryGroup FilterByTemplate(Func<VaultTemplate, bool> predicate)
        {
            if (predicate == null)
            {
                return this;
            }

            var items = Templates
                .Where(template => template != null && predicate(template.Template))
                .ToList();
            return new VaultTemplateCategoryGroup(Title, items);
        }
    }

    public class PasswordVaultTemplateListItem
    {
        /// <summary>
        /// Null strings are stored as empty strings. This lets Filter call IndexOf on Title and
        /// CategoryName without null checks.
        /// </summary>
        public PasswordVaultTemplateListItem(string uuid, string title, string iconUrl, string categoryName, VaultTemplate template)
        {
            Uuid = uuid ?? string.Empty;
            Title = title ?? string.Empty;
            IconUrl = iconUrl ?? string.Empty;
            CategoryName = categoryName ?? string.Empty;
            Template = template;
        }

        public string Uuid { get; }
        public string Title { get; }
        public string IconUrl { get; }
        public string CategoryName { get; }
        public VaultTemplate Template { get; }
        public bool HasIconUrl => !string.IsNullOrWhiteSpace(IconUrl);
        /// <summary>
        /// This is the first character of the title in upper case, so "mail" gives "M". A blank
        /// title gives "T".
        /// </summary>
        public string FallbackGlyph
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Title))
                {
                    return "T";
                }

                return Title.Substring(0, 1).ToUpperInvariant();
            }
        }
    }

    /// <summary>
    /// Address starts as an empty string, but the setter stores null as given.
    /// </summary>
    public class PasswordVaultWebsiteRow : PropertyChangedBase
    {
        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                NotifyOfPropertyChange(() => Address);
            }
        }

        private string _address = string.Empty;
    }

    /// <summary>
    /// Label and Value store whatever they are given, including null. FieldType is different and
    /// coerces null to an empty string.
    /// </summary>
    public class PasswordVaultFieldRow : PropertyChangedBase
    {
        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                NotifyOfPropertyChange(() => Label);
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                NotifyOfPropertyChange(() => Value);
            }
        }

        public string FieldType
        {
            get => _fieldType;
            set
            {
                // Coercing null to empty means FieldType never reads as null after it is set.
                _fieldType = value ?? string.Empty;
                NotifyOfPropertyChange(() => FieldType);
            }
        }

        private string _label = string.Empty;
        private string _fieldType = string.Empty;
        private string _value = string.Empty;
    }
}
