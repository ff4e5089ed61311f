/*
 * Manages the password vault's entry editor: closing its drawers and overlays, building the
 * dynamic field rows for the add or edit form, and moving values between those rows and the legacy
 * EditUsername, EditPassword, EditNotes and EditUrl properties.
 * PopulateDynamicFieldsForCurrentType chooses a field source in this order: the entry's stored
 * shape, then the active template, then the cached item type, then built-in fallback rows. For
 * each row it resolves select options and wires change handlers. Three pending generated-password
 * fields are always set together and cleared together. Work that loads type details or model
 * options runs off the UI thread and touches rows only through the application dispatcher.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using NLog;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using Screen = Caliburn.Micro.Screen;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Resets the drawer, picker and overlay flags and then ends the current editor state. In
        /// add mode it abandons the add flow: it closes the home add panel, cancels the edit and
        /// drops the template and pending password. Otherwise it deselects the entry.
        /// </summary>
        public void ForceCloseDrawer()
        {
            // Immediately clear drawer/overlay flags.
            CompleteEditOverlayCloseAnimation();
            IsAddMenuOpen = false;
            IsFolderPickerOpen = false;
            IsPasswordHistoryOpening = false;
            IsPasswordHistoryClosing = false;
            // The picker is closed through its own method rather than a flag assignment, and only
            // when it is open.
            if (IsTemplatePickerOpen)
                CloseTemplatePicker();

            // Writing the backing field skips the property setter, so the three dependent
            // properties are notified by hand. Dropping any of these notifications leaves that
            // binding showing the old drawer state.
            _isDetailDrawerExplicitlyOpen = false;
            NotifyOfPropertyChange(() => IsDetailDrawerExplicitlyOpen);
            NotifyOfPropertyChange(() => ShowDetailOverlay);
            NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);

            IsActivityLogOpen = false;
            IsPasswordHistoryOpen = false;
            IsSecuredShareOpen = false;
            IsEditOverlayOpen = false;

            if (IsAddMode)
            {
                _homeViewModel?.CloseVaultAddPanel();
                CancelEdit();
                ClearActiveTemplateContext();
                ClearPendingGeneratedPasswordContext();
            }
            else
            {
                // The pending password is cleared in both branches, so a password generated for an
                // abandoned flow is never applied to a later add.
                ClearPendingGeneratedPasswordContext();

                // Clear selected entry so the detail pane reverts to the empty state.
                SelectedEntry = null;
            }
        }

        /// <summary>
        /// Clears the onboarding flag and template context first. A full ForceCloseDrawer, which
        /// also cancels the edit, runs only when an add flow or the template picker is active.
        /// Otherwise only the transient drawer UI closes, and the selected entry stays.
        /// </summary>
        internal void ResetTransientOnboardingAddState()
        {
            _isOnboardingEmbeddedAdd = false;

            ClearActiveTemplateContext();

            if (IsAddMode || IsTemplatePickerOpen)
            {
                ForceCloseDrawer();
            }
            else
            {
                CloseTransientDrawerUi();
            }
        }

        public void AddWebsiteRow()
        {
            // Adds an empty row. CommitEditorCollectionsToFields reads only the first row's
            // address, so extra rows are not committed to EditUrl.
            EditorWebsiteRows.Add(new PasswordVaultWebsiteRow());
        }

        public void AddCustomFieldRow()
        {
            // Custom rows start with a placeholder label and an empty value.
            // PopulateEditorCollectionsFromCurrentFields discards them.
            EditorCustomFields.Add(new PasswordVaultFieldRow
            {
                Label = "Custom Field",
                Value = string.Empty
            });
        }

        /// <summary>
        /// A null password is stored as empty, which ApplyPendingGeneratedPasswordToCurrentAddFlow
        /// treats as nothing to apply. When requiresTemplateSelection is true, the picker is
        /// restricted to password-capable templates, and ClearPendingGeneratedPasswordIfUnapplied
        /// later discards the password if no template takes it.
        /// </summary>
        private void SetPendingGeneratedPassword(string generatedPassword,
            bool requiresTemplateSelection)
        {
            _pendingGeneratedPassword = generatedPassword ?? string.Empty;
            _pendingGeneratedPasswordRequiresTemplateSelection = requiresTemplateSelection;
            _restrictTemplatePickerToPasswordCapable = requiresTemplateSelection;
        }

        private void ClearPendingGeneratedPasswordContext()
        {
            _pendingGeneratedPassword = string.Empty;
            _pendingGeneratedPasswordRequiresTemplateSelection = false;
            _restrictTemplatePickerToPasswordCapable = false;

            // Raised so the picker re-reads its categories and results once the password-capable
            // restriction is lifted.
            NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
            NotifyOfPropertyChange(() => HasTemplatePickerResults);
        }

        private void ClearPendingGeneratedPasswordIfUnapplied()
        {
            // Clears only a password still waiting for a template choice. A pending password not
            // tied to template selection survives this call.
            if (_pendingGeneratedPasswordRequiresTemplateSelection)
                ClearPendingGeneratedPasswordContext();
        }

        /// <summary>
        /// Writes the pending password into EditPassword and the first dynamic row flagged
        /// IsPassword, gives that row visible focus and masks it. The context is then cleared, so
        /// the password is applied once. If the current form has no password row, the pending
        /// password is discarded rather than kept for a later form.
        /// </summary>
        private void ApplyPendingGeneratedPasswordToCurrentAddFlow()
        {
            if (string.IsNullOrWhiteSpace(_pendingGeneratedPassword))
                return;

            // Only the first password row receives the value, even if the template defines
            // several.
            var passwordField = DynamicEditorFields.FirstOrDefault(field => field != null && field.IsPassword);

            if (passwordField == null)
            {
                ClearPendingGeneratedPasswordContext();
                return;
            }

            EditPassword = _pendingGeneratedPassword;
            passwordField.Value = _pendingGeneratedPassword;
            passwordField.ShouldReceiveVisibleFocus = true;
            IsPasswordVisible = false;
            // ClearPendingGeneratedPasswordContext, called next, resets this flag too, along with
            // the password and the picker restriction.
            _pendingGeneratedPasswordRequiresTemplateSelection = false;
            ClearPendingGeneratedPasswordContext();
        }

        /// <summary>
        /// Marks IsEditorSelected on the one folder instance that is the editor's selection and
        /// sets it false on every other non-null folder, in both owned and shared-with-me lists.
        /// Matching is by reference, so a different object with the same data is not marked.
        /// </summary>
        private void UpdateEditorFolderSelectionStates()
        {
            foreach (var folder in _folders)
            {
                if (folder != null)
                    folder.IsEditorSelected = ReferenceEquals(folder, _selectedFolderForEditor);
            }

            foreach (var folder in _sharedWithMe)
            {
                if (folder != null)
                    folder.IsEditorSelected = ReferenceEquals(folder, _selectedFolderForEditor);
            }
        }

        /// <summary>
        /// A non-blank code wins after trimming and lowercasing. Otherwise the lowercased name is
        /// tested against fragments in order, and the first hit decides. With code null and name
        /// "Secure Card", "secure" matches before "card", giving "secure_note". "WiFi Password"
        /// gives "wifi_password". A name with no fragment, such as "Wi-Fi", falls through to
        /// "password".
        /// </summary>
        private static string NormalizeAddTypeCode(string code, string name)
        {
            var normalizedCode = (code ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(normalizedCode))
                return normalizedCode;

            var normalizedName = (name ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedName.IndexOf("secure", StringComparison.Ordinal) >= 0)
                return "secure_note";
            if (normalizedName.IndexOf("wifi", StringComparison.Ordinal) >= 0)
                return "wifi_password";
            if (normalizedName.IndexOf("document", StringComparison.Ordinal) >= 0)
                return "document";
            if (normalizedName.IndexOf("card", StringComparison.Ordinal) >= 0)
                return "card";
            if (normalizedName.IndexOf("import", StringComparison.Ordinal) >= 0)
                return "import";

            return "password";
        }

        /// <summary>
        /// Validation happens before assignment. On failure the previous image path and the
        /// drag-over flag are left unchanged. On success the drag highlight is cleared.
        /// </summary>
        private bool TrySetAttachmentImage(string path)
        {
            if (!IsSupportedAttachmentImagePath(path))
                return false;

            SelectedAttachmentImagePath = path;
            IsAttachmentImageDragOver = false;
            return true;
        }

        private static string GetDraggedAttachmentImagePath(DragEventArgs e)
        {
            if (e == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
                return null;

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only a drop of exactly one file is accepted. Dropping two images returns null, the
            // same as a drop with no file data.
            if (files == null || files.Length != 1)
                return null;

            return files[0];
        }

        /// <summary>
        /// Requires the file to exist at call time and its extension to be in the list, compared
        /// after trimming and lowercasing. "Photo.JPG" yields ".JPG", which becomes ".jpg" and
        /// passes. A file with no extension fails. Only the extension is checked, not the file
        /// content.
        /// </summary>
        private static bool IsSupportedAttachmentImagePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            var extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            switch (extension.Trim().ToLowerInvariant())
            {
                case ".tif":
                case ".tiff":
                case ".jfif":
                case ".pjp":
                case ".pjpeg":
                case ".apng":
                case ".xbm":
                case ".jxl":
                case ".jpe":
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".heif":
                case ".heic":
                case ".ico":
                case ".bmp":
                case ".gif":
                case ".webp":
                case ".svg":
                case ".svgz":
                case ".avif":
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Resets both collections and seeds exactly one website row from EditUrl. Custom fields
        /// start empty.
        /// </summary>
        private void PopulateEditorCollectionsFromCurrentFields()
        {
            EditorWebsiteRows.Clear();
            EditorCustomFields.Clear();
            EditorWebsiteRows.Add(new PasswordVaultWebsiteRow { Address = EditUrl });
        }

        /// <summary>
        /// Change flags are computed against the selected entry and the legacy values are captured
        /// before SyncDynamicFieldsToLegacyEditors runs. Each changed value is then written back
        /// into its legacy property and the matching dynamic rows, so a changed legacy value wins
        /// over whatever the sync wrote. With no selected entry, as when adding, every flag is
        /// false and the sync's result stands.
        /// </summary>
        private void CommitEditorCollectionsToFields()
        {
            // Only the first website row is committed. With no rows, the address is empty.
            var websiteAddress = EditorWebsiteRows.Count > 0 ? EditorWebsiteRows[0].Address : string.Empty;

            var originalEntry = _selectedEntry;
            var usernameChanged = originalEntry != null
                                  && !string.Equals(EditUsername, originalEntry.Username, StringComparison.Ordinal);
            var passwordChanged = originalEntry != null
                                  && !string.Equals(EditPassword, originalEntry.Password, StringComparison.Ordinal);
            var notesChanged = originalEntry != null
                               && !string.Equals(EditNotes, originalEntry.Notes, StringComparison.Ordinal);
            var websiteChanged = originalEntry != null
                                 && !string.Equals(websiteAddress, originalEntry.Url, StringComparison.Ordinal);
            var legacyUrlChanged = originalEntry != null
                                   && !string.Equals(EditUrl, originalEntry.Url, StringComparison.Ordinal);

            var preservedUsername = EditUsername;
            var preservedPassword = EditPassword;
            var preservedNotes = EditNotes;
            // A changed first row beats EditUrl. With stored Url "a.com", row "b.com" and EditUrl
            // "a.com", websiteChanged holds and "b.com" is kept. With row "a.com" and EditUrl
            // "c.com", only legacyUrlChanged holds, and "c.com" is written back to the row and the
            // matching fields.
            var preservedWebsiteValue = websiteChanged ? websiteAddress : EditUrl;

            EditUrl = websiteAddress ?? string.Empty;
            SyncDynamicFieldsToLegacyEditors();

            if (usernameChanged)
            {
                EditUsername = preservedUsername;
                SetMatchingDynamicFieldValue(
                    preservedUsername,
                    "username", "email", "login", "user_name", "email_or_username");
            }

            if (passwordChanged)
            {
                EditPassword = preservedPassword;
                SetMatchingDynamicFieldValue(
                    preservedPassword,
                    "password", "passcode", "pin");
            }

            if (notesChanged)
            {
                EditNotes = preservedNotes;
                SetMatchingDynamicFieldValue(
                    preservedNotes,
                    "note", "memo", "description");
            }

            if (websiteChanged || legacyUrlChanged)
            {
                EditUrl = preservedWebsiteValue ?? string.Empty;

                // Keeps the first row in step with the value chosen above, so the website list and
                // EditUrl agree after commit.
                if (EditorWebsiteRows.Count > 0)
                    EditorWebsiteRows[0].Address = EditUrl;

                SetMatchingDynamicFieldValue(
                    EditUrl,
                    "website", "url", "domain", "site", "address");
            }
        }

        private void SetMatchingDynamicFieldValue(string value, params string[] fieldNames)
        {
            var dynamicFields = DynamicEditorFields.Where(field => field != null);
            foreach (var field in dynamicFields)
            {
                // The match key joins name and label with "|" and is matched by substring, so
                // "email_or_username|Email" matches both "email" and "username". Any field whose
                // name or label merely contains a fragment, such as "address", also receives the
                // value; "pin" must start a word.
                var key = ((field.Name ?? string.Empty) + "|" + (field.Label ?? string.Empty))
                    .ToLowerInvariant();

                // When writing a website value, fields that IsTitleFieldKey recognizes are
                // skipped. This keeps the URL out of them even when their key contains a fragment
                // such as "site".
                if (fieldNames.Length > 0 && fieldNames[0] == "website" &&
                    IsTitleFieldKey(NormalizeFieldLookupKey(field.Name), NormalizeFieldLookupKey(field.Label)))
                {
                    continue;
                }

                // A null value is stored as empty in every matching field.
                if (fieldNames.Any(name => name == "pin" ? StartsWordAt(key, name) : key.IndexOf(name, StringComparison.Ordinal) >= 0))
                    field.Value = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Attached only to password rows. It mirrors each Value change into EditPassword, with
        /// null stored as empty.
        /// </summary>
        private void OnPasswordFieldValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PasswordVaultDynamicFieldRow.Value)
                && sender is PasswordVaultDynamicFieldRow row)
            {
                EditPassword = row.Value ?? string.Empty;
            }
        }

        private void OnDynamicFieldPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only value and validation changes can alter whether the entry may be saved. These
            // four notifications make the save button, hint and message re-evaluate.
            if (e.PropertyName == nameof(PasswordVaultDynamicFieldRow.Value)
                || e.PropertyName == nameof(PasswordVaultDynamicFieldRow.HasValidationError)
                || e.PropertyName == nameof(PasswordVaultDynamicFieldRow.ValidationMessage))
            {
                NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
                NotifyOfPropertyChange(() => CanSaveEntry);
                NotifyOfPropertyChange(() => ShowSaveValidationHint);
                NotifyOfPropertyChange(() => EntrySaveValidationMessage);
            }
        }

        /// <summary>
        /// Must run before DynamicEditorFields is cleared. Once the rows leave the collection, they
        /// can no longer be reached to detach, and they would stay subscribed to this view model.
        /// The password handler is detached only from rows currently flagged IsPassword.
        /// </summary>
        private void UnsubscribePasswordFields()
        {
            foreach (var field in DynamicEditorFields)
            {
                if (field == null)
                    continue;

                if (field.IsPassword)
                    field.PropertyChanged -= OnPasswordFieldValueChanged;

                field.PropertyChanged -= OnDynamicFieldPropertyChanged;
            }
        }

        /// <summary>
        /// Every row gets the validation handler and the inline-edit callbacks, while only password
        /// rows also get the password mirror. Calling this twice for one row attaches each handler
        /// twice.
        /// </summary>
        private void SubscribePasswordField(PasswordVaultDynamicFieldRow row)
        {
            if (row == null)
                return;

            if (row.IsPassword)
                row.PropertyChanged += OnPasswordFieldValueChanged;

            row.PropertyChanged += OnDynamicFieldPropertyChanged;
            row.EnterInlineEditCallback = EnterInlineEdit;
            row.ExitInlineEditCallback = ExitInlineEdit;
        }
        /// <summary>
        /// Rebuilds the editor rows for the current entry or add type. Old handlers are detached
        /// first. If no source yields fields, or all fields are filtered out, fallback rows are
        /// added only when an entry is selected. Each exit path raises the same four notifications.
        /// </summary>
        private void PopulateDynamicFieldsForCurrentType()
        {
            UnsubscribePasswordFields();
            DynamicEditorFields.Clear();
            var fields = ResolveEditSourceFields();
            // Source precedence: the entry's stored fields, but only when ResolveEditSourceFields
            // keeps them, then the active template, then the cached item type.
            if (fields == null || fields.Count == 0)
                fields = ResolveActiveTemplateFields();
            if (fields == null || fields.Count == 0)
            {
                VaultItemType activeType = ResolveCurrentAddItemType();
                fields = activeType?.Fields;
            }
            if (fields == null || fields.Count == 0)
            {
                // In add mode with no cached type detail, the form stays empty.
                // EnsureActiveAddTypeDetailLoadedAsync calls this method again once the detail
                // arrives.
                if (_selectedEntry != null)
                    AddFallbackDynamicFields();
                NotifyOfPropertyChange(() => HasDynamicEditorFields);
                NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
                NotifyOfPropertyChange(() => CanSaveEntry);
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
                return;
            }

            // Title-like fields are dropped here by ShouldRenderDynamicField, not shown as editor
            // rows.
            foreach (var field in fields.Where(ShouldRenderDynamicField))
            {
                // With a Lucide match, IconPath is empty and HasLucideIcon is true. Without one,
                // the path icon is used and CircleDot only fills the non-nullable LucideIcon. A
                // blank Label falls back to Name, or to "Field" only when Name is null. IsRequired
                // and Hidden are true only for "yes" in any case, so "true" or "1" count as false.
                PackIconLucideKind? iconMatch = ResolveDynamicFieldLucideIcon(field);
                var editorField = new PasswordVaultDynamicFieldRow
                {
                    FieldUuid = field.Uuid ?? string.Empty,
                    Name = field.Name ?? string.Empty,
                    Label = string.IsNullOrWhiteSpace(field.Label) ? (field.Name ?? "Field") : field.Label,
                    Placeholder = field.Placeholder ?? string.Empty,
                    HelpText = field.HelpText ?? string.Empty,
                    FieldType = field.Type ?? string.Empty,
                    IconPath = iconMatch.HasValue ? string.Empty : ResolveDynamicFieldIconPath(field),
                    LucideIcon = iconMatch ?? PackIconLucideKind.CircleDot,
                    HasLucideIcon = iconMatch.HasValue,
                    IsRequired = string.Equals(field.IsRequired, "yes", StringComparison.OrdinalIgnoreCase),
                    IsHidden = string.Equals(field.Hidden, "yes", StringComparison.OrdinalIgnoreCase),
                    Value = ResolveEditorValueForField(field.Name, field.Label)
                };

                var row = editorField;

                // For a file row of an existing entry, a matching detail field marks the server
                // file as present and not removed. The "Existing file" caption is shown only when
                // that field carries a file name override.
                if (row.IsFile && _selectedEntry != null)
                {
                    var detailField = FindMatchingDetailField(_selectedEntry.Fields,
                        NormalizeFieldLookupKey(field.Name),
                        NormalizeFieldLookupKey(field.Label));

                    if (detailField != null)
                    {
                        row.HasExistingServerFile = true;
                        row.IsExistingServerFileRemoved = false;
                        row.FileNameOverride = detailField.FileNameOverride;
                        row.FileMetaOverride = !string.IsNullOrWhiteSpace(detailField.FileNameOverride)
                            ? "Existing file"
                            : string.Empty;
                    }
                }

                // Static options are set now. Model-backed options are fetched without awaiting,
                // so population finishes first and the options appear on the row later.
                ResolveSelectOptions(row, field);
                if (string.Equals(field.OptionSource, "model", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(field.OptionModel))
                {
                    _ = LoadModelSelectOptionsAsync(row, field);
                }

                // Handlers are attached before the row joins the collection, so the bound UI never
                // sees an unwired row.
                SubscribePasswordField(row);
                DynamicEditorFields.Add(row);
            }

            // Reached when every field was filtered out, for example a type whose only field is
            // "title". It then falls back exactly as when there is no source.
            if (DynamicEditorFields.Count == 0)
            {
                if (_selectedEntry != null)
                    AddFallbackDynamicFields();
                NotifyOfPropertyChange(() => HasDynamicEditorFields);
                NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
                NotifyOfPropertyChange(() => CanSaveEntry);
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
                return;
            }

            NotifyOfPropertyChange(() => HasDynamicEditorFields);
            NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
            NotifyOfPropertyChange(() => CanSaveEntry);
            NotifyOfPropertyChange(() => ShowPasswordCriteria);
        }

        /// <summary>
        /// Returns the entry's stored fields when the current type's fields are not loaded, or when
        /// the stored shape has a field the type lacks. Otherwise it returns null so the caller
        /// moves on. With stored {A,B} and type {A,B,C}, there is no mismatch, so type fields are
        /// used and C appears. With stored {A,D} and type {A,B}, D is missing, so the stored fields
        /// win.
        /// </summary>
        private IReadOnlyList<VaultItemTypeField> ResolveEditSourceFields()
        {
            if (_selectedEntry == null || _selectedEntry.StoredEditorFields == null || _selectedEntry.StoredEditorFields.Count == 0)
                return null;

            var currentTypeFields = ResolveCurrentAddItemType()?.Fields;
            if (currentTypeFields == null || currentTypeFields.Count == 0)
                return _selectedEntry.StoredEditorFields;

            return HasStoredFieldShapeMismatch(_selectedEntry.StoredEditorFields, currentTypeFields)
                ? _selectedEntry.StoredEditorFields
                : null;
        }

        /// <summary>
        /// The check runs in one direction only: a stored field absent from the current type is a
        /// mismatch, but extra current fields are not. Keys are compared ignoring case, and null
        /// sequences count as empty, so two empty inputs give false.
        /// </summary>
        private static bool HasStoredFieldShapeMismatch(
            IEnumerable<VaultItemTypeField> storedFields,
            IEnumerable<VaultItemTypeField> currentTypeFields)
        {
            var currentFieldKeys = new HashSet<string>(
                (currentTypeFields ?? Enumerable.Empty<VaultItemTypeField>())
                .Where(field => field != null)
                .Select(field => BuildStoredFieldMatchKey(field.Uuid, field.Name, field.Label)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var field in storedFields ?? Enumerable.Empty<VaultItemTypeField>())
            {
                if (field == null)
                    continue;

                var key = BuildStoredFieldMatchKey(field.Uuid, field.Name, field.Label);
                if (!currentFieldKeys.Contains(key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only reads the cache and never loads. It returns null until
        /// EnsureActiveAddTypeDetailLoadedAsync has stored the detail.
        /// </summary>
        private VaultItemType ResolveCurrentAddItemType()
        {
            string uuid = ResolveActiveAddTypeUuid();
            if (string.IsNullOrWhiteSpace(uuid))
                return null;

            if (_itemTypeDetailCache.TryGetValue(uuid, out VaultItemType detail))
                return detail;

            return null;
        }

        /// <summary>
        /// Precedence: the explicit add-type UUID, then the selected type filter unless it is the
        /// "all" pseudo-type, then the first item type whose code or name matches the active add
        /// type, ignoring case.
        /// </summary>
        private string ResolveActiveAddTypeUuid()
        {
            if (!string.IsNullOrWhiteSpace(_activeAddTypeUuid))
                return _activeAddTypeUuid;

            if (_selectedType != null && !_selectedType.IsAll && !string.IsNullOrWhiteSpace(_selectedType.Uuid))
                return _selectedType.Uuid;

            var match = _itemTypes.FirstOrDefault(type =>
                type != null &&
                !type.IsAll &&
                (string.Equals(type.Code, ActiveAddTypeCode, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(type.Name, ActiveAddTypeName, StringComparison.OrdinalIgnoreCase)));
            return match?.Uuid;
        }

        private async Task EnsureActiveAddTypeDetailLoadedAsync()
        {
            string uuid = ResolveActiveAddTypeUuid();
            if (string.IsNullOrWhiteSpace(uuid))
                return;

            // A cached entry without fields does not count as loaded, so it is fetched again.
            if (_itemTypeDetailCache.TryGetValue(uuid, out var cached) &&
                cached != null && cached.Fields != null && cached.Fields.Count > 0)
            {
                return;
            }

            // The load continues off the UI thread, so rebuilding the rows must go through the
            // dispatcher.
            VaultItemType detail = await GetOrLoadItemTypeAsync(uuid).ConfigureAwait(false);
            if (detail == null || detail.Fields == null || detail.Fields.Count == 0)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The condition is re-checked on the UI thread. A load that finishes after the
                // user left add mode or switched type must not replace the current form.
                if (IsAddMode
                    && string.Equals(ResolveActiveAddTypeUuid(), uuid, StringComparison.OrdinalIgnoreCase))
                {
                    PopulateDynamicFieldsForCurrentType();
                }
            });
        }

        /// <summary>
        /// Options take precedence over FieldOptions. A JArray, a JSON string or an
        /// already-deserialized sequence is accepted. An unparsable string is swallowed and yields
        /// no options, because strings are excluded from the native branch. Existing options are
        /// replaced only when at least one was built.
        /// </summary>
        private static void ResolveSelectOptions(PasswordVaultDynamicFieldRow row,
            VaultItemTypeField field)
        {
            if (field == null)
                return;

            if (string.Equals(field.OptionSource, "model", StringComparison.OrdinalIgnoreCase))
                return; // resolved async after create

            object rawOptions = field.Options ?? field.FieldOptions;
            if (rawOptions == null)
                return;

            string selectionType = field.OptionSelectionType ?? "single";
            string labelKey = field.OptionLabelField ?? "label";
            string valueKey = field.OptionValueField ?? "value";

            var builtOptions = new List<PasswordVaultSelectOption>();

            // Options arrives as JArray or already-deserialized native types
            var rawArr = rawOptions as Newtonsoft.Json.Linq.JArray;
            if (rawArr == null && rawOptions is string rawStr && !string.IsNullOrWhiteSpace(rawStr))
            {
                try { rawArr = Newtonsoft.Json.Linq.JArray.Parse(rawStr); } catch { }
            }
            if (rawArr != null)
            {
                foreach (var token in rawArr)
                {
                    if (token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    {
                        string val = (string)token ?? string.Empty;
                        builtOptions.Add(new PasswordVaultSelectOption { Label = val, Value = val });
                    }
                    else if (token.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                    {
                        var obj = (Newtonsoft.Json.Linq.JObject)token;
                        // The label tries the configured key, then "label", then "name", then the
                        // token's JSON text, so object entries always get a label. For
                        // {"name":"X"} with defaults, both label and value become "X".
                        string label = (string)obj[labelKey] ?? (string)obj["label"] ?? (string)obj["name"] ?? token.ToString();
                        string val   = (string)obj[valueKey] ?? (string)obj["value"] ?? label;
                        builtOptions.Add(new PasswordVaultSelectOption { Label = label, Value = val });
                    }
                }
            }
            else
            {
                // Fallback: handle native List<object> / Dictionary already deserialized
                if (rawOptions is IEnumerable nativeList && !(rawOptions is string))
                {
                    foreach (object item in nativeList)
                    {
                        if (item == null) continue;
                        if (item is string s)
                        {
                            builtOptions.Add(new PasswordVaultSelectOption { Label = s, Value = s });
                        }
                        else if (item is Dictionary<string, object> nativeDict)
                        {
                            // The native path uses the same key fallbacks but skips entries with
                            // an empty label. Only Dictionary<string, object> is treated as a
                            // record. Other dictionary types fall through to the ToString branch.
                            if (!nativeDict.TryGetValue(labelKey, out object labelObj)) nativeDict.TryGetValue("label", out labelObj);
                            if (labelObj == null) nativeDict.TryGetValue("name", out labelObj);
                            if (!nativeDict.TryGetValue(valueKey, out object valueObj)) nativeDict.TryGetValue("value", out valueObj);
                            if (valueObj == null) valueObj = labelObj;
                            string lbl = labelObj?.ToString() ?? string.Empty;
                            string val = valueObj?.ToString() ?? lbl;
                            if (!string.IsNullOrEmpty(lbl))
                                builtOptions.Add(new PasswordVaultSelectOption { Label = lbl, Value = val });
                        }
                        else
                        {
                            string itemText = item.ToString();
                            if (!string.IsNullOrEmpty(itemText))
                                builtOptions.Add(new PasswordVaultSelectOption { Label = itemText, Value = itemText });
                        }
                    }
                }
            }

            if (builtOptions.Count > 0)
                row.SetSelectOptions(builtOptions, selectionType);
        }

        /// <summary>
        /// Uses the same label and value fallbacks as the native dictionary path. The rows are
        /// applied on the dispatcher because the row is bound to the UI. A failed call, missing
        /// data or no usable entries leaves the row's options unchanged.
        /// </summary>
        private static async Task LoadModelSelectOptionsAsync(PasswordVaultDynamicFieldRow row,
            VaultItemTypeField field)
        {
            if (string.IsNullOrWhiteSpace(field.OptionModel))
                return;

            string selectionType = field.OptionSelectionType ?? "single";
            string labelKey      = field.OptionLabelField ?? "label";
            string valueKey      = field.OptionValueField ?? "value";
            var options          = new List<PasswordVaultSelectOption>();

            var apiRes = await VaultApiCalls.VaultGetModelDataAsync(
                field.OptionModel).ConfigureAwait(false);

            if (apiRes == null || !apiRes.Success || apiRes.Data == null)
                return; // on failure: leave select empty (nothing shown)

            foreach (var dict in apiRes.Data)
            {
                if (dict == null) continue;
                if (!dict.TryGetValue(labelKey, out object labelObj)) dict.TryGetValue("label", out labelObj);
                if (labelObj == null) dict.TryGetValue("name", out labelObj);
                if (!dict.TryGetValue(valueKey, out object valueObj)) dict.TryGetValue("value", out valueObj);
                if (valueObj == null) valueObj = labelObj;
                string lbl = labelObj?.ToString() ?? string.Empty;
                string val = valueObj?.ToString() ?? lbl;
                if (!string.IsNullOrEmpty(lbl))
                    options.Add(new PasswordVaultSelectOption { Label = lbl, Value = val });
            }

            if (options.Count == 0)
                return; // empty response: leave select empty (nothing shown)

            await Application.Current.Dispatcher.InvokeAsync(() =>
                row.SetSelectOptions(options, selectionType));
        }

        /// <summary>
        /// Only the trimmed, lowercased Name is checked, not Label. So "Title " is hidden, while a
        /// field named "caption" labelled "Title" is kept.
        /// </summary>
        private static bool ShouldRenderDynamicField(VaultItemTypeField field)
        {
            if (field == null)
                return false;

            var normalized = (field.Name ?? string.Empty).Trim().ToLowerInvariant();
            return !(normalized == "title"
                     || normalized == "site_name"
                     || normalized == "website_name"
                     || normalized == "label");
        }

        /// <summary>
        /// Chooses built-in rows by ActiveAddTypeCode: a notes box for secure notes, three empty
        /// rows for cards, two rows for Wi-Fi, and a login trio for anything else. Only the
        /// password rows pass through SubscribePasswordField. The other fallback rows get no change
        /// handlers or inline-edit callbacks.
        /// </summary>
        private void AddFallbackDynamicFields()
        {
            if (string.Equals(ActiveAddTypeCode, "secure_note", StringComparison.OrdinalIgnoreCase))
            {
                DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
                {
                    Name = "notes",
                    Label = "Notes",
                    Placeholder = "Notes",
                    FieldType = "textarea",
                    LucideIcon = PackIconLucideKind.NotebookPen,
                    HasLucideIcon = true,
                    Value = EditNotes
                });
                return;
            }

            if (string.Equals(ActiveAddTypeCode, "card", StringComparison.OrdinalIgnoreCase))
            {
                DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
                {
                    Name = "name_on_card",
                    Label = "Name on card",
                    Placeholder = "Full Name",
                    LucideIcon = PackIconLucideKind.CreditCard,
                    HasLucideIcon = true
                });

                DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
                {
                    Name = "card_number",
                    Label = "Card number",
                    Placeholder = "1234 5678 9012 3456",
                    LucideIcon = PackIconLucideKind.CreditCard,
                    HasLucideIcon = true
                });

                // The name "pin" starts a word in its key, so on commit
                // SetMatchingDynamicFieldValue writes a changed EditPassword into this row.
                DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
                {
                    Name = "pin",
                    Label = "PIN",
                    Placeholder = "1234",
                    LucideIcon = PackIconLucideKind.LockKeyhole,
                    HasLucideIcon = true
                });
                return;
            }

            if (string.Equals(ActiveAddTypeCode, "wifi_password", StringComparison.OrdinalIgnoreCase))
            {
                DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
                {
                    Name = "wifi_name",
                    Label = "Name of WiFi",
                    Placeholder = "Full Name",
                    LucideIcon = PackIconLucideKind.BadgeInfo,
                    HasLucideIcon = true
                });

                var wifiPasswordRow = new PasswordVaultDynamicFieldRow
                {
                    Name = "password",
                    Label = "Password",
                    Placeholder = "Enter your Password",
                    LucideIcon = PackIconLucideKind.LockKeyhole,
                    HasLucideIcon = true,
                    Value = EditPassword
                };
                SubscribePasswordField(wifiPasswordRow);
                DynamicEditorFields.Add(wifiPasswordRow);
                return;
            }

            // "email_or_username" matches the username fragments and "website_address" matches
            // "website" and "address" in SetMatchingDynamicFieldValue. That is how committed
            // legacy values reach these rows.
            DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
            {
                Name = "email_or_username",
                Label = "Email or username",
                Placeholder = "Enter your Email or Username",
                LucideIcon = PackIconLucideKind.Mail,
                HasLucideIcon = true,
                Value = EditUsername
            });

            var passwordRow = new PasswordVaultDynamicFieldRow
            {
                Name = "password",
                Label = "Password",
                Placeholder = "Enter your Password",
                LucideIcon = PackIconLucideKind.LockKeyhole,
                HasLucideIcon = true,
                Value = EditPassword
            };
            SubscribePasswordField(passwordRow);
            DynamicEditorFields.Add(passwordRow);

            DynamicEditorFields.Add(new PasswordVaultDynamicFieldRow
            {
                Name = "website_address",
                Label = "Website Address",
                Placeholder = "Website Address",
                LucideIcon = PackIconLucideKind.Globe,
                HasLucideIcon = true,
                Value = EditUrl
            });
        }
    }

}
