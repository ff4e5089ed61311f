/*
 * Prepares the add-item editor drawer when a template tile is picked during onboarding, and holds
 * helpers and data classes for that flow. PrepareOnboardingDrawerEditorAsync writes the chosen
 * template into shared fields (_activeAddTemplate, _activeAddTemplateId,
 * _activeAddTemplatePrefillsContent). It then either resets the editor on the UI dispatcher
 * through ShowOnboardingPreparedAddFlowAsync or falls back to BeginAddFlow, and
 * ResolveActiveTemplateFields reads the same fields back. An optional isLatestSelection callback
 * is checked between stages so a superseded selection stops early. Template category responses are
 * mapped into sorted picker groups, resolved template icon URLs are cached per template id, and
 * the nested classes carry create, update and owner-lookup data.
 */
using Caliburn.Micro;
using Chaos.NaCl;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using NLog;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsKeys = System.Windows.Forms.Keys;
using Rectangle = System.Drawing.Rectangle;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfImage = System.Windows.Controls.Image;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        private static readonly TimeSpan FamilyVaultCreationAccessCacheLifetime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ActivityLogsCacheLifetime = TimeSpan.FromMinutes(2);

        /// <summary>
        /// A null tile does nothing. When isLatestSelection is supplied and returns false, the
        /// method returns at the next check without finishing; when it is null, every stage runs.
        /// The folder load started here is awaited before the method ends only on paths that don't
        /// return early.
        /// </summary>
        public async Task PrepareOnboardingDrawerEditorAsync(VaultUnlockTemplateTileViewModel selectedTemplate, Func<bool> isLatestSelection = null)
        {
            if (selectedTemplate == null)
                return;

            // Set before any staleness check, so the flag stays true even when the selection is
            // abandoned right after.
            _isOnboardingEmbeddedAdd = true;

            // Started without awaiting so folder loading overlaps the editor setup below; received
            // shared folders are included in the load.
            Task loadFoldersTask = LoadFoldersAsync(includeReceivedSharedFolders: true);

            if (isLatestSelection != null && !isLatestSelection())
                return;

            // Blank choice: prefill is off, so the editor opens with an empty site name instead of
            // the template's name.
            if (selectedTemplate.IsBlankTemplateChoice)
            {
                if (isLatestSelection != null && !isLatestSelection())
                    return;

                _activeAddTemplate = selectedTemplate.Template;
                // With no template the id becomes empty here, whereas the non-blank branch falls
                // back to the tile's own Uuid.
                _activeAddTemplateId = selectedTemplate.Template != null ? selectedTemplate.Template.Uuid ?? string.Empty : string.Empty;
                _activeAddTemplatePrefillsContent = false;

                if (selectedTemplate.Template != null)
                {
                    RememberTemplateIcon(selectedTemplate.Template.Uuid,
                        selectedTemplate.Template.Icon,
                        selectedTemplate.Template.IconPath,
                        selectedTemplate.IconUrl);
                }

                // The drawer title is the item type name, or the category name when the type name
                // is blank; for example, an empty type name and category "Logins" give "Logins".
                string addFlowTitle = string.IsNullOrWhiteSpace(selectedTemplate.VaultItemTypeName)
                    ? selectedTemplate.CategoryName
                    : selectedTemplate.VaultItemTypeName;

                // Uses the same rule as ResolveActiveTemplateFields: true when either the
                // template's own fields or its item type's fields list has at least one entry.
                bool hasPreparedFields =
                    (_activeAddTemplate != null && _activeAddTemplate.Fields != null && _activeAddTemplate.Fields.Count > 0) ||
                    (_activeAddTemplate != null && _activeAddTemplate.VaultItemType != null &&
                     _activeAddTemplate.VaultItemType.Fields != null && _activeAddTemplate.VaultItemType.Fields.Count > 0);

                if (hasPreparedFields)
                {
                    await ShowOnboardingPreparedAddFlowAsync(addFlowTitle, selectedTemplate.VaultItemTypeCode, selectedTemplate.VaultItemTypeUuid, isLatestSelection).ConfigureAwait(false);
                    // Not awaited, so the access refresh does not delay the folder wait that
                    // follows.
                    RefreshFamilyVaultCreationAccessAsync(force: true);
                    await loadFoldersTask.ConfigureAwait(false);
                    return;
                }

                // Without prepared fields, folders are awaited first and staleness is checked
                // again, because the await may have let a newer selection arrive before
                // BeginAddFlow runs.
                await loadFoldersTask.ConfigureAwait(false);
                if (isLatestSelection != null && !isLatestSelection())
                    return;
                await BeginAddFlow(addFlowTitle, selectedTemplate.VaultItemTypeCode, selectedTemplate.VaultItemTypeUuid).ConfigureAwait(false);
                return;
            }

            if (isLatestSelection != null && !isLatestSelection())
                return;

            _activeAddTemplate = selectedTemplate.Template;
            _activeAddTemplateId = selectedTemplate.Template != null
                ? selectedTemplate.Template.Uuid ?? string.Empty
                : selectedTemplate.Uuid ?? string.Empty;
            // Prefill on: the editor reset copies the template's Name into EditSiteName.
            _activeAddTemplatePrefillsContent = true;

            if (selectedTemplate.Template != null)
            {
                RememberTemplateIcon(selectedTemplate.Template.Uuid,
                    selectedTemplate.Template.Icon,
                    selectedTemplate.Template.IconPath,
                    selectedTemplate.IconUrl);
            }

            // The editor is reset and opened first; SelectTemplateAsync then applies the template
            // on top of the cleared fields. Both calls get the same staleness callback.
            await ShowOnboardingPreparedAddFlowAsync(
                selectedTemplate.Title,
                selectedTemplate.VaultItemTypeCode,
                selectedTemplate.VaultItemTypeUuid,
                isLatestSelection).ConfigureAwait(false);

            await SelectTemplateAsync(new PasswordVaultTemplateListItem(
                    selectedTemplate.Uuid,
                    selectedTemplate.Title,
                    selectedTemplate.IconUrl,
                    selectedTemplate.CategoryName,
                    selectedTemplate.Template),
                isLatestSelection).ConfigureAwait(false);

            await loadFoldersTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Staleness is checked before dispatching and again inside the queued delegate, since the
        /// selection can change while the delegate waits on the UI thread.
        /// </summary>
        private async Task ShowOnboardingPreparedAddFlowAsync(
            string title,
            string code,
            string typeUuid,
            Func<bool> isLatestSelection = null)
        {
            if (isLatestSelection != null && !isLatestSelection()) return;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (isLatestSelection != null && !isLatestSelection()) return;
                // Closes the other panels so only the add drawer remains open.
                SetPasswordGeneratorListOpen(false);
                IsAddMenuOpen = false;
                IsFolderPickerOpen = false;
                IsActivityLogOpen = false;
                IsPasswordHistoryOpen = false;
                ActiveAddTypeName = title;
                ActiveAddTypeCode = NormalizeAddTypeCode(code, title);
                _activeAddTypeUuid = typeUuid ?? string.Empty;
                // The editor's folder defaults to the folder currently selected in the vault list.
                SelectedFolderForEditor = SelectedFolder;
                // The backing field is cleared directly, so the dependent change notifications are
                // raised by hand on the next lines.
                _selectedEntry = null;
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => IsEntrySelected);
                // Runs before the explicit assignments below, which then set the add-mode defaults
                // on top of the cleared fields.
                ClearEditFields();
                // Example: with prefill on and a template named "Email", the site name becomes
                // "Email". With prefill off, a missing template, or a blank name, it is empty.
                EditSiteName = _activeAddTemplatePrefillsContent && _activeAddTemplate != null && !string.IsNullOrWhiteSpace(_activeAddTemplate.Name) ? _activeAddTemplate.Name : string.Empty;
                // The username defaults to the saved setting, trimmed; a null setting gives an
                // empty string.
                EditUsername = (Settings.Default.Username ?? string.Empty).Trim();
                EditTwoFactorSecret = string.Empty;
                EditSecondaryValue = string.Empty;
                EditTertiaryValue = string.Empty;
                EditQuaternaryValue = string.Empty;
                EditQuinaryValue = string.Empty;
                EditReminderDate = string.Empty;
                SelectedAttachmentImagePath = string.Empty;
                IsAttachmentImageDragOver = false;
                // Order matters here. Editor collections are built from the cleared fields, then
                // dynamic fields for the active type, then any pending generated password is
                // applied. User custom fields are emptied last.
                PopulateEditorCollectionsFromCurrentFields();
                PopulateDynamicFieldsForCurrentType();
                ApplyPendingGeneratedPasswordToCurrentAddFlow();
                EditorUserCustomFields.Clear();
                IsPasswordVisible = false;
                // Add mode is switched on only after every field is set, and the computed section
                // and drawer visibility properties are refreshed afterwards.
                IsAddMode = true;
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
                NotifyOfPropertyChange(() => ShowLoginDetailsSection);
                NotifyOfPropertyChange(() => ShowWebsiteSection);
                NotifyOfPropertyChange(() => ShowNotesSection);
                NotifyOfPropertyChange(() => ShowAttachmentSection);
                NotifyOfPropertyChange(() => ActiveTypeIconPath);
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
            });
        }

        /// <summary>
        /// Returns an empty list for a null or unsuccessful response or missing data. Null
        /// categories are skipped, templates with blank names are dropped, and categories left with
        /// no templates are omitted. Templates within a category and the categories themselves are
        /// sorted by title, ignoring case; for example, templates "b", "A" and "" become "A", "b".
        /// </summary>
        private static List<VaultTemplateCategoryGroup> MapTemplatePickerCategories(VaultTemplateCategoriesResponse response)
        {
            List<VaultTemplateCategoryGroup> categories = new List<VaultTemplateCategoryGroup>();
            if (response == null || !response.Success || response.Data == null)
            {
                return categories;
            }

            foreach (VaultTemplateCategory category in response.Data.Where(category => category != null))
            {
                List<PasswordVaultTemplateListItem> templates = (category.Templates ?? new List<VaultTemplate>())
                    .Where(template => template != null && !string.IsNullOrWhiteSpace(template.Name))
                    .Select(template => new PasswordVaultTemplateListItem(template.Uuid, template.Name, template.Icon, category.Name, template))
                    .OrderBy(template => template.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (templates.Count == 0)
                {
                    continue;
                }

                categories.Add(new VaultTemplateCategoryGroup(category.Name, templates));
            }

            return categories
                .OrderBy(category => category.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The template's own fields win over its item type's fields. The result is null when there
        /// is no template or neither list has entries.
        /// </summary>
        private IReadOnlyList<VaultItemTypeField> ResolveActiveTemplateFields()
        {
            if (_activeAddTemplate != null)
            {
                if (_activeAddTemplate.Fields != null && _activeAddTemplate.Fields.Count > 0)
                    return _activeAddTemplate.Fields;

                if (_activeAddTemplate.VaultItemType != null &&
                    _activeAddTemplate.VaultItemType.Fields != null &&
                    _activeAddTemplate.VaultItemType.Fields.Count > 0)
                    return _activeAddTemplate.VaultItemType.Fields;
            }

            return null;
        }

        /// <summary>
        /// Resets all three active-template fields together, so later editor resets do not prefill
        /// from a stale template.
        /// </summary>
        private void ClearActiveTemplateContext()
        {
            _activeAddTemplate = null;
            _activeAddTemplateId = string.Empty;
            _activeAddTemplatePrefillsContent = false;
        }

        /// <summary>
        /// A blank template id or a blank resolved URL stores nothing. Otherwise the resolved URL
        /// overwrites any earlier entry for the same id.
        /// </summary>
        private void RememberTemplateIcon(string templateUuid, params string[] iconCandidates)
        {
            if (string.IsNullOrWhiteSpace(templateUuid) || iconCandidates == null)
            {
                return;
            }

            string resolvedIconUrl = ApiAssetUrlResolver.ResolveTemplateIcon(iconCandidates);
            if (string.IsNullOrWhiteSpace(resolvedIconUrl))
            {
                return;
            }

            _templateIconUrlByTemplateId[templateUuid] = resolvedIconUrl;
        }

        /// <summary>
        /// Returns an empty string for a blank id, an unknown id or a null stored value, so callers
        /// never get null.
        /// </summary>
        internal string ResolveTemplateIconUrl(string templateUuid)
        {
            if (string.IsNullOrWhiteSpace(templateUuid))
            {
                return string.Empty;
            }

            return _templateIconUrlByTemplateId.TryGetValue(templateUuid, out string iconUrl)
                ? iconUrl ?? string.Empty
                : string.Empty;
        }

        private void NotifyTemplatePickerCategoriesChanged()
        {
            // Before the first successful load, any leftover categories are cleared so the picker
            // does not show stale groups. The dependent properties are then refreshed.
            if (!_hasLoadedTemplatePickerCategories)
            {
                _templatePickerCategories.Clear();
            }

            NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
            NotifyOfPropertyChange(() => HasTemplatePickerResults);
            NotifyOfPropertyChange(() => GeneratedPasswordAddMenuItemTypes);
            NotifyOfPropertyChange(() => HasGeneratedPasswordAddMenuItems);
        }

        /// <summary>
        /// The assignment expression returns the assigned value, so this always returns false.
        /// </summary>
        private bool StopTemplatePickerLoading() => IsTemplatePickerLoading = false;

        private sealed class VaultSortState
        {
            public VaultSortColumn Column { get; set; }

            public bool IsAscending { get; set; }
        }

        /// <summary>
        /// Strings default to empty and the lists are get-only and created up front, so none of
        /// them is null. AttachmentImageBytes is null until set.
        /// </summary>
        private sealed class CreateItemSubmissionSnapshot
        {
            public string TypeUuid { get; set; } = string.Empty;

            public string SiteName { get; set; } = string.Empty;

            public string Username { get; set; } = string.Empty;

            public string Password { get; set; } = string.Empty;

            public string Url { get; set; } = string.Empty;

            public string Notes { get; set; } = string.Empty;

            public string FolderId { get; set; } = string.Empty;

            public string TemplateId { get; set; } = string.Empty;

            public byte[] AttachmentImageBytes { get; set; }

            public string AttachmentImageFileName { get; set; } = string.Empty;

            public List<CreateItemDynamicFieldSnapshot> DynamicFields { get; } = new List<CreateItemDynamicFieldSnapshot>();

            public List<CreateItemCustomFieldSnapshot> CustomFields { get; } = new List<CreateItemCustomFieldSnapshot>();

            public List<string> WebsiteAddresses { get; } = new List<string>();
        }

        private sealed class CreateItemDynamicFieldSnapshot
        {
            public string FieldUuid { get; set; } = string.Empty;

            public string Label { get; set; } = string.Empty;

            public string FieldType { get; set; } = string.Empty;

            public string Name { get; set; } = string.Empty;

            public string Value { get; set; } = string.Empty;

            public bool IsFile { get; set; }

            public bool HasExistingServerFile { get; set; }

            public bool IsExistingServerFileRemoved { get; set; }
        }

        private sealed class CreateItemCustomFieldSnapshot
        {
            public string Label { get; set; } = string.Empty;

            public string Name { get; set; } = string.Empty;

            public string FieldType { get; set; } = string.Empty;

            public string Value { get; set; } = string.Empty;

            public bool IsFile { get; set; }
        }

        /// <summary>
        /// Mirrors the create snapshot but adds the entry identity, the existing folder, format and
        /// share flags, item keys and the existing icon URL. It reuses the same dynamic and custom
        /// field snapshot types.
        /// </summary>
        private sealed class UpdateItemSubmissionSnapshot
        {
            public string EntryUuid { get; set; } = string.Empty;
            public string TypeUuid { get; set; } = string.Empty;
            public string SiteName { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string Url { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
            public string FolderId { get; set; } = string.Empty;
            public string ExistingFolderId { get; set; } = string.Empty;
            public bool IsCurrentFormat { get; set; }
            public bool IsReceivedShare { get; set; }
            public string EncryptedItemKey { get; set; } = string.Empty;
            public string SharedEncryptedItemKey { get; set; } = string.Empty;
            public string ExistingIconImageUrl { get; set; } = string.Empty;
            public byte[] AttachmentImageBytes { get; set; }
            public bool HasSelectedAttachmentImage { get; set; }
            public string AttachmentImageFileName { get; set; } = string.Empty;
            public List<CreateItemDynamicFieldSnapshot> DynamicFields { get; } = new List<CreateItemDynamicFieldSnapshot>();
            public List<CreateItemCustomFieldSnapshot> CustomFields { get; } = new List<CreateItemCustomFieldSnapshot>();
            public List<string> WebsiteAddresses { get; } = new List<string>();
        }

        /// <summary>
        /// Properties have no defaults, so each one is null until assigned.
        /// </summary>
        private sealed class FamilyShareOwnerLookup
        {
            public string VaultUserId { get; set; }
            public string UserId { get; set; }
            public string SubscriberId { get; set; }
            public string Uuid { get; set; }
            public string Username { get; set; }
            public string Email { get; set; }
        }
    }
}
