/*
 * Turns the vault item editor's input into the encrypted field lists and file uploads used to
 * create or update an item. Each field list is built in up to three steps: dynamic editor fields
 * that carry a field UUID; a fixed username and password pair when the item type defines no
 * fields; or one entry per type field, filled by matching the field's name and label against
 * editor values. Every value is encrypted with the caller's item key through EncryptFieldValue.
 * The create and update snapshot overloads follow the same steps as the live-editor versions but
 * read the snapshot instead. File fields send only a file name in the encrypted list, while their
 * bytes are collected separately under the same field UUID.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using Obdavex.ApiManager;
using Obdavex.Services;
using Obdavex.Interfaces;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Caliburn.Micro;
using NLog;

namespace Obdavex.ViewModels.HomeStack;

public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
{
    /// <summary>
    /// Picks the editor value for a type field, in this order: exact title keys, then a non-blank
    /// value stored on the selected entry, then keyword tests. For example, name "user_email" with
    /// a null label gives keyText "user_email|", which contains "email" and returns EditUsername.
    /// An empty result means no match, and the builders then leave the field out.
    /// </summary>
    private string ResolveEditorValueForField(string? fieldName, string? fieldLabel)
    {
        // Normalizing strips everything but letters and digits, so a label of "Site Name" becomes
        // "sitename" and matches the title list exactly.
        var normalizedName = NormalizeFieldLookupKey(fieldName);
        var normalizedLabel = NormalizeFieldLookupKey(fieldLabel);

        // This check needs exact equality, so a key of "username" does not count as a title even
        // though it contains "name".
        if (IsTitleFieldKey(normalizedName, normalizedLabel))
            return EditSiteName;

        // When an entry is selected, its stored value takes priority over the EditUsername,
        // EditPassword and other editor properties tested below.
        var selectedEntryFieldValue = ResolveSelectedEntryFieldValue(fieldName, fieldLabel);
        if (!string.IsNullOrWhiteSpace(selectedEntryFieldValue))
            return selectedEntryFieldValue;

        // The raw name and label are joined, not the normalized ones, so underscored keywords can
        // still match. The '|' stops a name of "pass" and a label of "word" from forming
        // "password".
        var keyText = $"{fieldName}|{fieldLabel}".ToLowerInvariant();

        // "password" and "passcode" are substring tests; "pin" must start a word, so "shipping"
        // does not match.
        // Password is tested first, so a key with both "password" and "name" still resolves to the
        // password.
        if (keyText.Contains("password") || keyText.Contains("passcode") || StartsWordAt(keyText, "pin"))
            return EditPassword;

        // This test runs before the website test, so "Email Address" returns EditUsername even
        // though it also contains "address".
        if (keyText.Contains("username") || keyText.Contains("email") || keyText.Contains("login") || keyText.Contains("user_name") || keyText.Contains("email_or_username"))
            return EditUsername;

        // The first website row's address is preferred, and EditUrl is used only when there are no
        // rows. Because "site" is tested here, a key like "Site Name Field", which is not an exact
        // title key, resolves to the website value.
        if (keyText.Contains("website") || keyText.Contains("url") || keyText.Contains("domain") || keyText.Contains("site") || keyText.Contains("address"))
            return EditorWebsiteRows.Count > 0 ? EditorWebsiteRows[0].Address : EditUrl;

        if (keyText.Contains("note") || keyText.Contains("memo") || keyText.Contains("description"))
            return EditNotes;

        // "name" is tested last among the keywords, so it only catches keys that no earlier test
        // claimed, such as "Full Name".
        if (keyText.Contains("title") || keyText.Contains("name") || keyText.Contains("site_name"))
            return EditSiteName;

        return string.Empty;
    }

    /// <summary>
    /// Returns the first non-blank value from the selected entry, looking at detail fields before
    /// custom fields. A detail field that matches but is blank falls through to the custom fields,
    /// and with no selected entry the result is empty.
    /// </summary>
    private string ResolveSelectedEntryFieldValue(string? fieldName, string? fieldLabel)
    {
        if (_selectedEntry == null)
            return string.Empty;

        var normalizedName = NormalizeFieldLookupKey(fieldName);
        var normalizedLabel = NormalizeFieldLookupKey(fieldLabel);

        var detailValue = FindMatchingDetailFieldValue(_selectedEntry.Fields, normalizedName, normalizedLabel);
        if (!string.IsNullOrWhiteSpace(detailValue))
            return detailValue;

        var customValue = FindMatchingCustomFieldValue(_selectedEntry.CustomFields, normalizedName, normalizedLabel);
        if (!string.IsNullOrWhiteSpace(customValue))
            return customValue;

        return string.Empty;
    }

    /// <summary>
    /// An exact match on the normalized label returns at once. Otherwise the first row that
    /// partially matches is remembered. For the key "password" with rows "Confirm Password" then
    /// "Password", the first row is kept as a partial match, but the second row's exact match is
    /// what gets returned.
    /// </summary>
    private static string FindMatchingDetailFieldValue(IEnumerable<PasswordVaultDetailFieldRow>? fields, string normalizedName, string normalizedLabel)
    {
        if (fields == null)
            return string.Empty;

        // The flag is true for any key that is not a title key, and partial matches are accepted
        // only when it is true. As a result, the title key "name" can never pick up a "Username"
        // row by containment.
        var requireStrictNameMatch = !IsStrictFieldMatchKey(normalizedName, normalizedLabel);
        PasswordVaultDetailFieldRow? partialMatch = null;
        foreach (var field in fields)
        {
            if (field == null)
                continue;

            // Row labels are normalized the same way as the lookup keys, so "Web Site" compares as
            // "website". A label with no letters or digits never matches anything.
            var candidate = NormalizeFieldLookupKey(field.Label);
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            // An exact match wins wherever it appears in the list, even after a partial match has
            // already been remembered.
            if ((!string.IsNullOrWhiteSpace(normalizedLabel) && string.Equals(candidate, normalizedLabel, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(normalizedName) && string.Equals(candidate, normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                return field.Value ?? string.Empty;
            }

            // Containment is checked in both directions, so a row labelled "pin" matches the key
            // "pincode", and a row "pincode" matches the key "pin". The null check keeps only the
            // first partial match in enumeration order.
            if (requireStrictNameMatch &&
                partialMatch == null &&
                (
                    (!string.IsNullOrWhiteSpace(normalizedLabel) &&
                     (candidate.IndexOf(normalizedLabel, StringComparison.Ordinal) >= 0 ||
                      normalizedLabel.IndexOf(candidate, StringComparison.Ordinal) >= 0)) ||
                    (!string.IsNullOrWhiteSpace(normalizedName) &&
                     (candidate.IndexOf(normalizedName, StringComparison.Ordinal) >= 0 ||
                      normalizedName.IndexOf(candidate, StringComparison.Ordinal) >= 0))))
            {
                partialMatch = field;
            }
        }

        // A null Value becomes empty, which ResolveSelectedEntryFieldValue treats as no match, so
        // the search then moves on to the custom fields.
        return partialMatch?.Value ?? string.Empty;
    }

    /// <summary>
    /// Applies the same exact-then-first-partial rules as FindMatchingDetailFieldValue but returns
    /// the matched row itself, or null when no row matches.
    /// </summary>
    private static PasswordVaultDetailFieldRow? FindMatchingDetailField(IEnumerable<PasswordVaultDetailFieldRow>? fields, string normalizedName, string normalizedLabel)
    {
        if (fields == null)
            return null;

        var requireStrictNameMatch = !IsStrictFieldMatchKey(normalizedName, normalizedLabel);
        PasswordVaultDetailFieldRow? partialMatch = null;
        foreach (var field in fields)
        {
            if (field == null)
                continue;

            var candidate = NormalizeFieldLookupKey(field.Label);
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            if ((!string.IsNullOrWhiteSpace(normalizedLabel) && string.Equals(candidate, normalizedLabel, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(normalizedName) && string.Equals(candidate, normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                return field;
            }

            if (requireStrictNameMatch &&
                partialMatch == null &&
                (
                    (!string.IsNullOrWhiteSpace(normalizedLabel) &&
                     (candidate.IndexOf(normalizedLabel, StringComparison.Ordinal) >= 0 ||
                      normalizedLabel.IndexOf(candidate, StringComparison.Ordinal) >= 0)) ||
                    (!string.IsNullOrWhiteSpace(normalizedName) &&
                     (candidate.IndexOf(normalizedName, StringComparison.Ordinal) >= 0 ||
                      normalizedName.IndexOf(candidate, StringComparison.Ordinal) >= 0))))
            {
                partialMatch = field;
            }
        }

        return partialMatch;
    }

    /// <summary>
    /// Applies the same matching rules to custom field rows. Its result is only consulted after the
    /// detail fields have given nothing.
    /// </summary>
    private static string FindMatchingCustomFieldValue(IEnumerable<PasswordVaultFieldRow>? fields, string normalizedName, string normalizedLabel)
    {
        if (fields == null)
            return string.Empty;

        var requireStrictNameMatch = !IsStrictFieldMatchKey(normalizedName, normalizedLabel);

        PasswordVaultFieldRow? partialMatch = null;
        foreach (var field in fields)
        {
            if (field == null)
                continue;

            var candidate = NormalizeFieldLookupKey(field.Label);
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            if ((!string.IsNullOrWhiteSpace(normalizedLabel) && string.Equals(candidate, normalizedLabel, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(normalizedName) && string.Equals(candidate, normalizedName, StringComparison.OrdinalIgnoreCase)))
            {
                return field.Value ?? string.Empty;
            }

            if (requireStrictNameMatch &&
                partialMatch == null &&
                (
                    (!string.IsNullOrWhiteSpace(normalizedLabel) &&
                     (candidate.IndexOf(normalizedLabel, StringComparison.Ordinal) >= 0 ||
                      normalizedLabel.IndexOf(candidate, StringComparison.Ordinal) >= 0)) ||
                    (!string.IsNullOrWhiteSpace(normalizedName) &&
                     (candidate.IndexOf(normalizedName, StringComparison.Ordinal) >= 0 ||
                      normalizedName.IndexOf(candidate, StringComparison.Ordinal) >= 0))))
            {
                partialMatch = field;
            }
        }

        return partialMatch?.Value ?? string.Empty;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture, so "E-mail Address"
    /// becomes "emailaddress". Null or whitespace input gives an empty string, and every comparison
    /// above skips empty keys.
    /// </summary>
    private static string NormalizeFieldLookupKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var chars = value!.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Matches when either the normalized name or the normalized label equals one of the four title
    /// words exactly.
    /// </summary>
    private static bool IsTitleFieldKey(string normalizedName, string normalizedLabel)
    {
        return IsAnyFieldKey(normalizedName, normalizedLabel, "title", "name", "sitename", "websitename");
    }

    /// <summary>
    /// Strict keys are exactly the title keys. Adding keys here turns off partial matching for them
    /// in all three Find methods.
    /// </summary>
    private static bool IsStrictFieldMatchKey(string normalizedName, string normalizedLabel)
    {
        return IsTitleFieldKey(normalizedName, normalizedLabel);
    }

    /// <summary>
    /// An empty key never matches, so a field with only a label is judged on the label alone. A
    /// null or empty candidate list returns false.
    /// </summary>
    private static bool IsAnyFieldKey(string normalizedName, string normalizedLabel, params string[] candidates)
    {
        if (candidates == null || candidates.Length == 0)
            return false;
        return candidates.Any(candidate =>
            (!string.IsNullOrWhiteSpace(normalizedName) && string.Equals(normalizedName, candidate, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(normalizedLabel) && string.Equals(normalizedLabel, candidate, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Chooses the type UUID for a new item in this order: the active add type, the template's own
    /// type UUID, a type matched by the template's code or name, the selected type filter, and
    /// finally a search by the active type's code or name or by common password type names. The
    /// result can be null when nothing matches.
    /// </summary>
    private string ResolveTypeUuidForCreate()
    {
        var activeAddType = ResolveActiveAddTypeUuid();
        if (!string.IsNullOrWhiteSpace(activeAddType))
            return activeAddType!;

        if (_activeAddTemplate != null)
        {
            var templateTypeUuid = _activeAddTemplate.VaultItemTypeUuid ?? _activeAddTemplate.VaultItemType?.Uuid;
            if (!string.IsNullOrWhiteSpace(templateTypeUuid))
                return templateTypeUuid;

            var templateTypeName = _activeAddTemplate.VaultItemTypeName ?? _activeAddTemplate.VaultItemType?.Name;
            var templateTypeCode = _activeAddTemplate.VaultItemTypeCode ?? _activeAddTemplate.VaultItemType?.Code;
            // The name is compared after NormalizeDisplayNameForSorting, so a template's raw type
            // name can match the display name held in _itemTypes. The code is compared as given,
            // ignoring case.
            var matchedTemplateType = _itemTypes.FirstOrDefault(t =>
                t != null &&
                !t.IsAll &&
                ((!string.IsNullOrWhiteSpace(templateTypeCode) &&
                  string.Equals(t.Code, templateTypeCode, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrWhiteSpace(templateTypeName) &&
                  string.Equals(t.Name,
                      VaultItemTypeDisplay.NormalizeDisplayNameForSorting(templateTypeCode, templateTypeName),
                      StringComparison.OrdinalIgnoreCase))));
            if (matchedTemplateType != null && !string.IsNullOrWhiteSpace(matchedTemplateType.Uuid))
                return matchedTemplateType.Uuid;
        }

        // An IsAll selection is skipped, so a filter across all types never decides the new item's
        // type.
        if (_selectedType != null && !_selectedType.IsAll && !string.IsNullOrWhiteSpace(_selectedType.Uuid))
            return _selectedType.Uuid;

        var normalizedActiveTypeName = VaultItemTypeDisplay.NormalizeDisplayNameForSorting(ActiveAddTypeCode, ActiveAddTypeName);
        var normalizedActiveTypeCode = (ActiveAddTypeCode ?? string.Empty).Trim();
        // All conditions are tried together on each type in list order. The first type in
        // _itemTypes that meets any one of them wins, so an earlier "Passwords" type beats a later
        // type that matches the active type name.
        var webAccount = _itemTypes.FirstOrDefault(t =>
            t != null && !t.IsAll &&
            ((!string.IsNullOrWhiteSpace(normalizedActiveTypeCode) &&
              string.Equals(t.Code, normalizedActiveTypeCode, StringComparison.OrdinalIgnoreCase)) ||
             (!string.IsNullOrWhiteSpace(normalizedActiveTypeName) &&
              string.Equals(t.Name, normalizedActiveTypeName, StringComparison.OrdinalIgnoreCase)) ||
             string.Equals(t.Name, ActiveAddTypeName, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(t.Name, "Passwords", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(t.Name, "Web Account", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(t.Code, "password", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(t.Code, "web_account", StringComparison.OrdinalIgnoreCase)));

        // Returns null when no type matches any condition.
        return webAccount?.Uuid;
    }

    /// <summary>
    /// The item type is loaded before anything else, but it only matters when no dynamic field
    /// produces a value. Dynamic fields that lack a UUID or a non-blank value are ignored.
    /// </summary>
    private async Task<List<VaultEncryptedField>> BuildEncryptedFieldsAsync(string typeUuid, byte[] itemKey)
    {
        var fields = new List<VaultEncryptedField>();
        var itemType = await GetOrLoadItemTypeAsync(typeUuid);

        if (DynamicEditorFields.Count > 0)
        {
            foreach (var dynamicField in DynamicEditorFields
                         .Where(field => field != null && !string.IsNullOrWhiteSpace(field.FieldUuid) && !string.IsNullOrWhiteSpace(field.Value)))
            {
                // A file field stores only the file name when the path exists. The file's bytes
                // come from BuildDynamicFileFields under the same FieldUuid.
                var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
                if (string.IsNullOrWhiteSpace(fieldValue))
                    continue;

                fields.Add(new VaultEncryptedField
                {
                    ServiceFieldUuid = dynamicField.FieldUuid!,
                    Uuid = dynamicField.FieldUuid!,
                    FieldLabel = dynamicField.Label ?? string.Empty,
                    FieldType = dynamicField.FieldType ?? string.Empty,
                    FieldName = dynamicField.Name ?? string.Empty,
                    EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
                });
            }

            // If every dynamic field turned out blank, building falls through to the type-based
            // steps instead of sending an empty list.
            if (fields.Count > 0)
            {
                return fields;
            }
        }

        // With no field definitions, exactly two entries are sent with null UUIDs, identified only
        // by name. Both are added whatever EditUsername and EditPassword hold.
        if (itemType?.Fields == null || itemType.Fields.Count == 0)
        {
            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Username",
                FieldType = "text",
                FieldName = "username",
                EncryptedValue = EncryptFieldValue(EditUsername, itemKey)
            });

            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Password",
                FieldType = "password",
                FieldName = "password",
                EncryptedValue = EncryptFieldValue(EditPassword, itemKey)
            });

            return fields;
        }

        // Only type fields with a UUID are considered. A value that resolves to empty leaves the
        // field out, while a whitespace-only value is still encrypted and sent.
        foreach (var field in itemType.Fields)
        {
            if (field == null || string.IsNullOrWhiteSpace(field.Uuid))
                continue;

            var value = ResolveEditorValueForField(field.Name, field.Label);
            if (string.IsNullOrEmpty(value))
                continue;

            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = field.Uuid,
                Uuid = field.Uuid,
                FieldLabel = field.Label ?? string.Empty,
                FieldType = field.Type ?? string.Empty,
                FieldName = field.Name ?? string.Empty,
                EncryptedValue = EncryptFieldValue(value, itemKey)
            });
        }

        return fields;
    }

    /// <summary>
    /// Follows the same steps as the live-editor overload, but dynamic fields, username and
    /// password come from the snapshot. A null snapshot gives an empty list without loading any
    /// type.
    /// </summary>
    private async Task<List<VaultEncryptedField>> BuildEncryptedFieldsAsync(CreateItemSubmissionSnapshot snapshot, byte[] itemKey)
    {
        var fields = new List<VaultEncryptedField>();
        if (snapshot == null)
            return fields;

        var itemType = await GetOrLoadItemTypeAsync(snapshot.TypeUuid);

        if (snapshot.DynamicFields.Count > 0)
        {
            foreach (var dynamicField in snapshot.DynamicFields
                         .Where(field => field != null && !string.IsNullOrWhiteSpace(field.FieldUuid) && !string.IsNullOrWhiteSpace(field.Value)))
            {
                var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
                if (string.IsNullOrWhiteSpace(fieldValue))
                    continue;

                fields.Add(new VaultEncryptedField
                {
                    ServiceFieldUuid = dynamicField.FieldUuid!,
                    Uuid = dynamicField.FieldUuid!,
                    FieldLabel = dynamicField.Label ?? string.Empty,
                    FieldType = dynamicField.FieldType ?? string.Empty,
                    FieldName = dynamicField.Name ?? string.Empty,
                    EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
                });
            }

            if (fields.Count > 0)
            {
                return fields;
            }
        }

        if (itemType?.Fields == null || itemType.Fields.Count == 0)
        {
            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Username",
                FieldType = "text",
                FieldName = "username",
                EncryptedValue = EncryptFieldValue(snapshot.Username, itemKey)
            });
            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Password",
                FieldType = "password",
                FieldName = "password",
                EncryptedValue = EncryptFieldValue(snapshot.Password, itemKey)
            });
            return fields;
        }

        foreach (var field in itemType.Fields)
        {
            if (field == null || string.IsNullOrWhiteSpace(field.Uuid))
                continue;

            // Resolves the value from the snapshot rather than from the live editor properties.
            var value = ResolveEditorValueForField(snapshot, field.Name, field.Label);
            if (string.IsNullOrEmpty(value))
                continue;

            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = field.Uuid,
                Uuid = field.Uuid,
                FieldLabel = field.Label ?? string.Empty,
                FieldType = field.Type ?? string.Empty,
                FieldName = field.Name ?? string.Empty,
                EncryptedValue = EncryptFieldValue(value, itemKey)
            });
        }

        return fields;
    }

    /// <summary>
    /// Follows the same steps for an update, reading from the update snapshot. A null snapshot
    /// gives an empty list.
    /// </summary>
    private async Task<List<VaultEncryptedField>> BuildEncryptedFieldsAsync(UpdateItemSubmissionSnapshot snapshot, byte[] itemKey)
    {
        var fields = new List<VaultEncryptedField>();
        if (snapshot == null)
            return fields;

        var itemType = await GetOrLoadItemTypeAsync(snapshot.TypeUuid);

        if (snapshot.DynamicFields.Count > 0)
        {
            foreach (var dynamicField in snapshot.DynamicFields
                         .Where(field => field != null && !string.IsNullOrWhiteSpace(field.FieldUuid) && !string.IsNullOrWhiteSpace(field.Value)))
            {
                var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
                if (string.IsNullOrWhiteSpace(fieldValue))
                    continue;

                fields.Add(new VaultEncryptedField
                {
                    ServiceFieldUuid = dynamicField.FieldUuid!,
                    Uuid = dynamicField.FieldUuid!,
                    FieldLabel = dynamicField.Label ?? string.Empty,
                    FieldType = dynamicField.FieldType ?? string.Empty,
                    FieldName = dynamicField.Name ?? string.Empty,
                    EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
                });
            }

            if (fields.Count > 0)
            {
                return fields;
            }
        }

        if (itemType?.Fields == null || itemType.Fields.Count == 0)
        {
            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Username",
                FieldType = "text",
                FieldName = "username",
                EncryptedValue = EncryptFieldValue(snapshot.Username, itemKey)
            });
            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = null,
                Uuid = null,
                FieldLabel = "Password",
                FieldType = "password",
                FieldName = "password",
                EncryptedValue = EncryptFieldValue(snapshot.Password, itemKey)
            });
            return fields;
        }

        foreach (var field in itemType.Fields)
        {
            if (field == null || string.IsNullOrWhiteSpace(field.Uuid))
                continue;

            var value = ResolveEditorValueForField(snapshot, field.Name, field.Label);
            if (string.IsNullOrEmpty(value))
                continue;

            fields.Add(new VaultEncryptedField
            {
                ServiceFieldUuid = field.Uuid,
                Uuid = field.Uuid,
                FieldLabel = field.Label ?? string.Empty,
                FieldType = field.Type ?? string.Empty,
                FieldName = field.Name ?? string.Empty,
                EncryptedValue = EncryptFieldValue(value, itemKey)
            });
        }

        return fields;
    }

    /// <summary>
    /// Builds name-keyed custom fields from the user's extra editor fields. Each one is named by
    /// its label, else its name, else "Field", and its type defaults to "text".
    /// </summary>
    private List<VaultCustomField> BuildCustomFieldsMetadata(byte[] itemKey)
    {
        var customFields = new List<VaultCustomField>();

        foreach (var dynamicField in EditorUserCustomFields.Where(field => field != null && !string.IsNullOrWhiteSpace(field.Value)))
        {
            // For example, label "  " with a null name gives "Field". Label "  " with name ""
            // gives an empty name, which is skipped on the next line.
            var fieldName = !string.IsNullOrWhiteSpace(dynamicField.Label)
                ? dynamicField.Label
                : dynamicField.Name ?? "Field";
            if (string.IsNullOrWhiteSpace(fieldName))
                continue;

            // File values are reduced to a file name here as well. A value that becomes blank is
            // skipped.
            var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
            if (string.IsNullOrWhiteSpace(fieldValue))
                continue;

            customFields.Add(new VaultCustomField
            {
                Name = fieldName,
                Type = string.IsNullOrWhiteSpace(dynamicField.FieldType) ? "text" : dynamicField.FieldType!,
                EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
            });
        }

        return customFields;
    }

    /// <summary>
    /// Uses the same naming, type default and skipping rules, reading the create snapshot's custom
    /// fields. A null snapshot gives an empty list.
    /// </summary>
    private List<VaultCustomField> BuildCustomFieldsMetadata(CreateItemSubmissionSnapshot? snapshot, byte[] itemKey)
    {
        var customFields = new List<VaultCustomField>();
        if (snapshot == null)
            return customFields;

        foreach (var dynamicField in snapshot.CustomFields.Where(field => field != null && !string.IsNullOrWhiteSpace(field.Value)))
        {
            var fieldName = !string.IsNullOrWhiteSpace(dynamicField.Label)
                ? dynamicField.Label
                : dynamicField.Name ?? "Field";
            if (string.IsNullOrWhiteSpace(fieldName))
                continue;

            var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
            if (string.IsNullOrWhiteSpace(fieldValue))
                continue;

            customFields.Add(new VaultCustomField
            {
                Name = fieldName,
                Type = string.IsNullOrWhiteSpace(dynamicField.FieldType) ? "text" : dynamicField.FieldType!,
                EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
            });
        }

        return customFields;
    }

    /// <summary>
    /// Uses the same rules for the update snapshot's custom fields.
    /// </summary>
    private List<VaultCustomField> BuildCustomFieldsMetadata(UpdateItemSubmissionSnapshot? snapshot, byte[] itemKey)
    {
        var customFields = new List<VaultCustomField>();
        if (snapshot == null)
            return customFields;

        foreach (var dynamicField in snapshot.CustomFields.Where(field => field != null && !string.IsNullOrWhiteSpace(field.Value)))
        {
            var fieldName = !string.IsNullOrWhiteSpace(dynamicField.Label)
                ? dynamicField.Label
                : dynamicField.Name ?? "Field";
            if (string.IsNullOrWhiteSpace(fieldName))
                continue;

            var fieldValue = dynamicField.IsFile ? ResolveDynamicFileFieldValue(dynamicField.Value) : dynamicField.Value;
            if (string.IsNullOrWhiteSpace(fieldValue))
                continue;

            customFields.Add(new VaultCustomField
            {
                Name = fieldName,
                Type = string.IsNullOrWhiteSpace(dynamicField.FieldType) ? "text" : dynamicField.FieldType!,
                EncryptedValue = EncryptFieldValue(fieldValue, itemKey)
            });
        }

        return customFields;
    }

    /// <summary>
    /// An existing path is reduced to its file name, so "C:\docs\id.pdf" becomes "id.pdf". Any
    /// other string, or any exception during the check, leaves the raw value unchanged.
    /// </summary>
    private static string ResolveDynamicFileFieldValue(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return string.Empty;

        try
        {
            return File.Exists(rawValue) ? Path.GetFileName(rawValue) : rawValue;
        }
        catch
        {
            return rawValue;
        }
    }

    /// <summary>
    /// Reads the bytes of each file field whose path exists and collects them by FieldUuid,
    /// ignoring case. A later field with the same UUID replaces an earlier one. Empty files and
    /// files that fail to read are left out without any error.
    /// </summary>
    private Dictionary<string, (byte[] Content, string FileName)> BuildDynamicFileFields()
    {
        var uploads = new Dictionary<string, (byte[] Content, string FileName)>(StringComparer.OrdinalIgnoreCase);

        foreach (var dynamicField in DynamicEditorFields
                     .Where(field => field != null && field.IsFile && !string.IsNullOrWhiteSpace(field.FieldUuid) && !string.IsNullOrWhiteSpace(field.Value)))
        {
            try
            {
                if (!File.Exists(dynamicField.Value))
                    continue;

                var fileBytes = File.ReadAllBytes(dynamicField.Value);
                if (fileBytes == null || fileBytes.Length == 0)
                    continue;

                uploads[dynamicField.FieldUuid!] = (fileBytes, Path.GetFileName(dynamicField.Value));
            }
            catch (Exception)
            {
            }
        }

        return uploads;
    }

    /// <summary>
    /// Collects the same uploads from the create snapshot's dynamic fields. A null snapshot gives
    /// an empty dictionary.
    /// </summary>
    private Dictionary<string, (byte[] Content, string FileName)> BuildDynamicFileFields(CreateItemSubmissionSnapshot? snapshot)
    {
        var uploads = new Dictionary<string, (byte[] Content, string FileName)>(StringComparer.OrdinalIgnoreCase);

        if (snapshot == null)
            return uploads;

        foreach (var dynamicField in snapshot.DynamicFields
                     .Where(field => field != null && field.IsFile && !string.IsNullOrWhiteSpace(field.FieldUuid) && !string.IsNullOrWhiteSpace(field.Value)))
        {
            try
            {
                if (!File.Exists(dynamicField.Value))
                    continue;

                var fileBytes = File.ReadAllBytes(dynamicField.Value);
                if (fileBytes == null || fileBytes.Length == 0)
                    continue;

                uploads[dynamicField.FieldUuid!] = (fileBytes, Path.GetFileName(dynamicField.Value));
            }
            catch (Exception)
            {
            }
        }

        return uploads;
    }
}
