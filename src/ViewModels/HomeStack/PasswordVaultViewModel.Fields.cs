/*
 * Turns a vault item's encrypted stored fields into rows for the detail and editor views, matching
 * each stored value to its item type's field definitions by uuid, name or label. Detail rows
 * follow the type's field order: they are decrypted with the item key, deduplicated, tagged as
 * secret, TOTP or file by keyword tests, and given an icon, plus a display name and open target
 * for files. Editor rows follow the stored fields' order and fall back to the type's definitions
 * when nothing usable is stored. The remaining helpers format API dates as relative times, raise
 * entries' last-used times from "viewed" activity logs on the UI thread, and cache the item-type
 * definitions that the field mapping needs.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Services;
using Obdavex.Properties;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, Interfaces.IMainScreenTabItem
    {
        /// <summary>
        /// Walks the item type's field definitions in order and, for each, takes the first stored
        /// encrypted field whose name or label matches, so rows follow the type's layout rather
        /// than storage order. A definition with no stored field gets no row, because its value,
        /// target and file name all stay empty. The list is empty when the type has no fields or
        /// the item has no stored fields. When startTotpTimers is true, TOTP rows have their timers
        /// started before they are returned.
        /// </summary>
        private static List<PasswordVaultDetailFieldRow> BuildDetailFieldRows(VaultItem item, byte[] itemKey, bool startTotpTimers)
        {
            var rows = new List<PasswordVaultDetailFieldRow>();
            if (item?.VaultItemType?.Fields == null || item.EncryptedFields == null) return rows;

            // Two dedupe passes. seenUuid keeps one stored field from showing twice when it
            // matches several definitions; its key is the uuid, or name|label when there is no
            // uuid. seenContent drops rows whose label, value and target repeat.
            var seenUuid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenContent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var typeFld in item.VaultItemType.Fields)
            {
                if (typeFld == null) continue;
                // Name is compared first, then label. A blank type label never matches, so an
                // empty stored label cannot pair with it. The same stored field can satisfy
                // several definitions, and seenUuid then filters the repeats.
                var storedField = item.EncryptedFields.FirstOrDefault(f =>
                    f != null && (
                        string.Equals(f.FieldName, typeFld.Name, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(typeFld.Label) && string.Equals(f.FieldLabel, typeFld.Label, StringComparison.OrdinalIgnoreCase))));
                var mappedIcon = ResolveFieldDetailIcon(typeFld);
                // A field is masked when its definition has Hidden "yes" (in any case) or its type
                // contains "password", e.g. a type "password_confirm".
                bool isSecretField =
                    string.Equals(typeFld.Hidden, "yes", StringComparison.OrdinalIgnoreCase) ||
                    ((typeFld.Type ?? string.Empty).IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                var normalizedType = (typeFld.Type ?? string.Empty).ToLowerInvariant();
                var normalizedNameLabelType = ((typeFld.Name ?? string.Empty) + "|" + (typeFld.Label ?? string.Empty) + "|" + (typeFld.Type ?? string.Empty)).ToLowerInvariant();
                // TOTP detection searches name, label and type together, so a field named "backup"
                // with the label "2FA seed" counts. File detection looks only at the type.
                bool isTotpField =
                    normalizedNameLabelType.IndexOf("totp", StringComparison.Ordinal) >= 0 ||
                    normalizedNameLabelType.IndexOf("2fa", StringComparison.Ordinal) >= 0 ||
                    normalizedNameLabelType.IndexOf("authenticator", StringComparison.Ordinal) >= 0;
                bool isFileField =
                    normalizedType.IndexOf("file", StringComparison.Ordinal) >= 0 ||
                    normalizedType.IndexOf("attachment", StringComparison.Ordinal) >= 0 ||
                    normalizedType.IndexOf("upload", StringComparison.Ordinal) >= 0;

                // An empty key means there is no stored field. Such definitions skip the uuid
                // dedupe and are dropped later because their value is empty.
                var key = storedField != null
                    ? (!string.IsNullOrWhiteSpace(storedField.Uuid) ? storedField.Uuid : (storedField.FieldName ?? string.Empty) + "|" + (storedField.FieldLabel ?? string.Empty))
                    : string.Empty;
                if (!string.IsNullOrWhiteSpace(key) && seenUuid.Contains(key)) continue;

                // Decryption uses the item key. The open target then prefers the stored
                // DownloadUrl, then FileUrl, then AttachmentUrl.
                string rawValue = storedField != null ? DecryptFieldValue(storedField.EncryptedValue, itemKey) : string.Empty;
                string fileOpenTarget = storedField?.DownloadUrl ?? storedField?.FileUrl ?? storedField?.AttachmentUrl;
                // For a file field with no stored URL, the decrypted value itself becomes the
                // target when it is an http(s) URL or the path of a file that exists on this
                // machine.
                if (string.IsNullOrWhiteSpace(fileOpenTarget) && isFileField)
                {
                    if (rawValue.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        rawValue.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        fileOpenTarget = rawValue;
                    else if (File.Exists(rawValue))
                        fileOpenTarget = rawValue;
                }

                // Last resort for file fields: a relative API path built from the item uuid and
                // the stored field uuid, always asking for the first file (index=0). Both uuids
                // are needed; otherwise the target stays empty.
                if (string.IsNullOrWhiteSpace(fileOpenTarget) && isFileField && item != null &&
                    !string.IsNullOrWhiteSpace(item.Uuid) && storedField != null && !string.IsNullOrWhiteSpace(storedField.Uuid))
                {
                    fileOpenTarget = "/api/vault/vault-items/" + item.Uuid + "/files/" + storedField.Uuid + "?index=0";
                }
                // hasFileMetaOnly lets a file field with no decrypted text still produce a row, as
                // long as a name or a target is known.
                string resolvedFileName = ResolvePreferredFileDisplayName(storedField?.FileName, rawValue, fileOpenTarget);
                var hasFileMetaOnly =
                    isFileField &&
                    (!string.IsNullOrWhiteSpace(resolvedFileName) || !string.IsNullOrWhiteSpace(fileOpenTarget));

                // Blank values on non-file fields are dropped. A blank file value shows the
                // resolved file name, or the raw target (such as an API path) when no name could
                // be derived.
                if (string.IsNullOrWhiteSpace(rawValue) && !hasFileMetaOnly) continue;
                if (string.IsNullOrWhiteSpace(rawValue) && hasFileMetaOnly)
                    rawValue = !string.IsNullOrWhiteSpace(resolvedFileName) ? resolvedFileName : fileOpenTarget;

                var contentKey = ((typeFld.Label ?? typeFld.Name ?? string.Empty).Trim() + "|" + rawValue.Trim() + "|" + (fileOpenTarget ?? string.Empty).Trim())
                    .ToLowerInvariant();
                if (!seenContent.Add(contentKey)) continue;

                // Label falls back to Name and then to "Field". A missing icon becomes Circle with
                // HasFieldIcon false, so the view can tell a real icon from the placeholder.
                var row = new PasswordVaultDetailFieldRow
                {
                    Label = !string.IsNullOrWhiteSpace(typeFld.Label) ? typeFld.Label : typeFld.Name ?? "Field",
                    Value = rawValue,
                    FieldIcon = mappedIcon ?? PackIconLucideKind.Circle,
                    HasFieldIcon = mappedIcon.HasValue,
                    IsPassword = isSecretField,
                    IsTotp = isTotpField,
                    IsFile = isFileField,
                    FileOpenTarget = fileOpenTarget,
                    FileNameOverride = resolvedFileName
                };
                if (isTotpField && startTotpTimers)
                    row.StartTotp();
                // The key is recorded only after the row passes every filter. A stored field
                // dropped as a content duplicate can still appear under a later definition that
                // has a different label.
                if (!string.IsNullOrWhiteSpace(key)) seenUuid.Add(key);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Picks the file name to show from three candidates, each first reduced to a bare file
        /// name; URLs and API paths reduce to empty. The decrypted value wins when the API gives no
        /// name, or when the API name looks generated and the value does not. Otherwise the API
        /// name wins, then the value, then the target. Example: API name "&lt;guid&gt;.pdf" with
        /// value "C:\docs\lease.pdf" gives "lease.pdf".
        /// </summary>
        private static string ResolvePreferredFileDisplayName(string apiFileName, string decryptedValue, string fileOpenTarget)
        {
            string valueFileName = NormalizeCandidateFileName(decryptedValue);
            string metadataFileName = NormalizeCandidateFileName(apiFileName);
            string targetFileName = NormalizeCandidateFileName(fileOpenTarget);

            if (!string.IsNullOrWhiteSpace(valueFileName))
            {
                if (string.IsNullOrWhiteSpace(metadataFileName))
                    return valueFileName;

                if (LooksLikeOpaqueStoredFileName(metadataFileName) && !LooksLikeOpaqueStoredFileName(valueFileName))
                    return valueFileName;
            }

            if (!string.IsNullOrWhiteSpace(metadataFileName))
                return metadataFileName;

            if (!string.IsNullOrWhiteSpace(valueFileName))
                return valueFileName;

            // Targets are usually URLs or API paths, so this step yields a name only when the
            // target is a local file path.
            return targetFileName;
        }

        /// <summary>
        /// Reduces a value to its last path segment. Blank input, http or https URLs and values
        /// starting with "/api/" give empty. So does a value ending in a separator, or any
        /// exception thrown by Path.GetFileName.
        /// </summary>
        private static string NormalizeCandidateFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            try
            {
                var fileName = Path.GetFileName(trimmed);
                return string.IsNullOrWhiteSpace(fileName) ? string.Empty : fileName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Treats a name as generated when its stem parses as a GUID, or when it has at least two
        /// dashes and at least 16 letters or digits. "my-tax-form.pdf" has 2 dashes but only 9
        /// letters, so it is false. "report-final-version-2024.pdf" has 3 dashes and 22 letters or
        /// digits, so it is true.
        /// </summary>
        private static bool LooksLikeOpaqueStoredFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Normalizing first means URL and API-path inputs are never treated as generated
            // names.
            var normalized = NormalizeCandidateFileName(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            var withoutExtension = Path.GetFileNameWithoutExtension(normalized);
            if (string.IsNullOrWhiteSpace(withoutExtension))
                return false;

            if (Guid.TryParse(withoutExtension, out _))
                return true;

            var dashCount = withoutExtension.Count(ch => ch == '-');
            var safeCount = withoutExtension.Count(char.IsLetterOrDigit);
            return dashCount >= 2 && safeCount >= 16;
        }

        /// <summary>
        /// Uses the same type keywords as file-row detection (file, attachment, upload). A type
        /// therefore supports attachments as soon as any one of its fields would render as a file
        /// row. A null type or field list gives false.
        /// </summary>
        private static bool SupportsFileAttachments(VaultItemType itemType)
        {
            return itemType?.Fields != null &&
                   itemType.Fields.Any(field =>
                       field != null &&
                       ((field.Type ?? string.Empty).IndexOf("file", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (field.Type ?? string.Empty).IndexOf("attachment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (field.Type ?? string.Empty).IndexOf("upload", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Builds the editable field list in the order of the item's stored encrypted fields, each
        /// backed by a copy of its matching type definition, so filling blanks below never writes
        /// into the type definition. A stored field with no matching definition gets a synthetic
        /// one built from its stored name, label and type. That synthetic field is hidden when the
        /// name looks secret and is never required.
        /// </summary>
        private static List<VaultItemTypeField> BuildStoredEditorFields(VaultItem item)
        {
            var rows = new List<VaultItemTypeField>();
            if (item == null)
                return rows;

            var seenUuid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var typeFields = item.VaultItemType?.Fields ?? new List<VaultItemTypeField>();
            var encryptedFields = item.EncryptedFields ?? new List<VaultItemEncryptedField>();

            foreach (var encryptedField in encryptedFields)
            {
                if (encryptedField == null)
                    continue;

                // The first definition that matches by uuid, name or label is used.
                var matchingTypeField = typeFields.FirstOrDefault(typeField => IsMatchingStoredField(typeField, encryptedField));
                var editorField = CloneFieldDefinition(matchingTypeField);

                if (editorField == null)
                {
                    editorField = new VaultItemTypeField
                    {
                        Uuid = encryptedField.Uuid ?? string.Empty,
                        Name = encryptedField.FieldName ?? string.Empty,
                        Label = !string.IsNullOrWhiteSpace(encryptedField.FieldLabel) ? encryptedField.FieldLabel : (encryptedField.FieldName ?? "Field"),
                        Type = encryptedField.FieldType ?? string.Empty,
                        Hidden = LooksLikeSecretField(encryptedField.FieldName, encryptedField.FieldLabel, encryptedField.FieldType) ? "yes" : "no",
                        IsRequired = "no"
                    };
                }

                // Blanks left by the copied definition are filled from the stored field; for
                // example, a definition without a uuid takes the stored field's uuid.
                if (string.IsNullOrWhiteSpace(editorField.Uuid)) editorField.Uuid = encryptedField.Uuid ?? string.Empty;
                if (string.IsNullOrWhiteSpace(editorField.Name)) editorField.Name = encryptedField.FieldName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(editorField.Label)) editorField.Label = !string.IsNullOrWhiteSpace(encryptedField.FieldLabel) ? encryptedField.FieldLabel : (encryptedField.FieldName ?? "Field");
                if (string.IsNullOrWhiteSpace(editorField.Type)) editorField.Type = encryptedField.FieldType ?? string.Empty;

                // Rows are deduplicated by uuid when there is one, otherwise by normalized name
                // and label. When two stored fields share a uuid, only the first is kept.
                var dedupeKey = BuildStoredFieldMatchKey(editorField.Uuid, editorField.Name, editorField.Label);
                if (seenUuid.Add(dedupeKey))
                    rows.Add(editorField);
            }

            // The list falls back to copies of every type definition only when no stored field
            // produced a row, which happens when there are none or only null ones. seenUuid is
            // still empty here, because a key is only added together with a row.
            if (rows.Count > 0)
                return rows;

            foreach (var typeField in typeFields)
            {
                if (typeField == null)
                    continue;

                var dedupeKey = BuildStoredFieldMatchKey(typeField.Uuid, typeField.Name, typeField.Label);
                if (seenUuid.Add(dedupeKey))
                    rows.Add(CloneFieldDefinition(typeField));
            }

            return rows;
        }

        /// <summary>
        /// Copies a definition field by field, so the copy's own properties can change without
        /// touching the original. Null in gives null out.
        /// </summary>
        private static VaultItemTypeField CloneFieldDefinition(VaultItemTypeField field)
        {
            if (field == null)
                return null;

            return new VaultItemTypeField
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
            };
        }

        /// <summary>
        /// A uuid match on both sides wins outright. When the uuids differ or either is missing,
        /// the normalized name and label are compared crosswise, so a type field named "email"
        /// matches a stored field labelled "email". A blank type name or label never matches.
        /// </summary>
        private static bool IsMatchingStoredField(VaultItemTypeField typeField, VaultItemEncryptedField encryptedField)
        {
            if (typeField == null || encryptedField == null)
                return false;

            if (!string.IsNullOrWhiteSpace(typeField.Uuid) &&
                !string.IsNullOrWhiteSpace(encryptedField.Uuid) &&
                string.Equals(typeField.Uuid, encryptedField.Uuid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var typeName = NormalizeFieldLookupKey(typeField.Name);
            var typeLabel = NormalizeFieldLookupKey(typeField.Label);
            var encryptedName = NormalizeFieldLookupKey(encryptedField.FieldName);
            var encryptedLabel = NormalizeFieldLookupKey(encryptedField.FieldLabel);

            return (!string.IsNullOrWhiteSpace(typeName) && string.Equals(typeName, encryptedName, StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrWhiteSpace(typeLabel) && string.Equals(typeLabel, encryptedLabel, StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrWhiteSpace(typeName) && string.Equals(typeName, encryptedLabel, StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrWhiteSpace(typeLabel) && string.Equals(typeLabel, encryptedName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The prefixes keep the two kinds of key apart. For example, uuid " AB12 " gives
        /// "uuid:ab12", and a field with no uuid gives "name:…|label:…" built from the normalized
        /// values.
        /// </summary>
        private static string BuildStoredFieldMatchKey(string uuid, string name, string label)
        {
            var normalizedUuid = (uuid ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalizedUuid))
                return "uuid:" + normalizedUuid.ToLowerInvariant();

            return "name:" + NormalizeFieldLookupKey(name) + "|label:" + NormalizeFieldLookupKey(label);
        }

        /// <summary>
        /// Substring test over the name, label and type joined with "|", so "Account PIN" or a type
        /// "password" both count. It decides Hidden for stored fields that have no type definition.
        /// </summary>
        private static bool LooksLikeSecretField(string name, string label, string type)
        {
            var joined = ((name ?? string.Empty) + "|" + (label ?? string.Empty) + "|" + (type ?? string.Empty))
                .ToLowerInvariant();

            return joined.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                   joined.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                   joined.IndexOf("pin", StringComparison.Ordinal) >= 0 ||
                   joined.IndexOf("secret", StringComparison.Ordinal) >= 0;
        }

        // ── Bottom strip: custom_fields rows in metadata order.
        // Upload/file rows are excluded from this card.
        private static List<PasswordVaultFieldRow> BuildDetailCustomFieldRows(VaultItem item, byte[] itemKey)
        {
            var rows = new List<PasswordVaultFieldRow>();
            if (item?.CustomFieldsMetadata == null) return rows;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cf in item.CustomFieldsMetadata)
            {
                if (cf == null) continue;
                var t = (cf.Type ?? string.Empty).Trim();
                var isUploadish = t.IndexOf("file", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  t.IndexOf("attachment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  t.IndexOf("upload", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isUploadish) continue;

                // Values that decrypt to blank are skipped. Rows repeating the same name and value
                // (ignoring case) keep only the first. FieldType carries the trimmed type.
                var plain = DecryptFieldValue(cf.EncryptedValue, itemKey);
                if (string.IsNullOrWhiteSpace(plain)) continue;
                var label = cf.Name ?? "Field";
                var key = (label.Trim() + "|" + plain.Trim()).ToLowerInvariant();
                if (!seen.Add(key)) continue;
                rows.Add(new PasswordVaultFieldRow { Label = label, Value = plain, FieldType = t });
            }
            return rows;
        }

        /// <summary>
        /// An icon named on the definition wins. Otherwise keyword groups are checked in a fixed
        /// order over name, label and type, and the first group that hits decides. Example:
        /// "login_url" contains "url", so it gets Globe before the "login" check for Mail is
        /// reached. Null means no icon, and the caller then shows a placeholder.
        /// </summary>
        private static PackIconLucideKind? ResolveFieldDetailIcon(VaultItemTypeField field)
        {
            if (field == null)
                return null;

            var mappedIcon = VaultItemTypeDisplay.ResolveIconName(field.Icon);
            if (mappedIcon.HasValue)
                return mappedIcon.Value;

            var normalized = ((field.Name ?? string.Empty) + "|" + (field.Label ?? string.Empty) + "|" + (field.Type ?? string.Empty))
                .ToLowerInvariant();

            if (normalized.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("domain", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("link", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Globe;

            if (normalized.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("login", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Mail;

            if (normalized.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("pin", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.LockKeyhole;

            if (normalized.IndexOf("note", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("memo", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("description", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.NotebookPen;

            if (normalized.IndexOf("phone", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("mobile", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Phone;

            if (normalized.IndexOf("date", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("reminder", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Calendar;

            return null;
        }

        /// <summary>
        /// Quick text test for the JSON envelope shown below, without parsing. The value must begin
        /// with "{" exactly, so leading whitespace makes it false.
        /// </summary>
        private static bool LooksEncryptedPayload(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return false;

            // {"ciphertext":"...","nonce":"...", ...}
            return rawValue.StartsWith("{", StringComparison.Ordinal)
                   && rawValue.IndexOf("ciphertext", StringComparison.Ordinal) >= 0
                   && rawValue.IndexOf("nonce", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Looks the id up in Folders first and then in SharedWithMe, ignoring case. No id shows
        /// "None", and an id found in neither list shows "Folder".
        /// </summary>
        private string ResolveFolderName(string folderId)
        {
            if (string.IsNullOrWhiteSpace(folderId))
                return "None";

            var folder = Folders.FirstOrDefault(f => string.Equals(f.Uuid, folderId, StringComparison.OrdinalIgnoreCase))
                         ?? SharedWithMe.FirstOrDefault(f => string.Equals(f.Uuid, folderId, StringComparison.OrdinalIgnoreCase));
            return folder != null ? folder.Name : "Folder";
        }

        /// <summary>
        /// Parses with the invariant culture. A value without an offset is taken as local time, and
        /// one with an offset or Z is converted to local time, so the result compares directly with
        /// DateTime.Now. Blank or unparseable input gives null.
        /// </summary>
        private static DateTime? ParseApiDate(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            if (DateTime.TryParse(
                rawValue,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Uses the primary date, else the fallback, else returns "Recently". Buckets truncate
        /// toward zero: a 90-minute gap gives "1 Hour ago", and 10 days gives "1 Week ago". Thirty
        /// days or more shows the date as "dd MMM yyyy" in the current culture. A future date gives
        /// a negative gap and so "Just now".
        /// </summary>
        private static string FormatRelativeTime(string rawPrimary, string rawFallback)
        {
            var dt = ParseApiDate(rawPrimary);
            if (!dt.HasValue)
            {
                dt = ParseApiDate(rawFallback);
            }
            if (!dt.HasValue)
                return "Recently";

            var diff = DateTime.Now - dt.Value;
            if (diff.TotalMinutes < 1) return "Just now";
            if (diff.TotalMinutes < 60) return ((int)diff.TotalMinutes) + " min ago";
            if (diff.TotalHours < 24) return ((int)diff.TotalHours) + " Hour ago";
            if (diff.TotalDays < 7) return ((int)diff.TotalDays) + " Day ago";
            if (diff.TotalDays < 30) return ((int)(diff.TotalDays / 7)) + " Week ago";
            return dt.Value.ToString("dd MMM yyyy");
        }

        // ── ACTIVITY LOG ENRICHMENT ───────────────────────────────────────────

        private async Task EnrichLastUsedFromActivityLogsAsync(IEnumerable<PasswordEntry> entries)
        {
            // Returns at once for a null list or while the trash view is selected. Entries without
            // a uuid are dropped before any logs are loaded.
            if (entries == null || IsTrashSelected)
                return;

            try
            {
                var materializedEntries = entries
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid))
                    .ToList();
                if (materializedEntries.Count == 0)
                    return;

                // ConfigureAwait(false) lets the log grouping run off the UI thread, which is why
                // the entry updates below go back through the dispatcher.
                var allLogs = await LoadAllActivityLogsAsync(forceRefresh: false).ConfigureAwait(false);

                // Newest "viewed" timestamp per entry from the activity history.
                // An entry is only updated when this timestamp is newer than its current last-used value.
                var latestViewedAtByEntryUuid = allLogs
                    .Where(log => IsVaultItemViewedActivity(log))
                    .Select(log => new
                    {
                        EntryUuid = ResolveActivityLogEntryUuid(log),
                        CreatedAt = ParseApiDate(log?.CreatedAt)
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.EntryUuid) && x.CreatedAt.HasValue)
                    .GroupBy(x => x.EntryUuid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Max(x => x.CreatedAt.Value),
                        StringComparer.OrdinalIgnoreCase);

                // Entry properties feed bound views and the sort, so they are changed on the UI
                // thread. Entries with no matching viewed log are left untouched. For updated
                // entries, the display text is cleared and a LastUsed change is raised so the view
                // picks up the new time.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var changed = false;

                    foreach (var entry in materializedEntries)
                    {
                        if (!latestViewedAtByEntryUuid.TryGetValue(entry.Uuid, out var viewedAt))
                            continue;

                        if (viewedAt <= entry.LastUsedAt)
                            continue;

                        entry.LastUsedAt = viewedAt;
                        entry.LastUsedDisplay = string.Empty;
                        entry.NotifyOfPropertyChange(() => entry.LastUsed);
                        changed = true;
                        WriteVaultLastUsedDiagnostic(
                            "[PasswordVaultVM.ActivityLogLastUsed] uuid=" + entry.Uuid + " " +
                            $"activity_created_at={viewedAt:O} display={entry.LastUsed}");
                    }

                    // Re-sorts only when at least one timestamp moved and the list is currently
                    // sorted by last use, so lists sorted by other columns keep their order.
                    if (changed && _activeSortColumn == VaultSortColumn.LastUsed)
                        ApplyActiveSort();
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one from loading the logs, ends the pass after its
                // message goes to the diagnostic writer. Entries keep whatever values they had at
                // that point.
                WriteVaultLastUsedDiagnostic("[PasswordVaultVM.EnrichLastUsedFromActivityLogsAsync] " + ex.Message);
            }
        }

        /// <summary>
        /// Matches three phrasings inside the event key built from the log, such as
        /// "vault_item_viewed" or "item viewed". The comparison is ordinal and so case-sensitive.
        /// </summary>
        private static bool IsVaultItemViewedActivity(VaultActivityLog log)
        {
            var eventKey = BuildActivityEventKey(log);
            return eventKey.IndexOf("vault_item_viewed", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("vault item viewed", StringComparison.Ordinal) >= 0 ||
                   eventKey.IndexOf("item viewed", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Finds the entry uuid in priority order: the loggable's meta uuid, the "item_uuid"
        /// property, the "uuid" property, LoggableId, then the loggable's Id. The first non-blank
        /// one is returned trimmed; otherwise the result is empty, which the caller filters out.
        /// </summary>
        private static string ResolveActivityLogEntryUuid(VaultActivityLog log)
        {
            if (log == null)
                return string.Empty;

            var metaUuid = log.Loggable?.Data?.Meta?.Uuid;
            if (!string.IsNullOrWhiteSpace(metaUuid))
                return metaUuid.Trim();

            var itemUuid = GetActivityPropertyValue(log, "item_uuid");
            if (string.IsNullOrWhiteSpace(itemUuid))
                itemUuid = GetActivityPropertyValue(log, "uuid");
            if (!string.IsNullOrWhiteSpace(itemUuid))
                return itemUuid.Trim();

            if (!string.IsNullOrWhiteSpace(log.LoggableId))
                return log.LoggableId.Trim();

            return !string.IsNullOrWhiteSpace(log.Loggable?.Id) ? log.Loggable.Id.Trim() : string.Empty;
        }

        private static void WriteVaultLastUsedDiagnostic(string message)
        {
        }

        // ── ITEM-TYPE METADATA CACHE ──────────────────────────────────────

        // Retrieves (or fetches once) the full vault-item-type definition including fields[].
        // This is required to map encrypted_fields[] to human-readable labels.
        private async Task<VaultItemType> GetOrLoadItemTypeAsync(string typeUuid)
        {
            // A blank uuid gives null without any request. A cached definition is reused only if
            // it has at least one field, so an entry with an empty field list is fetched again.
            if (string.IsNullOrWhiteSpace(typeUuid)) return null;
            if (_itemTypeDetailCache.TryGetValue(typeUuid, out var cached) && cached != null &&
                cached.Fields != null && cached.Fields.Count > 0)
                return cached;

            try
            {
                // A successful response replaces the cache entry. An unsuccessful response or any
                // exception returns null and caches nothing, so the next call asks the API again.
                var resp = await VaultApiCalls.VaultGetItemTypeAsync(typeUuid);
                if (resp != null && resp.Success && resp.Data != null)
                {
                    _itemTypeDetailCache[typeUuid] = resp.Data;
                    return resp.Data;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
