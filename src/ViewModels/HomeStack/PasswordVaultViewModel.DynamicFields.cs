/*
 * Maps item-type field metadata to icons and copies the values of the dynamic editor into the
 * fixed editor properties. The icon resolvers search a lowercased "name|label|type" key for
 * keywords and return on the first group that matches, so the order of the checks decides the
 * result. SyncDynamicFieldsToLegacyEditors sends each non-blank value to the password, username,
 * URL or notes property, or appends it to EditorCustomFields, then appends the user's own custom
 * fields. It adds to EditorCustomFields and never clears it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MahApps.Metro.IconPacks;
using Obdavex.ApiManager;
using Obdavex.Interfaces;

namespace Obdavex.ViewModels.HomeStack {
    public partial class PasswordVaultViewModel {
        /// <summary>
        /// An icon named explicitly on the field wins. Otherwise the email group is checked before
        /// the password group, so a key such as "email_password|...|text" gets the mail icon. Null
        /// name, label or type parts concatenate as empty.
        /// </summary>
        private static PackIconLucideKind? ResolveDynamicFieldLucideIcon(VaultItemTypeField field) {
            if (field == null) return null;
            var explicitIcon = ResolveMahAppsDynamicFieldLucideIcon(field.Icon);
            if (explicitIcon.HasValue) return explicitIcon;
            var key = (field.Name + "|" + field.Label + "|" + field.Type).ToLowerInvariant();
            if (key.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("login", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Mail;
            if (key.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("pin", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.LockKeyhole;
            if (key.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("domain", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Globe;
            if (key.IndexOf("note", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("memo", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("description", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.NotebookPen;
            if (key.IndexOf("phone", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("mobile", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Phone;
            if (key.IndexOf("date", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("reminder", StringComparison.Ordinal) >= 0)
                return PackIconLucideKind.Calendar;
            return PackIconLucideKind.CircleDot;
        }

        /// <summary>
        /// Maps the result of VaultItemTypeDisplay.ResolveIconName onto the Lucide enum by member
        /// name, ignoring case; a name with no matching member yields null.
        /// </summary>
        private static PackIconLucideKind? ResolveMahAppsDynamicFieldLucideIcon(string rawIcon) {
            var resolved = VaultItemTypeDisplay.ResolveIconName(rawIcon);
            if (!resolved.HasValue) return null;
            PackIconLucideKind kind;
            return Enum.TryParse(resolved.Value.ToString(), true, out kind) ? kind : (PackIconLucideKind?)null;
        }

        /// <summary>
        /// Image-path counterpart of the Lucide resolver, with the same keyword order but no phone
        /// or date groups; a null field produces the key "||" and gets the generic image.
        /// </summary>
        private static string ResolveDynamicFieldIconPath(VaultItemTypeField field) {
            var key = ((field != null ? field.Name : string.Empty) + "|" +
                       (field != null ? field.Label : string.Empty) + "|" +
                       (field != null ? field.Type : string.Empty)).ToLowerInvariant();
            if (key.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("login", StringComparison.Ordinal) >= 0)
                return "/Resources/Images/email.png";
            if (key.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("pin", StringComparison.Ordinal) >= 0)
                return "/Resources/Images/password_lock.png";
            if (key.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("domain", StringComparison.Ordinal) >= 0)
                return "/Resources/Images/global_2.png";
            if (key.IndexOf("note", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("memo", StringComparison.Ordinal) >= 0 ||
                key.IndexOf("description", StringComparison.Ordinal) >= 0)
                return "/Resources/Images/note.png";
            return "/Resources/Images/elements.png";
        }

        /// <summary>
        /// The key uses Name and Label but not Type. Blank values are skipped, so they never
        /// overwrite a property, and a later field in the same group overwrites an earlier one.
        /// Because the username group is tested before the URL group, "Email address" goes to
        /// EditUsername even though it contains "address".
        /// </summary>
        private void SyncDynamicFieldsToLegacyEditors() {
            foreach (var field in DynamicEditorFields.Where(f => f != null)) {
                var key = (field.Name ?? string.Empty) + "|" + (field.Label ?? string.Empty);
                key = key.ToLowerInvariant();
                var val = field.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(val)) continue;
                if (key.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                    key.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                    StartsWordAt(key, "pin")) {
                    EditPassword = val;
                } else if (key.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("login", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("user_name", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("email_or_username", StringComparison.Ordinal) >= 0) {
                    EditUsername = val;
                } else if (key.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("domain", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("site", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("address", StringComparison.Ordinal) >= 0) {
                    EditUrl = val;
                    // Creates the first website row if none exists, so index 0 is valid before its
                    // Address is set.
                    if (EditorWebsiteRows.Count == 0) EditorWebsiteRows.Add(new PasswordVaultWebsiteRow());
                    EditorWebsiteRows[0].Address = val;
                } else if (key.IndexOf("note", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("memo", StringComparison.Ordinal) >= 0 ||
                           key.IndexOf("description", StringComparison.Ordinal) >= 0) {
                    EditNotes = val;
                } else {
                    if (!string.IsNullOrWhiteSpace(val)) {
                        EditorCustomFields.Add(new PasswordVaultFieldRow {
                            Label = field.Label ?? field.Name,
                            Value = val,
                            FieldType = field.FieldType ?? string.Empty
                        });
                    }
                }
            }
            // User's custom fields
            foreach (var f in EditorUserCustomFields.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Value))) {
                EditorCustomFields.Add(new PasswordVaultFieldRow {
                    Label = f.Label ?? f.Name,
                    Value = f.Value,
                    FieldType = f.FieldType ?? string.Empty
                });
            }
        }

        /// <summary>
        /// True when word occurs in key at the start of a word, that is, not preceded by a letter.
        /// </summary>
        private static bool StartsWordAt(string key, string word) {
            // Visits each occurrence of word in turn. For "backup_pin" the match at index 7
            // follows "_", so the method returns true. For "shipping" the only match follows "p",
            // so it returns false.
            for (var i = key.IndexOf(word, StringComparison.Ordinal); i >= 0;
                 i = key.IndexOf(word, i + 1, StringComparison.Ordinal)) {
                if (i == 0 || !char.IsLetter(key[i - 1])) return true;
            }
            return false;
        }
    }
}
