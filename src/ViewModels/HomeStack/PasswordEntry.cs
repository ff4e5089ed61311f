/*
 * A list-row view model for one vault item: mostly plain data properties, a few change-notifying
 * flags (checked, menu open, icon load failure), and display properties computed each time they
 * are read. UpdateFrom copies another entry into this instance and then raises a whole-object
 * change notification, so bindings re-read every derived getter. Icon choice runs through
 * ItemIconPath, which tries a template's icon URL, then a brand image matched on site name or URL,
 * then the URL itself, then a local image chosen by type code. HasPrimaryIconLoadFailed turns off
 * both URL branches and re-notifies the properties built on them. ResolveBadgeLucideIcon and
 * IsSvgImagePath are static and need no instance.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Obdavex.ApiManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdavex.ViewModels.HomeStack
{
    public class PasswordEntry : PropertyChangedBase
    {
        private bool _isChecked;
        private bool _isMenuOpen;
        /// <summary>
        /// Backing field for HasPrimaryIconLoadFailed; while true, IconImageUrl is skipped by
        /// ItemIconPath and the brand and type fallbacks decide the icon.
        /// </summary>
        private bool _hasPrimaryIconLoadFailed;

        /// <summary>
        /// The constructor gives each new entry a fresh GUID string, but UpdateFrom overwrites it,
        /// so after a copy both entries share the source's Id.
        /// </summary>
        public string Id { get; set; }
        public string Uuid { get; set; }
        public string SiteName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
        public string Category { get; set; }
        public string TypeUuid { get; set; }
        public string TypeName { get; set; }
        public string TypeCode { get; set; }
        public string TemplateId { get; set; }
        public PackIconLucideKind LucideIcon { get; set; }
        public string FolderName { get; set; }
        public string FolderId { get; set; }
        public string LastUsedDisplay { get; set; }
        /// <summary>
        /// LastUsed treats any value above DateTime.MinValue as a real time; since the constructor
        /// sets this to now, a new entry reads "Just now" unless a caller changes it.
        /// </summary>
        public DateTime LastUsedAt { get; set; }
        public string IconImageUrl { get; set; }
        public string SecondaryText { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string EncryptedItemKey { get; set; }
        public string SharedEncryptedItemKey { get; set; }
        public bool IsCurrentFormat { get; set; }
        public bool IsShared { get; set; }
        public bool SupportsFileAttachments { get; set; }
        public string SourceUpdatedAt { get; set; }
        public string SourceLastUsedAt { get; set; }
        public string SourceLastAccessedAt { get; set; }
        public string SourceDeletedAt { get; set; }

        /// <summary>
        /// This setter raises a notification on every assignment, including an unchanged value,
        /// unlike HasPrimaryIconLoadFailed.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyOfPropertyChange(() => IsChecked);
            }
        }

        public bool IsMenuOpen
        {
            get { return _isMenuOpen; }
            set
            {
                _isMenuOpen = value;
                NotifyOfPropertyChange(() => IsMenuOpen);
            }
        }

        /// <summary>
        /// These lists start empty rather than null; UpdateFrom replaces them with new lists, so
        /// adding or removing rows on one entry does not touch the other's list.
        /// </summary>
        public List<PasswordVaultDetailFieldRow> Fields { get; set; } = [];
        public List<PasswordVaultFieldRow> CustomFields { get; set; } = [];
        public List<VaultItemTypeField> StoredEditorFields { get; set; } = [];
        /// <summary>
        /// An unchanged value returns early and raises nothing; a real change also notifies the
        /// four icon properties, because they are computed from this flag and have no setters of
        /// their own to raise events.
        /// </summary>
        public bool HasPrimaryIconLoadFailed
        {
            get { return _hasPrimaryIconLoadFailed; }
            set
            {
                if (_hasPrimaryIconLoadFailed == value)
                    return;

                _hasPrimaryIconLoadFailed = value;
                NotifyOfPropertyChange(() => HasPrimaryIconLoadFailed);
                NotifyOfPropertyChange(() => ItemIconPath);
                NotifyOfPropertyChange(() => HasItemIcon);
                NotifyOfPropertyChange(() => HasItemSvgIcon);
                NotifyOfPropertyChange(() => HasItemRasterIcon);
            }
        }

        /// <summary>
        /// Text fields start as empty strings, while Uuid, TypeCode, TemplateId and the other unset
        /// references stay null. The three timestamps come from separate DateTime.Now calls and so
        /// can differ slightly.
        /// </summary>
        public PasswordEntry()
        {
            Id = Guid.NewGuid().ToString();
            SiteName = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            Url = string.Empty;
            Notes = string.Empty;
            Category = "Passwords";
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
            LastUsedAt = DateTime.Now;
            IsChecked = false;
        }

        /// <summary>
        /// Copies the source into this instance in place, so views already bound to it stay
        /// attached; a null source leaves everything unchanged. IsChecked and IsMenuOpen are not
        /// copied, so selection and open-menu state survive the refresh. Most setters raise no
        /// events, so the single notification at the end is what updates the view.
        /// </summary>
        public void UpdateFrom(PasswordEntry source)
        {
            if (source == null) return;

            Id = source.Id;
            Uuid = source.Uuid;
            SiteName = source.SiteName;
            Username = source.Username;
            Password = source.Password;
            Url = source.Url;
            Notes = source.Notes;
            Category = source.Category;
            TypeUuid = source.TypeUuid;
            TypeName = source.TypeName;
            TypeCode = source.TypeCode;
            TemplateId = source.TemplateId;
            LucideIcon = source.LucideIcon;
            FolderName = source.FolderName;
            FolderId = source.FolderId;
            LastUsedDisplay = source.LastUsedDisplay;
            LastUsedAt = source.LastUsedAt;
            IconImageUrl = source.IconImageUrl;
            SecondaryText = source.SecondaryText;
            CreatedAt = source.CreatedAt;
            UpdatedAt = source.UpdatedAt;
            EncryptedItemKey = source.EncryptedItemKey;
            SharedEncryptedItemKey = source.SharedEncryptedItemKey;
            IsCurrentFormat = source.IsCurrentFormat;
            IsShared = source.IsShared;
            SupportsFileAttachments = source.SupportsFileAttachments;
            HasPrimaryIconLoadFailed = source.HasPrimaryIconLoadFailed;
            SourceUpdatedAt = source.SourceUpdatedAt;
            SourceLastUsedAt = source.SourceLastUsedAt;
            SourceLastAccessedAt = source.SourceLastAccessedAt;
            SourceDeletedAt = source.SourceDeletedAt;
            // The ternaries turn a null list on the source into an empty list here, keeping the
            // never-null state the constructor sets up.
            Fields = source.Fields != null
                ? [.. source.Fields]
                : [];
            CustomFields = source.CustomFields != null
                ? [.. source.CustomFields]
                : [];
            // Each non-null field is rebuilt as a new VaultItemTypeField from the listed
            // properties, and nulls are dropped by the Where, so a source list [a, null, b]
            // becomes [copy of a, copy of b]. Any property not listed here keeps its default on
            // the copy.
            StoredEditorFields = source.StoredEditorFields != null
                ? source.StoredEditorFields.Select(field => field == null
                    ? null
                    : new VaultItemTypeField
                    {
                        Uuid = field.Uuid,
                        Name = field.Name,
                        Label = field.Label,
                        Placeholder = field.Placeholder,
                        HelpText = field.HelpText,
                        Icon = field.Icon,
                        IsEncrypted = field.IsEncrypted,
                        IsRequired = field.IsRequired,
                        Hidden = field.Hidden,
                        Type = field.Type,
                        OptionSource = field.OptionSource,
                        OptionModel = field.OptionModel,
                        OptionLabelField = field.OptionLabelField,
                        OptionValueField = field.OptionValueField,
                        OptionSelectionType = field.OptionSelectionType,
                        Options = field.Options,
                        FieldOptions = field.FieldOptions,
                        Status = field.Status
                    }).Where(field => field != null).ToList()
                : [];
            // An empty property name tells INotifyPropertyChanged listeners that every property
            // changed, which covers getter-only values such as ItemIconPath, LastUsed and Initial.
            NotifyOfPropertyChange(string.Empty);
        }

        /// <summary>
        /// Tries the explicit icon name, then the item title read as an icon name, then
        /// case-insensitive substring checks on type code or name, and finally Shield. Checks run
        /// in order, so a type name containing both "card" and "note" gets CreditCard. Example:
        /// typeCode "Credit_Card" lowercases to "credit_card", which contains "card".
        /// </summary>
        public static PackIconLucideKind ResolveBadgeLucideIcon(
            string rawIcon,
            string typeCode,
            string typeName,
            string itemTitle = null)
        {
            PackIconLucideKind? explicitIcon = VaultItemTypeDisplay.ResolveIconName(rawIcon);
            if (explicitIcon.HasValue)
                return explicitIcon.Value;

            PackIconLucideKind? itemIconFromTitle = VaultItemTypeDisplay.ResolveIconName(itemTitle);
            if (itemIconFromTitle.HasValue)
                return itemIconFromTitle.Value;

            string normalizedTypeCode = (typeCode ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedTypeName = (typeName ?? string.Empty).Trim().ToLowerInvariant();

            if (normalizedTypeCode.IndexOf("card", StringComparison.Ordinal) >= 0
                || normalizedTypeName.IndexOf("card", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.CreditCard;
            }

            if (normalizedTypeCode.IndexOf("secure_note", StringComparison.Ordinal) >= 0
                || normalizedTypeCode.IndexOf("note", StringComparison.Ordinal) >= 0
                || normalizedTypeName.IndexOf("note", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.NotebookPen;
            }

            if (normalizedTypeCode.IndexOf("wifi", StringComparison.Ordinal) >= 0
                || normalizedTypeName.IndexOf("wifi", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.BadgeInfo;
            }

            if (normalizedTypeCode.IndexOf("document", StringComparison.Ordinal) >= 0
                || normalizedTypeName.IndexOf("document", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.FileText;
            }

            if (normalizedTypeCode.IndexOf("password", StringComparison.Ordinal) >= 0
                || normalizedTypeName.IndexOf("password", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.KeyRound;
            }

            return PackIconLucideKind.Shield;
        }

        /// <summary>
        /// Returns "?" for a null or empty SiteName; otherwise the first character uppercased with
        /// the current culture, so a leading space yields " ".
        /// </summary>
        public string Initial
        {
            get
            {
                if (string.IsNullOrEmpty(SiteName)) return "?";
                return SiteName[0].ToString().ToUpper();
            }
        }

        /// <summary>
        /// A non-failed IconImageUrl wins outright only for templates; otherwise a brand match
        /// comes first. Example: SiteName "My Facebook" with an IconImageUrl and no TemplateId
        /// gives facebook.png; with a TemplateId it gives the URL. A null result makes HasItemIcon
        /// false.
        /// </summary>
        public string ItemIconPath
        {
            get
            {
                if (!HasPrimaryIconLoadFailed
                    && !string.IsNullOrWhiteSpace(TemplateId)
                    && !string.IsNullOrWhiteSpace(IconImageUrl))
                {
                    return IconImageUrl;
                }

                var brandIcon = ResolveBrandIconPath(SiteName, Url);
                if (!string.IsNullOrWhiteSpace(brandIcon))
                    return brandIcon;

                if (!HasPrimaryIconLoadFailed && !string.IsNullOrWhiteSpace(IconImageUrl))
                    return IconImageUrl;

                // Only TypeCode is checked here, not TypeName, and unlike TypeBadgeIconPath there
                // is no wifi branch, so a wifi item with no brand or URL gets null.
                var normalizedType = (TypeCode ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedType.IndexOf("card", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/card.png";
                if (normalizedType.IndexOf("secure_note", StringComparison.Ordinal) >= 0
                    || normalizedType.IndexOf("note", StringComparison.Ordinal) >= 0)
                {
                    return "/Resources/Images/note.png";
                }
                if (normalizedType.IndexOf("document", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/diploma.png";
                if (normalizedType.IndexOf("password", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/password_lock.png";

                return null;
            }
        }

        /// <summary>
        /// Lowercased substring matching on both site name and URL, with the first hit in this
        /// order winning. Example: URL "messenger.facebook.com" contains "facebook", so it resolves
        /// to facebook.png before the messenger check is reached.
        /// </summary>
        private static string ResolveBrandIconPath(string siteName, string url)
        {
            var normalizedSite = (siteName ?? string.Empty).Trim().ToLowerInvariant();
            var normalizedUrl = (url ?? string.Empty).Trim().ToLowerInvariant();

            if (normalizedSite.IndexOf("facebook", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("facebook", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/facebook.png";
            }

            if (normalizedSite.IndexOf("instagram", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("instagram", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/instagram.png";
            }

            if (normalizedSite.IndexOf("whatsapp", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("whatsapp", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/whatsapp.png";
            }

            if (normalizedSite.IndexOf("telegram", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("telegram", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/telegram.png";
            }

            if (normalizedSite.IndexOf("messenger", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("messenger", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/messenger.png";
            }

            if (normalizedSite.IndexOf("linkedin", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("linkedin", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/linkdin.png";
            }

            if (normalizedSite.IndexOf("discord", StringComparison.Ordinal) >= 0
                || normalizedUrl.IndexOf("discord", StringComparison.Ordinal) >= 0)
            {
                return "/Resources/Images/discord.png";
            }

            return null;
        }

        /// <summary>
        /// Each of these re-runs the whole ItemIconPath chain on every read. The SVG and raster
        /// flags never both hold, and both are false when there is no icon.
        /// </summary>
        public bool HasItemIcon => !string.IsNullOrWhiteSpace(ItemIconPath);
        public bool HasItemSvgIcon => HasItemIcon && IsSvgImagePath(ItemIconPath);
        public bool HasItemRasterIcon => HasItemIcon && !IsSvgImagePath(ItemIconPath);

        internal static bool IsSvgImagePath(string pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl))
                return false;

            try
            {
                var normalized = pathOrUrl;
                if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absoluteUri))
                    normalized = absoluteUri.AbsolutePath;

                var extension = System.IO.Path.GetExtension(normalized ?? string.Empty);
                if (string.IsNullOrWhiteSpace(extension))
                    return false;

                var lower = extension.Trim().ToLowerInvariant();
                return lower == ".svg" || lower == ".svgz";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries relative time from LastUsedAt, then the LastUsedDisplay text, then UpdatedAt as a
        /// date. The later branches apply only when LastUsedAt has been set to DateTime.MinValue.
        /// </summary>
        public string LastUsed
        {
            get
            {
                if (LastUsedAt > DateTime.MinValue)
                    return FormatRelativeLastUsedTime(LastUsedAt);

                if (!string.IsNullOrWhiteSpace(LastUsedDisplay))
                    return LastUsedDisplay;

                return UpdatedAt.ToString("dd MMM yyyy");
            }
        }

        /// <summary>
        /// Each unit is truncated, not rounded: 90 minutes gives TotalHours 1.5 and "1 Hour ago";
        /// 20 days gives 20/7 ≈ 2.86 and "2 Week ago"; 30 days or more gives the date. A future
        /// timestamp gives a negative difference, which is under one minute and reads "Just now".
        /// </summary>
        private static string FormatRelativeLastUsedTime(DateTime timestamp)
        {
            TimeSpan diff = DateTime.Now - timestamp;

            if (diff.TotalMinutes < 1)
                return "Just now";
            if (diff.TotalMinutes < 60)
                return ((int)diff.TotalMinutes) + " min ago";
            if (diff.TotalHours < 24)
                return ((int)diff.TotalHours) + " Hour ago";
            if (diff.TotalDays < 7)
                return ((int)diff.TotalDays) + " Day ago";
            if (diff.TotalDays < 30)
                return ((int)(diff.TotalDays / 7)) + " Week ago";

            return timestamp.ToString("dd MMM yyyy");
        }

        /// <summary>
        /// Picks a color from the SiteName hash modulo the palette size; for example, a hash of 23
        /// gives index 3, "#EF4444". A null or empty SiteName always gets the first color.
        /// </summary>
        public string IconBackground
        {
            get
            {
                if (string.IsNullOrEmpty(SiteName)) return AvatarColors[0];
                int hash = Math.Abs(SiteName.GetHashCode());
                return AvatarColors[hash % AvatarColors.Length];
            }
        }

        /// <summary>
        /// A template label takes priority over the type name. Underscores in the type name become
        /// spaces, so "secure_note" shows as "secure note".
        /// </summary>
        public string TypeBadgeText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TemplateId))
                    return "Template";
                if (string.IsNullOrWhiteSpace(TypeName))
                    return "Item";
                return TypeName.Replace("_", " ");
            }
        }

        /// <summary>
        /// Mirrors the type stage of ItemIconPath but adds a wifi image, and returns an empty
        /// string rather than null when no type matches. "card" is tested before "note", so a code
        /// containing both gets the card image.
        /// </summary>
        public string TypeBadgeIconPath
        {
            get
            {
                var normalizedType = (TypeCode ?? string.Empty).Trim().ToLowerInvariant();

                if (normalizedType.IndexOf("card", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/card.png";
                if (normalizedType.IndexOf("secure_note", StringComparison.Ordinal) >= 0
                    || normalizedType.IndexOf("note", StringComparison.Ordinal) >= 0)
                {
                    return "/Resources/Images/note.png";
                }
                if (normalizedType.IndexOf("wifi", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/wifi.png";
                if (normalizedType.IndexOf("document", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/diploma.png";
                if (normalizedType.IndexOf("password", StringComparison.Ordinal) >= 0)
                    return "/Resources/Images/password_lock.png";

                return string.Empty;
            }
        }

        /// <summary>
        /// IconBackground indexes this palette by hash modulo its length, so adding or removing a
        /// color changes which color existing sites get.
        /// </summary>
        private static readonly string[] AvatarColors = new[]
        {
            "#3B82F6", "#12B76A", "#F59E0B", "#EF4444", "#8B5CF6",
            "#EC4899", "#06B6D4", "#84CC16", "#F97316", "#6366F1"
        };
    }
}
