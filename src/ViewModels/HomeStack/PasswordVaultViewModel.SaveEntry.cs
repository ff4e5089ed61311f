/*
 * Saves, deletes, moves and shares vault items from the item editor. SaveEntry checks the editor
 * and then updates an existing item or creates a new one. A create closes the drawer first,
 * finishes in the background, and keeps IsSaveEntryInProgress set until it ends. The onboarding
 * path builds an add-mode editor from a template in dispatcher stages, then awaits the create.
 * MoveEntry opens a folder overlay whose callback re-sends the fetched item with a new folder id
 * and patches every in-memory copy. Share loading queries each entry's public shares and posts a
 * sorted link list to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Resources;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using System.Runtime.InteropServices;
using System.Windows;
using Obdavex.Properties;
using Obdavex.Interfaces;
using MessageBox = System.Windows.MessageBox;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        #region Event Handlers

        /// <summary>
        /// The in-progress flag turns repeated clicks into no-ops while a save runs. The order
        /// matters: the attempt is marked so validation can show, access is refreshed, and editor
        /// collections are committed before any field is checked.
        /// </summary>
        public async void SaveEntry()
        {
            if (IsSaveEntryInProgress)
                return;

            MarkEntrySaveAttempted();
            IsSaveEntryInProgress = true;
            // When this is true, the finally block leaves IsSaveEntryInProgress set.
            // CompleteDeferredCreateItemSaveAsync clears it once the background create ends, so a
            // second save cannot start while a create is still running.
            bool keepSaveLockedForDeferredCreate = false;
            try
            {
                // This is awaited before validation and before the create-limit check below, so
                // those checks run only after the forced refresh has completed.
                await RefreshFamilyVaultCreationAccessAsync(force: true);
                // Collections are written back to the fields first, because
                // HasInvalidDynamicEditorFields and the EditSiteName check read those fields.
                CommitEditorCollectionsToFields();
                if (HasInvalidDynamicEditorFields)
                    return;
                // A blank title ends the save without a message; the finally block still clears
                // the in-progress flag.
                if (string.IsNullOrWhiteSpace(EditSiteName)) return;

                IsFolderPickerOpen = false;

                // The edit overlay takes precedence over a selected entry. A null snapshot aborts
                // the save. The drawer closes only when UpdateItemAsync reports success, so a
                // failed update leaves the editor open.
                if (IsEditOverlayOpen)
                {
                    UpdateItemSubmissionSnapshot updateSnapshot = CaptureUpdateItemSubmissionSnapshot();
                    if (updateSnapshot == null)
                        return;
                    var updated = await UpdateItemAsync(updateSnapshot);
                    if (updated)
                        await CloseDrawerForSaveAsync();
                    return;
                }

                // The create-limit overlay is checked only for new items, that is, when no entry
                // is selected.
                if (_selectedEntry == null && TryShowCreateLimitOverlayForAddType(ActiveAddTypeCode))
                {
                    return;
                }

                if (_selectedEntry == null)
                {
                    // For a create, the drawer closes before the server call and the snapshot
                    // carries the data. The task is discarded, not awaited, so SaveEntry returns
                    // while CreateItemAsync still runs.
                    CreateItemSubmissionSnapshot snapshot = CaptureCreateItemSubmissionSnapshot();
                    if (snapshot == null)
                        return;

                    await CloseDrawerForSaveAsync();
                    keepSaveLockedForDeferredCreate = true;
                    _ = CompleteDeferredCreateItemSaveAsync(snapshot);
                    return;
                }

                // The remaining case is an existing selected entry outside the edit overlay, which
                // is updated by its uuid.
                var saved = await UpdateItemAsync(_selectedEntry.Uuid);
                if (saved)
                    await CloseDrawerForSaveAsync();
            }
            catch (Exception ex)
            {
                // Exceptions from any awaited step above end up here. The flag is then cleared
                // unless the background create was already handed off.
                ShowUnexpectedItemSaveError("SaveEntry", ex);
            }
            finally
            {
                if (!keepSaveLockedForDeferredCreate)
                    IsSaveEntryInProgress = false;
            }
        }

        /// <summary>
        /// The finally block clears IsSaveEntryInProgress whether CreateItemAsync succeeds, returns
        /// false or throws. Any exception stays on the task that SaveEntry discarded.
        /// </summary>
        private async Task CompleteDeferredCreateItemSaveAsync(CreateItemSubmissionSnapshot snapshot)
        {
            try
            {
                await CreateItemAsync(snapshot);
            }
            finally
            {
                IsSaveEntryInProgress = false;
            }
        }

        /// <summary>
        /// Follows the same validation order as SaveEntry but awaits the create and has no
        /// in-progress guard. It returns false for a null view model, invalid fields, a blank
        /// title, a shown limit overlay, a null snapshot or a failed create.
        /// </summary>
        private async Task<bool> SaveOnboardingItemFromUnlockAsync(VaultUnlockOnboardingCreateItemViewModel onboardingVm)
        {
            if (onboardingVm == null)
                return false;

            await PrepareOnboardingAddContextAsync(onboardingVm);
            MarkEntrySaveAttempted();
            CommitEditorCollectionsToFields();
            if (HasInvalidDynamicEditorFields)
                return false;

            if (string.IsNullOrWhiteSpace(EditSiteName))
                return false;

            if (TryShowCreateLimitOverlayForAddType(ActiveAddTypeCode))
                return false;

            CreateItemSubmissionSnapshot snapshot = CaptureCreateItemSubmissionSnapshot();
            if (snapshot == null)
                return false;

            bool saved = await CreateItemAsync(snapshot);
            if (!saved)
                return false;

            // The drawer is closed on the dispatcher, and only if the editor is still in add mode
            // at that point.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsAddMode)
                    ForceCloseDrawer();
            });

            return true;
        }

        /// <summary>
        /// Works in stages. First it resolves type data, then resets the editor on the dispatcher,
        /// then loads the item type off the UI thread, and finally builds the dynamic fields and
        /// fills them on the dispatcher.
        /// </summary>
        private async Task PrepareOnboardingAddContextAsync(VaultUnlockOnboardingCreateItemViewModel onboardingVm)
        {
            if (onboardingVm == null)
                return;

            await RefreshFamilyVaultCreationAccessAsync(force: true);

            // Item types are loaded only when the list is empty, because
            // ResolveOnboardingAddTypeUuid searches _itemTypes.
            if (_itemTypes.Count == 0)
                await LoadItemTypesAsync();

            VaultUnlockTemplateTileViewModel selectedTemplate = onboardingVm.SelectedTemplate;
            VaultTemplate template = selectedTemplate?.Template;
            // The title falls back from the template name to its type name to "Passwords"; the
            // code falls back similarly to "password". With no template selected, both fallbacks
            // apply.
            string addFlowTitle = !string.IsNullOrWhiteSpace(template?.Name)
                ? template.Name
                : !string.IsNullOrWhiteSpace(template?.VaultItemTypeName)
                    ? template.VaultItemTypeName
                    : "Passwords";
            string addFlowCode = !string.IsNullOrWhiteSpace(template?.VaultItemTypeCode)
                ? template.VaultItemTypeCode
                : !string.IsNullOrWhiteSpace(template?.VaultItemType?.Code)
                    ? template.VaultItemType.Code
                    : "password";
            string addFlowTypeUuid = ResolveOnboardingAddTypeUuid(template, addFlowCode, addFlowTitle);

            // ClearEditFields runs before the username and the other values are set, so the reset
            // cannot wipe them. User custom fields are cleared after the collections are
            // repopulated, so none carry over from an earlier item.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                SetPasswordGeneratorListOpen(false);
                IsAddMenuOpen = false;
                IsFolderPickerOpen = false;
                IsActivityLogOpen = false;
                IsPasswordHistoryOpen = false;
                ActiveAddTypeName = addFlowTitle;
                ActiveAddTypeCode = NormalizeAddTypeCode(addFlowCode, addFlowTitle);
                _activeAddTypeUuid = addFlowTypeUuid;
                _activeAddTemplate = template;
                _activeAddTemplateId = template?.Uuid ?? string.Empty;
                if (template != null)
                    RememberTemplateIcon(template.Uuid, template.Icon, template.IconPath, onboardingVm.SelectedTemplateIconUrl);
                SelectedFolderForEditor = SelectedFolder;
                _selectedEntry = null;
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => IsEntrySelected);
                ClearEditFields();
                // The username is prefilled from the saved settings value, trimmed, and null
                // becomes empty.
                EditUsername = (Settings.Default.Username ?? string.Empty).Trim();
                EditTwoFactorSecret = string.Empty;
                EditSecondaryValue = string.Empty;
                EditTertiaryValue = string.Empty;
                EditQuaternaryValue = string.Empty;
                EditQuinaryValue = string.Empty;
                EditReminderDate = string.Empty;
                SelectedAttachmentImagePath = string.Empty;
                IsAttachmentImageDragOver = false;
                PopulateEditorCollectionsFromCurrentFields();
                EditorUserCustomFields.Clear();
            });

            // This runs only after the dispatcher block above has been awaited, so the add-type
            // fields assigned there are already in place. The type is loaded before the next block
            // builds fields for it.
            string resolvedTypeUuid = ResolveTypeUuidForCreate();
            if (!string.IsNullOrWhiteSpace(resolvedTypeUuid))
                await GetOrLoadItemTypeAsync(resolvedTypeUuid);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The order is required: fields for the type are built, then onboarding values are
                // copied into them, then those values are synced to the legacy editors, and last
                // the collections are rebuilt from the fields.
                PopulateDynamicFieldsForCurrentType();
                ApplyOnboardingValuesToEditor(onboardingVm);
                SyncDynamicFieldsToLegacyEditors();
                PopulateEditorCollectionsFromCurrentFields();
                IsPasswordVisible = false;
                IsAddMode = true;
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
                NotifyOfPropertyChange(() => ShowLoginDetailsSection);
                NotifyOfPropertyChange(() => ShowWebsiteSection);
                NotifyOfPropertyChange(() => ShowNotesSection);
                NotifyOfPropertyChange(() => ShowAttachmentSection);
                NotifyOfPropertyChange(() => ActiveTypeIconPath);
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => CanSaveEntry);
            });
        }

        /// <summary>
        /// The template's own type uuid wins. Because ?? falls through only on null, an empty
        /// VaultItemTypeUuid stops the chain and then the whitespace check sends control to the
        /// search. The search skips null and IsAll types and takes the first in list order that
        /// matches the normalized code, the raw code or the normalized title. For "password" it
        /// also accepts web_account, "Web Account" or "Passwords". No match gives an empty string.
        /// </summary>
        private string ResolveOnboardingAddTypeUuid(VaultTemplate template, string addFlowCode, string addFlowTitle)
        {
            string resolvedTemplateTypeUuid = template?.VaultItemTypeUuid
                                              ?? template?.VaultItemType?.Uuid
                                              ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(resolvedTemplateTypeUuid))
                return resolvedTemplateTypeUuid;

            string normalizedCode = NormalizeAddTypeCode(addFlowCode, addFlowTitle);
            string normalizedTitle = VaultItemTypeDisplay.NormalizeDisplayNameForSorting(addFlowCode, addFlowTitle);
            VaultItemTypeDisplay matchingType = _itemTypes.FirstOrDefault(type =>
                type != null
                && !type.IsAll
                && (
                    (!string.IsNullOrWhiteSpace(normalizedCode)
                     && string.Equals(type.Code, normalizedCode, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(addFlowCode)
                        && string.Equals(type.Code, addFlowCode, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(normalizedTitle)
                        && string.Equals(type.Name, normalizedTitle, StringComparison.OrdinalIgnoreCase))
                    || (normalizedCode == "password"
                        && (string.Equals(type.Code, "web_account", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type.Name, "Web Account", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type.Name, "Passwords", StringComparison.OrdinalIgnoreCase)))));
            return matchingType?.Uuid ?? string.Empty;
        }

        /// <summary>
        /// Copies the title and attachment path. Each editor dynamic field takes the value of its
        /// first matching onboarding field, and unmatched fields keep their current value. User
        /// custom fields are then rebuilt from the onboarding list.
        /// </summary>
        private void ApplyOnboardingValuesToEditor(VaultUnlockOnboardingCreateItemViewModel onboardingVm)
        {
            EditSiteName = (onboardingVm.TitleValue ?? string.Empty).Trim();
            SelectedAttachmentImagePath = onboardingVm.SelectedAttachmentImagePath ?? string.Empty;

            List<OnboardingTemplateFieldRow> onboardingFields = onboardingVm.DynamicFields
                .Where(field => field != null)
                .ToList();

            foreach (PasswordVaultDynamicFieldRow editorField in DynamicEditorFields.Where(field => field != null))
            {
                OnboardingTemplateFieldRow sourceField = FindMatchingOnboardingField(onboardingFields, editorField);
                if (sourceField == null)
                    continue;

                editorField.Value = sourceField.Value ?? string.Empty;
            }

            EditorUserCustomFields.Clear();
            foreach (OnboardingTemplateFieldRow field in onboardingVm.UserCustomFields.Where(field => field != null))
            {
                // The label falls back from Label to Name to "Field". A missing icon kind defaults
                // to CircleDot, while HasLucideIcon comes from HasIcon on its own.
                PasswordVaultDynamicFieldRow editorField = new()
                {
                    Name = field.Name ?? string.Empty,
                    Label = !string.IsNullOrWhiteSpace(field.Label)
                        ? field.Label
                        : field.Name ?? "Field",
                    Placeholder = field.Placeholder ?? string.Empty,
                    FieldType = field.FieldType ?? string.Empty,
                    Value = field.Value ?? string.Empty,
                    LucideIcon = field.IconKind ?? MahApps.Metro.IconPacks.PackIconLucideKind.CircleDot,
                    HasLucideIcon = field.HasIcon,
                    IsRequired = field.IsRequired
                };
                AddUserCustomField(editorField);
            }
        }

        /// <summary>
        /// Compares normalized keys without regard to case: name to name, label to label, and each
        /// across to the other. A blank editor key never matches, so an empty editor name cannot
        /// pair with an empty onboarding name. It returns null when editorField is null or no field
        /// matches.
        /// </summary>
        private static OnboardingTemplateFieldRow FindMatchingOnboardingField(
            IEnumerable<OnboardingTemplateFieldRow> onboardingFields,
            PasswordVaultDynamicFieldRow editorField)
        {
            if (editorField == null)
                return null;

            string editorName = NormalizeFieldLookupKey(editorField.Name);
            string editorLabel = NormalizeFieldLookupKey(editorField.Label);

            return onboardingFields.FirstOrDefault(field =>
            {
                string onboardingName = NormalizeFieldLookupKey(field.Name);
                string onboardingLabel = NormalizeFieldLookupKey(field.Label);

                return (!string.IsNullOrWhiteSpace(editorName)
                        && string.Equals(editorName, onboardingName, StringComparison.OrdinalIgnoreCase))
                       || (!string.IsNullOrWhiteSpace(editorLabel)
                           && string.Equals(editorLabel, onboardingLabel, StringComparison.OrdinalIgnoreCase))
                       || (!string.IsNullOrWhiteSpace(editorName)
                           && string.Equals(editorName, onboardingLabel, StringComparison.OrdinalIgnoreCase))
                       || (!string.IsNullOrWhiteSpace(editorLabel)
                           && string.Equals(editorLabel, onboardingName, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// Nothing happens unless the user confirms with Yes. The backing field _isAddMode is set
        /// directly, which is why IsAddMode and the other properties are notified by hand. The
        /// selection and editor are cleared before DeleteItemAsync, whatever that call's result.
        /// </summary>
        public async void DeleteEntry()
        {
            if (_selectedEntry == null) return;

            var result = MessageBox.Show(
                $"Delete \"{_selectedEntry.SiteName}\"?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            var uuid = _selectedEntry.Uuid;
            _selectedEntry = null;
            _isAddMode = false;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            NotifyOfPropertyChange(() => IsAddMode);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);
            ClearEditFields();
            await DeleteItemAsync(uuid);
        }

        public void MoveEntry(PasswordEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Uuid)) return;

            var currentFolderUuid = SelectedFolder?.Uuid;
            // This is a deferred query that leaves out the current folder by case-insensitive
            // uuid. The lambda passed further down builds the same query again, so the overlay can
            // re-read _folders after a folder is created.
            var availableFolders = _folders
                .Where(f => f != null && !string.Equals(f.Uuid, currentFolderUuid, StringComparison.OrdinalIgnoreCase));

            _homeViewModel?.ShowOverlay(new VaultFolderMoveOverlayViewModel(
                _homeViewModel,
                availableFolders,
                async folderUuid =>
                {
                    // An empty folder uuid means no folder, sent as null. Both the source and the
                    // target folder are marked for immediate reload.
                    var targetFolderId = string.IsNullOrEmpty(folderUuid) ? null : folderUuid;
                    MarkFolderEntriesForImmediateReload(new[] { entry.FolderId, targetFolderId });
                    IsLoadingEntries = true;

                    // The item is fetched fresh, and its name, encrypted field values, metadata
                    // and favourite flag are sent back unchanged with only FolderId replaced. A
                    // null field list becomes an empty list, and a missing favourite flag becomes
                    // "no".
                    var itemResp = await VaultApiCalls.VaultGetItemAsync(entry.Uuid);
                    if (itemResp?.Success != true || itemResp.Data == null)
                    {
                        IsLoadingEntries = false;
                        return;
                    }

                    var item = itemResp.Data;
                    var req = new VaultItemUpdateRequest
                    {
                        EncryptedName = item.Name,
                        EncryptedFields = item.EncryptedFields?
                            .Where(f => f != null)
                            .Select(f => new VaultEncryptedField
                            {
                                ServiceFieldUuid = f.Uuid,
                                EncryptedValue = f.EncryptedValue
                            })
                            .ToList() ?? new List<VaultEncryptedField>(),
                        CustomFieldsMetadata = item.CustomFieldsMetadata,
                        IsFavorite = item.IsFavorite ?? "no",
                        FolderId = targetFolderId
                    };

                    var resp = await VaultApiCalls.VaultUpdateItemAsync(entry.Uuid, req);
                    // On success, local copies are patched on the UI thread, then the cache is
                    // invalidated, entries reload, and the detail drawer closes if it shows this
                    // entry. On failure, only the loading flag is reset.
                    if (resp?.Success == true)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            ApplyMovedEntryFolderState(entry.Uuid, targetFolderId);
                        });
                        InvalidateEntryCache();
                        await LoadEntriesAsync();
                        await CloseDetailDrawerForEntryIfOpenAsync(entry.Uuid);
                    }
                    else
                    {
                        IsLoadingEntries = false;
                    }
                },
                async (createdFolderUuid, createdFolderName) =>
                {
                    await RefreshFoldersAfterCreationAsync(createdFolderUuid, createdFolderName);
                },
                () => _folders.Where(f => f != null && !string.Equals(f.Uuid, currentFolderUuid, StringComparison.OrdinalIgnoreCase)),
                CloseItemMenu,
                () => IsLoadingEntries = true));
        }

        /// <summary>
        /// Patches every in-memory copy whose uuid matches without regard to case. That covers the
        /// selected entry, all entries, filtered entries, each per-folder cache list and, under its
        /// lock, the detailed-entry cache.
        /// </summary>
        private void ApplyMovedEntryFolderState(string entryUuid, string folderId)
        {
            if (string.IsNullOrWhiteSpace(entryUuid))
                return;

            string resolvedFolderName = ResolveFolderName(folderId);
            Action<PasswordEntry> applyFolderState = candidate =>
            {
                if (candidate == null || !string.Equals(candidate.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    return;

                candidate.FolderId = folderId;
                candidate.FolderName = resolvedFolderName;
                // Shared entries keep their text. Other entries show the first non-blank of
                // username, url and notes, or else the folder name (empty if null). For example, a
                // blank username with a url shows the url.
                candidate.SecondaryText = candidate.IsShared
                    ? candidate.SecondaryText
                    : string.IsNullOrWhiteSpace(candidate.Username)
                        ? string.IsNullOrWhiteSpace(candidate.Url)
                            ? string.IsNullOrWhiteSpace(candidate.Notes)
                                ? resolvedFolderName ?? string.Empty
                                : candidate.Notes
                            : candidate.Url
                        : candidate.Username;
                // An empty property name raises a change notification for all of the entry's
                // properties at once.
                candidate.NotifyOfPropertyChange(string.Empty);
            };

            applyFolderState(_selectedEntry);

            foreach (PasswordEntry cachedEntry in _allEntries)
                applyFolderState(cachedEntry);

            foreach (PasswordEntry filteredEntry in _filteredEntries)
                applyFolderState(filteredEntry);

            foreach (List<PasswordEntry> folderEntries in _entryCache.Values.Where(list => list != null))
            {
                foreach (PasswordEntry cachedEntry in folderEntries)
                    applyFolderState(cachedEntry);
            }

            lock (_detailedEntryCache)
            {
                if (_detailedEntryCache.TryGetValue(entryUuid, out PasswordEntry detailedEntry) && detailedEntry != null)
                    applyFolderState(detailedEntry);
            }

            if (_selectedEntry != null
                && string.Equals(_selectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
            {
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => DetailInitial);
            }
        }

        /// <summary>
        /// Resets the share panel to a 30-minute expiry with key "30m", clears the old share and
        /// link lists, loads links, and only then opens the panel.
        /// </summary>
        public async void SecuredShare(PasswordEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Uuid)) return;

            SelectedEntry = entry;
            _shareFolderUuid = null;
            _shareFolderName = null;
            SharePanelEmail = string.Empty;
            SharePanelExpiryMinutes = 30;
            SharePanelError = string.Empty;
            SelectedSecureLinkExpiryKey = "30m";
            IsSecureLinkComposerVisible = false;
            NotifyOfPropertyChange(() => SharePanelTargetName);

            _activeShares.Clear();
            _secureShareLinks.Clear();
            NotifyOfPropertyChange(() => HasActiveShares);
            NotifyOfPropertyChange(() => HasSecureShareLinks);

            await LoadSecureShareLinksAsync().ConfigureAwait(false);

            IsSharePanelOpen = true;
            _homeViewModel?.OpenVaultSharePanel();
        }

        /// <summary>
        /// Requests public shares once per distinct entry uuid, one entry after another, keeping
        /// the first entry of each uuid group. Responses that fail or have no data are skipped.
        /// </summary>
        private async Task LoadSecureShareLinksAsync()
        {
            List<SecureShareLinkItem> links = new();

            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() => IsLoadingSecureShareLinks = true);

                List<PasswordEntry> entries = _allEntries
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Uuid))
                    .GroupBy(item => item.Uuid, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                foreach (PasswordEntry entry in entries)
                {
                    VaultPublicShareListResponse response = await VaultApiCalls.VaultGetPublicSharesAsync(entry.Uuid).ConfigureAwait(false);
                    if (response?.Success != true || response.Data == null)
                        continue;

                    // For each entry, only active links are kept, newest first by their sort time.
                    // Items whose built URL is blank are dropped after mapping.
                    links.AddRange(response.Data
                        .Where(item => IsActiveSecureShareLink(item))
                        .OrderByDescending(item => ResolveSecureShareSortTime(item))
                        .Select(item => new SecureShareLinkItem
                        {
                            ShareUuid = item.Uuid ?? string.Empty,
                            ItemUuid = entry.Uuid ?? string.Empty,
                            ItemName = entry.SiteName ?? string.Empty,
                            PublicUrl = ResolveSecureSharePublicUrl(item),
                            ExpiresLabel = FormatSecureShareExpiry(item.ExpiresAt)
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.PublicUrl)));
                }

                // The merged list is sorted by the expiry parsed back out of each label, latest
                // first, with ties broken by item name. Labels that don't parse sort last as
                // MinValue.
                links = links
                    .OrderByDescending(item => ResolveSecureShareSortTimeFromLabel(item.ExpiresLabel))
                    .ThenBy(item => item.ItemName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
            }

            // This runs after a failure too, so the loading flag is always reset. Because links is
            // reassigned only after the sort, an exception publishes whatever links were gathered
            // before it.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _secureShareLinks.Clear();
                foreach (SecureShareLinkItem item in links)
                {
                    _secureShareLinks.Add(item);
                }

                IsLoadingSecureShareLinks = false;
                NotifyOfPropertyChange(() => HasSecureShareLinks);
            });
        }

        /// <summary>
        /// Stores secure-linked entries under the vault cache scope plus "securelinks" and counts
        /// those with a uuid. It shows them only when the secure-links view is active; a failure
        /// leaves the previous cache untouched.
        /// </summary>
        private async Task RefreshSecureLinkEntriesCacheAsync()
        {
            try
            {
                var secureItems = await LoadSecureLinkedItemsAsync().ConfigureAwait(false);
                var secureEntries = await BuildEntriesAsync(secureItems).ConfigureAwait(false);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var cacheKey = GetCurrentVaultCacheScope() + "securelinks";
                    _entryCache[cacheKey] = secureEntries;
                    SecureLinksCount = secureEntries.Count(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid));
                    if (_currentSharedView == SharedViewMode.SecureLinks)
                    {
                        ShowEntries(secureEntries);
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the "Expires:" prefix before parsing; for example "Expires: X" is parsed as "X".
        /// A blank or unparseable label yields MinValue.
        /// </summary>
        private static DateTimeOffset ResolveSecureShareSortTimeFromLabel(string rawLabel)
        {
            if (string.IsNullOrWhiteSpace(rawLabel))
                return DateTimeOffset.MinValue;

            string normalized = rawLabel.Replace("Expires:", string.Empty).Trim();
            return TryParseSecureShareDate(normalized, out DateTimeOffset parsed)
                ? parsed
                : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// The base URL is the trimmed PublicUrl, or else the share path plus the token. When a
        /// share secret can be derived from the encrypted key, the two are combined. Without a
        /// secret the result uses the token alone and ignores PublicUrl, and a blank token gives an
        /// empty string, which the caller then drops.
        /// </summary>
        private static string ResolveSecureSharePublicUrl(VaultPublicShareListItem item)
        {
            if (item is null)
                return string.Empty;

            string publicUrl = !string.IsNullOrWhiteSpace(item.PublicUrl) ? item.PublicUrl.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(publicUrl))
            {
                string path = (item.Token ?? string.Empty).Trim();
                publicUrl = string.IsNullOrWhiteSpace(path)
                    ? string.Empty
                    : "https://vault.example/share/" + path;
            }

            string shareSecret = VaultCrypto.GetPublicShareLinkSecret(item.EncryptedSharedKey);
            if (!string.IsNullOrWhiteSpace(shareSecret))
            {
                return BuildSecureShareUrl(publicUrl, shareSecret);
            }

            string tokenFallback = (item.Token ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(tokenFallback)
                ? string.Empty
                : "https://vault.example/share/" + tokenFallback;
        }

        /// <summary>
        /// Prefers the top-level PublicUrl. Otherwise it reads "public_url" from Data only when
        /// that token is a JSON string; any other case gives an empty string.
        /// </summary>
        private static string ExtractSecureSharePath(VaultBaseResponse response)
        {
            if (response is null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(response.PublicUrl))
                return response.PublicUrl.Trim();

            var publicUrlToken = response.Data?["public_url"];
            return publicUrlToken?.Type == JTokenType.String
                ? (publicUrlToken.Value<string>() ?? string.Empty).Trim()
                : string.Empty;
        }

        #endregion
    }
}
