/*
 * Feeds the vault's add-item UI. It fetches template categories from the vault API, remembers
 * their icons and publishes them to bound properties. It runs the add flow for a chosen type in
 * order: prepare the editor, resolve and load the item type, repopulate fields, then clear the
 * resolving state. It also merges pages of an entry's activity history into per-entry caches and
 * the visible list. Awaits use ConfigureAwait(false), so every change to bound state goes back
 * through Application.Current.Dispatcher, and version counters let newer calls discard the results
 * of older ones that finish late.
 */
using System;
using System.Net.Http;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Caliburn.Micro;
using Konscious.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.Services;
using Obdavex.Views.HomeStack;
using ReactiveUI;
using ZXing;
using ZXing.Common;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// The loading flag is raised on the calling thread. The finally block lowers it on the UI
        /// thread whether the fetch succeeds, fails or throws.
        /// </summary>
        private async Task LoadTemplatePickerCategoriesAsync(bool refreshVisibleEntriesAfterLoad)
        {
            IsTemplatePickerLoading = true;

            try
            {
                VaultTemplateCategoriesResponse response =
                    await VaultApiCalls.VaultGetTemplateCategoriesAsync().ConfigureAwait(false);

                // A failed or empty response is still mapped below, but it never replaces the
                // categories already shown and never marks them as loaded.
                bool hasUsableResponse =
                    response != null &&
                    response.Success &&
                    response.Data != null;

                if (hasUsableResponse)
                {
                    // Icons are remembered before mapping. Null categories and templates are
                    // skipped, and a null Templates list counts as empty.
                    foreach (VaultTemplateCategory category in response.Data.Where(c => c != null))
                    {
                        foreach (VaultTemplate template in (category.Templates ?? new List<VaultTemplate>()).Where(t => t != null))
                            RememberTemplateIcon(template.Uuid, template.Icon, template.IconPath);
                    }
                }

                List<VaultTemplateCategoryGroup> mappedCategories = MapTemplatePickerCategories(response);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A usable response with at least one mapped category replaces the list. An
                    // empty usable response replaces it only on the first load. For example, a
                    // first load with 0 categories clears the list and sets the flag, while a
                    // later load with 0 keeps the earlier categories.
                    bool shouldReplaceCategories =
                        hasUsableResponse &&
                        (mappedCategories.Count > 0 || !_hasLoadedTemplatePickerCategories);

                    if (shouldReplaceCategories)
                    {
                        _templatePickerCategories.Clear();

                        foreach (VaultTemplateCategoryGroup category in mappedCategories)
                            _templatePickerCategories.Add(category);
                    }

                    if (hasUsableResponse)
                        _hasLoadedTemplatePickerCategories = true;

                    // These notifications fire even when nothing was replaced, so the bound views
                    // re-read the current state after every attempt.
                    NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
                    NotifyOfPropertyChange(() => HasTemplatePickerResults);
                    NotifyOfPropertyChange(() => GeneratedPasswordAddMenuItemTypes);
                    NotifyOfPropertyChange(() => HasGeneratedPasswordAddMenuItems);
                });

                // Entries reload only when the caller asked for it and the vault is unlocked. An
                // exception from LoadEntriesAsync is caught by the same handler below.
                if (refreshVisibleEntriesAfterLoad && IsVaultUnlocked)
                    await LoadEntriesAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Logger.ForVault = true;
                    VaultLogger.Error("Failed to fetch template picker categories");
                });
            }
            finally
            {
                await Application.Current.Dispatcher.InvokeAsync(() => IsTemplatePickerLoading = false);
            }
        }

        private async Task BeginAddFlow(string title, string code, string typeUuid)
        {
            // Each call takes a new version number so that only the newest call clears the
            // resolving state at the end. For example, call A gets 1 and call B gets 2; when A
            // finishes, the counter is 2, so A leaves the state alone.
            int addFlowVersion = ++_beginAddFlowVersion;

            // This refresh is not awaited, so the limit check just below may run before it
            // completes. That is why the check is repeated after the awaits.
            _ = RefreshFamilyVaultCreationAccessAsync(true);

            // When the limit overlay is shown here, the method returns before the editor or the
            // add panel is touched.
            if (TryShowCreateLimitOverlayForAddType(code))
                return;

            // The editor is reset into add mode for this type first, with the same reset the
            // onboarding flow uses, so the type resolves below against the new add state.
            await ShowOnboardingPreparedAddFlowAsync(title, code, typeUuid).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrepareAddTemplateResolvingState(code, title);
            });

            // The type comes from the add state just prepared, not directly from the typeUuid
            // argument. A blank result skips type loading, but the resolving state is still
            // cleared below.
            string hydratedTypeUuid = ResolveActiveAddTypeUuid();

            if (!string.IsNullOrWhiteSpace(hydratedTypeUuid))
            {
                VaultItemType addType =
                    await GetOrLoadItemTypeAsync(hydratedTypeUuid).ConfigureAwait(false);

                if (addType != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The fields are repopulated first, and then BuildAddDetail raises the
                        // notifications so that bindings re-read the derived editor state.
                        ApplyBuiltInMode(addType);
                        BuildAddDetail();
                    });
                }
            }

            // On this path the resolving state is cleared without the version check.
            if (TryShowCreateLimitOverlayForAddType(code))
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsAddTemplateResolving = false;
                    AddTemplateResolvingServiceCode = string.Empty;
                    AddTemplateResolvingServiceTitle = string.Empty;
                    AddTemplateResolvingLogo = null;
                });

                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A newer BeginAddFlow has started, so its own resolving state is left in place.
                if (_beginAddFlowVersion != addFlowVersion)
                    return;

                IsAddTemplateResolving = false;
                AddTemplateResolvingServiceCode = string.Empty;
                AddTemplateResolvingServiceTitle = string.Empty;
                AddTemplateResolvingLogo = null;
            });
        }

        // The add flow's resolving state while it waits for its item type; no view shows it.
        private bool IsAddTemplateResolving { get; set; }
        private string AddTemplateResolvingServiceCode { get; set; } = string.Empty;
        private string AddTemplateResolvingServiceTitle { get; set; } = string.Empty;
        private string AddTemplateResolvingLogo { get; set; }

        /// <summary>
        /// Marks the add flow as resolving its type for the chosen service, and opens the add panel
        /// that ShowOnboardingPreparedAddFlowAsync has just prepared.
        /// </summary>
        private void PrepareAddTemplateResolvingState(string code, string title)
        {
            IsAddTemplateResolving = true;
            AddTemplateResolvingServiceCode = code ?? string.Empty;
            AddTemplateResolvingServiceTitle = title ?? string.Empty;
            AddTemplateResolvingLogo = null;
            if (!_isOnboardingEmbeddedAdd)
                _homeViewModel?.OpenVaultAddPanel();
        }

        /// <summary>
        /// Deferred refresh after the add type's definition loads: its own fields replace the
        /// built-in field set the editor was prepared with. It applies only if the editor still
        /// adds an item of that type.
        /// </summary>
        private void ApplyBuiltInMode(VaultItemType addType)
        {
            // Bail out when this callback is stale: the editor has left add mode, or the user
            // switched to a different item type. Without this check, fields for an older type
            // would overwrite the current editor.
            if (!IsAddMode || ResolveCurrentAddItemType() != addType)
                return;

            PopulateDynamicFieldsForCurrentType();
        }

        /// <summary>
        /// This changes no state. It only tells bindings to re-evaluate properties that depend on
        /// the dynamic fields.
        /// </summary>
        private void BuildAddDetail()
        {
            NotifyOfPropertyChange(() => HasDynamicEditorFields);
            NotifyOfPropertyChange(() => HasInvalidDynamicEditorFields);
            NotifyOfPropertyChange(() => CanSaveEntry);
            NotifyOfPropertyChange(() => ShowPasswordCriteria);
        }

        private void ApplyFirstDetailHistoryPage(
            int refreshVersion,
            string entryUuid,
            VaultActivityLogResponse firstPage,
            List<PasswordVaultActivityRow> matchingLines)
        {
            // The page is dropped when no entry is selected, when a newer refresh has started, or
            // when the selected entry or the activity entry no longer matches. Uuids are compared
            // case-insensitively.
            if (SelectedEntry == null ||
                refreshVersion != _detailHistoryRefreshVersion ||
                !string.Equals(SelectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_detailActivityEntryUuid, entryUuid, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The cache holds the CloneActivityRow results, while the visible list gets the
            // original rows.
            _detailHistoryCache[entryUuid] = matchingLines.Select(CloneActivityRow).ToList();
            // The current page comes from Meta when it is positive, otherwise 1. The last page
            // comes from Meta when it is positive, otherwise it equals the current page. With Meta
            // null, both are 1.
            _detailHistoryCurrentPageByEntry[entryUuid] =
                firstPage.Meta != null && firstPage.Meta.CurrentPage > 0
                ? firstPage.Meta.CurrentPage
                : 1;
            _detailHistoryLastPageByEntry[entryUuid] =
                firstPage.Meta != null && firstPage.Meta.LastPage > 0
                ? firstPage.Meta.LastPage
                : _detailHistoryCurrentPageByEntry[entryUuid];
            // The set is replaced rather than extended, so any pages recorded earlier for this
            // entry are forgotten.
            _detailHistoryLoadedPagesByEntry[entryUuid] = new HashSet<int> { 1 };

            DetailHistoryLines.Clear();

            foreach (PasswordVaultActivityRow row in matchingLines)
                DetailHistoryLines.Add(row);

            NotifyOfPropertyChange(() => HasDetailHistory);
        }

        private void AppendDetailHistoryPage(
            int refreshVersion,
            string entryUuid,
            int nextPage,
            int lastPage,
            VaultActivityLogResponse response)
        {
            // Unlike the first-page handler, this checks only the refresh version and the activity
            // entry, not SelectedEntry.
            if (refreshVersion != _detailHistoryRefreshVersion ||
                !string.Equals(
                    _detailActivityEntryUuid,
                    entryUuid,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // When Meta is missing or non-positive, the caller's values are used. For example,
            // Meta.CurrentPage 0 with nextPage 3 stores 3.
            _detailHistoryCurrentPageByEntry[entryUuid] =
                response.Meta != null && response.Meta.CurrentPage > 0
                ? response.Meta.CurrentPage
                : nextPage;
            _detailHistoryLastPageByEntry[entryUuid] =
                response.Meta != null && response.Meta.LastPage > 0
                ? response.Meta.LastPage
                : lastPage;

            HashSet<int> loaded;
            // The loaded-page set is created if it is absent or stored as null.
            if (!_detailHistoryLoadedPagesByEntry.TryGetValue(entryUuid, out loaded) ||
                loaded == null)
            {
                loaded = new HashSet<int>();
                _detailHistoryLoadedPagesByEntry[entryUuid] = loaded;
            }

            loaded.Add(nextPage);

            List<PasswordVaultActivityRow> cache = GetOrCreateDetailHistoryCache(entryUuid);

            // response.Data is enumerated without a null check. Null logs, logs for other entries,
            // null rows and rows with blank text are dropped.
            List<PasswordVaultActivityRow> pageRows = response.Data
                .Where(log => log != null)
                .Where(log => IsMatchingDetailActivityLog(log, entryUuid))
                .Select(BuildDetailActivityRow)
                .Where(line => line != null && !string.IsNullOrWhiteSpace(line.Text))
                .ToList();

            // Rows are appended to the cache and the visible list, so earlier pages stay in place.
            foreach (PasswordVaultActivityRow row in pageRows)
            {
                cache.Add(CloneActivityRow(row));
                DetailHistoryLines.Add(row);
            }

            NotifyOfPropertyChange(() => HasDetailHistory);
        }

        /// <summary>
        /// This is a lazy iterator and is rebuilt on each enumeration. The template-menu entry
        /// comes first, followed by every non-null type except the "All" entry.
        /// </summary>
        public IEnumerable<VaultItemTypeDisplay> AddMenuItemTypes
        {
            get
            {
                yield return VaultItemTypeDisplay.TemplateMenu();

                foreach (VaultItemTypeDisplay type in _itemTypes.Where(t => t != null && !t.IsAll))
                    yield return type;
            }
        }

        public IEnumerable<VaultItemTypeDisplay> GeneratedPasswordAddMenuItemTypes
        {
            get
            {
                // The template-menu entry appears only when password-capable templates are cached.
                // The category load notifies this property after it updates the templates.
                if (HasPasswordCapableTemplatesCached)
                    yield return VaultItemTypeDisplay.TemplateMenu();

                foreach (VaultItemTypeDisplay type in _itemTypes.Where(TypeSupportsGeneratedPassword))
                    yield return type;
            }
        }
    }
}
