/*
 * Drives an onboarding screen where the user creates a first vault item, either from a server
 * template or from a blank item type. LoadAsync fetches all pages of item types and the template
 * categories at the same time, maps them into category tabs and template groups, and resets the
 * selection state. Choosing a category tab or a template tile clears the tab selection flags, sets
 * the name used in the editor title, and passes a tile to the callback given to the constructor; a
 * category choice passes a newly built blank tile. Several computed properties read more than one
 * field, so the setters of those fields also raise change notifications for the properties derived
 * from them. Template groups are kept in an unfiltered source list, and RebuildTemplateGroups
 * copies the non-empty ones into the bound collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.HomeStack
{
    public class VaultUnlockOnboardingTemplatesViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Number of category tabs shown as primary pills before the rest move to the overflow
        /// list.
        /// </summary>
        private const int DefaultPrimaryCategoryCount = 4;
        /// <summary>
        /// May be null, in which case both selection paths update local state but hand the tile to
        /// no one.
        /// </summary>
        private readonly Action<VaultUnlockTemplateTileViewModel> _onTemplateSelected;
        private readonly BindableCollection<VaultUnlockOnboardingTypeTabViewModel> _categories;
        private readonly BindableCollection<VaultUnlockTemplateGroupViewModel> _templateGroups;
        /// <summary>
        /// Unfiltered groups from the last load; the bound _templateGroups is rebuilt from this
        /// list.
        /// </summary>
        private readonly List<VaultUnlockTemplateGroupSource> _allTemplateGroups;
        private bool _isLoading;
        /// <summary>
        /// Set only when a load yields at least one template tile, so an empty or failed load lets
        /// a later LoadAsync call try again.
        /// </summary>
        private bool _hasLoaded;
        private VaultUnlockOnboardingTypeTabViewModel _selectedCategory;
        private bool _showInlineEditor;
        private string _statusMessage = string.Empty;
        private bool _isTemplateSelectionActive = true;
        /// <summary>
        /// Name used by DisplayTitle while the inline editor is open; every reset path puts it back
        /// to "Password".
        /// </summary>
        private string _editorDisplayName = "Password";
        private int _primaryCategoryCount = DefaultPrimaryCategoryCount;

        public VaultUnlockOnboardingTemplatesViewModel(Action<VaultUnlockTemplateTileViewModel> onTemplateSelected = null)
        {
            _onTemplateSelected = onTemplateSelected;
            _categories = new BindableCollection<VaultUnlockOnboardingTypeTabViewModel>();
            _templateGroups = new BindableCollection<VaultUnlockTemplateGroupViewModel>();
            _allTemplateGroups = new List<VaultUnlockTemplateGroupSource>();
        }

        public string Title => "Create your first item!";

        public string Subtitle => "Choose a site or app you've signed up for, like your email or a streaming service.";

        /// <summary>
        /// Falls back from the editor name, to the selected tab's name, to "Password"; for example,
        /// with the editor open and the name set to "Email", this returns "Add Your Email Details".
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (!ShowInlineEditor)
                {
                    return "Create your first password!";
                }

                var displayName = !string.IsNullOrWhiteSpace(_editorDisplayName)
                    ? _editorDisplayName
                    : SelectedCategory != null ? SelectedCategory.DisplayName : "Password";
                return $"Add Your {displayName} Details";
            }
        }

        public string DisplaySubtitle => Subtitle;

        public string PickFromText => "Choose one";

        public string AddFromTemplateText => "Use Template";

        /// <summary>
        /// Index 0 stands for the template pill, and category tabs get pill indexes starting at 1
        /// in MapItemTypes, so the two never collide; with a tab of index 3 selected and template
        /// selection off, this returns 3.
        /// </summary>
        public int SelectedSelectorIndex => IsTemplateSelectionActive ? 0 : SelectedCategory != null ? SelectedCategory.SelectorPillIndex : 0;

        public string AddWebsitePrompt
        {
            get
            {
                if (SelectedCategory == null || string.IsNullOrWhiteSpace(SelectedCategory.DisplayName))
                {
                    return "Add item manually";
                }

                return $"Add {SelectedCategory.DisplayName} manually";
            }
        }

        public BindableCollection<VaultUnlockOnboardingTypeTabViewModel> Categories => _categories;

        /// <summary>
        /// Take and Skip are deferred views that are re-evaluated on each read, so the bound UI
        /// only sees a new split after an explicit change notification.
        /// </summary>
        public IEnumerable<VaultUnlockOnboardingTypeTabViewModel> PrimaryCategories =>
            _categories.Take(_primaryCategoryCount);

        public IEnumerable<VaultUnlockOnboardingTypeTabViewModel> OverflowCategories =>
            _categories.Skip(_primaryCategoryCount);

        public bool HasOverflowCategories => _categories.Count > _primaryCategoryCount;

        /// <summary>
        /// Pill indexes are 1-based, so with a count of 4 the fifth tab has index 5, is greater
        /// than 4, and is the first one Skip(4) places in OverflowCategories.
        /// </summary>
        public bool IsOverflowCategorySelected =>
            SelectedCategory != null && SelectedCategory.SelectorPillIndex > _primaryCategoryCount;

        /// <summary>
        /// Clamps against the categories loaded so far: with 6 tabs, 10 becomes 6 and -2 becomes 0.
        /// Calling it before LoadAsync clamps to 0, and LoadAsync does not restore the default.
        /// </summary>
        public void SetPrimaryCategoryCount(int count)
        {
            var clampedCount = Math.Max(0, Math.Min(count, _categories.Count));
            if (_primaryCategoryCount == clampedCount)
            {
                return;
            }

            _primaryCategoryCount = clampedCount;
            NotifyOfPropertyChange(() => PrimaryCategories);
            NotifyOfPropertyChange(() => OverflowCategories);
            NotifyOfPropertyChange(() => HasOverflowCategories);
            NotifyOfPropertyChange(() => IsOverflowCategorySelected);
            NotifyOfPropertyChange(() => SelectedSelectorIndex);
        }

        public BindableCollection<VaultUnlockTemplateGroupViewModel> TemplateGroups => _templateGroups;

        /// <summary>
        /// Each property below reads SelectedCategory, so all of them are notified whenever it is
        /// set, even when the value is the same.
        /// </summary>
        public VaultUnlockOnboardingTypeTabViewModel SelectedCategory
        {
            get => _selectedCategory;
            private set
            {
                _selectedCategory = value;
                NotifyOfPropertyChange(() => SelectedCategory);
                NotifyOfPropertyChange(() => AddWebsitePrompt);
                NotifyOfPropertyChange(() => HasSelectedCategory);
                NotifyOfPropertyChange(() => DisplayTitle);
                NotifyOfPropertyChange(() => SelectedSelectorIndex);
                NotifyOfPropertyChange(() => IsOverflowCategorySelected);
            }
        }

        public bool HasSelectedCategory => SelectedCategory != null;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        public bool ShowInlineEditor
        {
            get => _showInlineEditor;
            private set
            {
                _showInlineEditor = value;
                NotifyOfPropertyChange(() => ShowInlineEditor);
                NotifyOfPropertyChange(() => ShowTemplatePicker);
                NotifyOfPropertyChange(() => DisplayTitle);
            }
        }

        public bool ShowTemplatePicker => !ShowInlineEditor;

        /// <summary>
        /// The equality guard skips notifications when the value doesn't change.
        /// </summary>
        public bool IsTemplateSelectionActive
        {
            get => _isTemplateSelectionActive;
            private set
            {
                if (_isTemplateSelectionActive == value)
                {
                    return;
                }

                _isTemplateSelectionActive = value;
                NotifyOfPropertyChange(() => IsTemplateSelectionActive);
                NotifyOfPropertyChange(() => SelectedSelectorIndex);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                // Null is stored as an empty string, so HasStatus and bindings never see null.
                _statusMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => StatusMessage);
                NotifyOfPropertyChange(() => HasStatus);
            }
        }

        public bool HasStatus => !string.IsNullOrWhiteSpace(_statusMessage);

        public async Task LoadAsync()
        {
            // Returns at once while a load is in progress, and never reloads once templates have
            // been loaded.
            if (_hasLoaded || IsLoading)
            {
                return;
            }

            IsLoading = true;
            StatusMessage = string.Empty;
            try
            {
                // Both requests start before either is awaited, so they run at the same time;
                // after WhenAll, reading .Result doesn't block because both tasks have finished.
                var itemTypesTask = LoadAllItemTypesAsync();
                var templateCategoriesTask = LoadTemplateCategoriesWithRetryAsync();
                await Task.WhenAll(itemTypesTask, templateCategoriesTask);

                var itemTypes = MapItemTypes(itemTypesTask.Result);
                var templateGroups = MapApiTemplateGroups(templateCategoriesTask.Result);
                // The tabs are replaced wholesale, and the three LINQ-based views are notified
                // because they don't follow the collection's own change events.
                _categories.Clear();
                foreach (var itemType in itemTypes)
                {
                    _categories.Add(itemType);
                }

                NotifyOfPropertyChange(() => PrimaryCategories);
                NotifyOfPropertyChange(() => OverflowCategories);
                NotifyOfPropertyChange(() => HasOverflowCategories);
                _allTemplateGroups.Clear();
                _allTemplateGroups.AddRange(templateGroups);
                // Resets selection to the state HideInlineEditor also restores: template pill
                // active, no tab selected, default editor name.
                SelectedCategory = null;
                IsTemplateSelectionActive = true;
                _editorDisplayName = "Password";
                foreach (var category in _categories)
                {
                    category.IsSelected = false;
                }
                RebuildTemplateGroups();
                if (_templateGroups.Count == 0)
                {
                    StatusMessage = "No ready-made templates are available for this category yet.";
                }
                // Counts tiles across all groups; with zero tiles the flag stays false, so a later
                // call reloads.
                _hasLoaded = _templateGroups.Sum(group => group.Templates.Count) > 0;
            }
            catch (Exception ex)
            {
                StatusMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Unable to load onboarding templates right now."
                    : ex.Message;
            }
            finally
            {
                // Runs on both success and failure so the IsLoading guard never blocks later
                // calls.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Marks only the given tab as selected, by reference. The editor name is set before
        /// SelectedCategory because that setter raises the DisplayTitle notification, which must
        /// already read the new name.
        /// </summary>
        public void SelectCategory(VaultUnlockOnboardingTypeTabViewModel category)
        {
            if (category == null)
            {
                return;
            }

            foreach (var item in _categories)
            {
                item.IsSelected = ReferenceEquals(item, category);
            }

            IsTemplateSelectionActive = false;
            _editorDisplayName = category.DisplayName;
            SelectedCategory = category;
            ContinueWithoutTemplate();
        }

        /// <summary>
        /// Does nothing when no tab is selected; otherwise it hands a blank tile for that tab's
        /// type to the callback.
        /// </summary>
        public void ContinueWithoutTemplate()
        {
            if (SelectedCategory == null)
            {
                return;
            }

            var blankTemplate = CreateBlankTemplateChoice(SelectedCategory);
            _onTemplateSelected?.Invoke(blankTemplate);
        }

        public void Skip()
        {
            ContinueWithoutTemplate();
        }

        public void ShowInlineEditorForSelection()
        {
            ShowInlineEditor = true;
        }

        /// <summary>
        /// Closes the editor and restores the same selection state that LoadAsync sets after
        /// loading.
        /// </summary>
        public void HideInlineEditor()
        {
            ShowInlineEditor = false;
            SelectedCategory = null;
            IsTemplateSelectionActive = true;
            _editorDisplayName = "Password";
            foreach (var category in _categories)
            {
                category.IsSelected = false;
            }
        }

        /// <summary>
        /// Groups without tiles are dropped, and each kept group gets its own BindableCollection
        /// copy of the tiles, so the source lists stay separate from the bound ones.
        /// </summary>
        private void RebuildTemplateGroups()
        {
            _templateGroups.Clear();

            var activeGroups = _allTemplateGroups.Where(group => group.Templates.Count > 0).ToList();
            foreach (var group in activeGroups)
            {
                _templateGroups.Add(new VaultUnlockTemplateGroupViewModel(
                    group.Title,
                    new BindableCollection<VaultUnlockTemplateTileViewModel>(group.Templates)));
            }

            StatusMessage = _templateGroups.Count == 0
                ? "No ready-made templates are available for this category yet."
                : string.Empty;
        }

        /// <summary>
        /// Drops null entries, entries without a Uuid and template-only types, then removes
        /// duplicate Uuids without regard to case, keeping the first; "ABC" and "abc" give a single
        /// tab. A null or unsuccessful response gives an empty list.
        /// </summary>
        private static List<VaultUnlockOnboardingTypeTabViewModel> MapItemTypes(VaultItemTypesResponse response)
        {
            var result = new List<VaultUnlockOnboardingTypeTabViewModel>();
            if (response == null || !response.Success || response.Data == null)
            {
                return result;
            }

            var uniqueTypes = response.Data
                .Where(type => type != null && !string.IsNullOrWhiteSpace(type.Uuid))
                .Where(type => !IsTemplateOnlyType(type))
                .GroupBy(type => type.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Starts at 1 because SelectedSelectorIndex reserves 0 for the template pill.
            var index = 1;
            foreach (var type in uniqueTypes)
            {
                result.Add(new VaultUnlockOnboardingTypeTabViewModel(type, index));
                index++;
            }

            return result;
        }

        private static bool IsTemplateOnlyType(VaultItemType itemType)
        {
            if (itemType == null)
            {
                return false;
            }

            return IsTemplateTypeLabel(itemType.Code) || IsTemplateTypeLabel(itemType.Name);
        }

        /// <summary>
        /// Keeps only letters and digits, in lower case, before comparing: "Template", "TEMPLATES"
        /// and "Template-s" all match, while "Template Items" becomes "templateitems" and does not.
        /// </summary>
        private static bool IsTemplateTypeLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = new string(value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
            return string.Equals(normalized, "template", StringComparison.Ordinal) ||
                   string.Equals(normalized, "templates", StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes up to three calls, returning the first response that is successful and has at
        /// least one category with templates. It waits 500 ms and then 1000 ms between calls and
        /// otherwise returns the last response, which may be null or unsuccessful. Exceptions from
        /// the call are not caught here and reach LoadAsync's catch.
        /// </summary>
        private static async Task<VaultTemplateCategoriesResponse> LoadTemplateCategoriesWithRetryAsync()
        {
            VaultTemplateCategoriesResponse lastResponse = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                lastResponse = await VaultApiCalls.VaultGetTemplateCategoriesAsync();
                if (lastResponse != null && lastResponse.Success && lastResponse.Data != null &&
                    lastResponse.Data.Any(category => category != null && category.Templates != null && category.Templates.Count > 0))
                {
                    return lastResponse;
                }

                if (attempt < 2)
                {
                    await Task.Delay(500 * (attempt + 1));
                }
            }

            return lastResponse;
        }

        /// <summary>
        /// An instance method because each tile's select action calls SelectTemplate on this
        /// object. Templates with blank names are dropped and the rest are sorted by name without
        /// regard to case; a category with a blank name is titled "Templates", and categories left
        /// with no tiles are skipped.
        /// </summary>
        private List<VaultUnlockTemplateGroupSource> MapApiTemplateGroups(VaultTemplateCategoriesResponse response)
        {
            var result = new List<VaultUnlockTemplateGroupSource>();
            if (response == null || !response.Success || response.Data == null)
            {
                return result;
            }

            foreach (var category in response.Data.Where(item => item != null))
            {
                var categoryTitle = string.IsNullOrWhiteSpace(category.Name) ? "Templates" : category.Name;
                var tiles = new List<VaultUnlockTemplateTileViewModel>();
                foreach (var template in (category.Templates ?? new List<VaultTemplate>())
                             .Where(template => template != null && !string.IsNullOrWhiteSpace(template.Name))
                             .OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var icon = ApiAssetUrlResolver.ResolveTemplateIcon(template.Icon, template.IconPath);
                    // Declared before it is assigned so the onSelect lambda can capture the
                    // variable; the lambda only runs on selection, by which time tile already
                    // holds the new instance.
                    VaultUnlockTemplateTileViewModel tile = null;
                    tile = new VaultUnlockTemplateTileViewModel(
                        uuid: template.Uuid,
                        title: template.Name,
                        iconUrl: icon,
                        categoryName: categoryTitle,
                        onSelect: () => SelectTemplate(tile),
                        template: template,
                        vaultItemTypeUuid: template.VaultItemTypeUuid ?? template.VaultItemType?.Uuid,
                        vaultItemTypeCode: template.VaultItemTypeCode ?? template.VaultItemType?.Code,
                        vaultItemTypeName: template.VaultItemTypeName ?? template.VaultItemType?.Name);
                    tiles.Add(tile);
                }

                if (tiles.Count == 0)
                {
                    continue;
                }

                result.Add(new VaultUnlockTemplateGroupSource(categoryTitle, tiles));
            }

            return result;
        }

        /// <summary>
        /// Clears all tab selections and makes the template pill active. The editor name falls back
        /// from the tile title, to its item type name, to "Password".
        /// </summary>
        private void SelectTemplate(VaultUnlockTemplateTileViewModel template)
        {
            if (template == null)
            {
                return;
            }

            foreach (var category in _categories)
            {
                category.IsSelected = false;
            }

            IsTemplateSelectionActive = true;
            SelectedCategory = null;
            _editorDisplayName = !string.IsNullOrWhiteSpace(template.Title)
                ? template.Title
                : !string.IsNullOrWhiteSpace(template.VaultItemTypeName)
                    ? template.VaultItemTypeName
                    : "Password";
            // Needed because setting SelectedCategory above raised DisplayTitle before
            // _editorDisplayName changed.
            NotifyOfPropertyChange(() => DisplayTitle);
            _onTemplateSelected?.Invoke(template);
        }

        /// <summary>
        /// Builds a VaultTemplate with an empty name that carries the tab's type identifiers and
        /// the fields of its item type. The tile id is the tab's Uuid with a "blank-" prefix, it
        /// has no icon and no select action, and it is marked as a blank choice.
        /// </summary>
        private VaultUnlockTemplateTileViewModel CreateBlankTemplateChoice(VaultUnlockOnboardingTypeTabViewModel selectedCategory)
        {
            var vaultTemplate = new VaultTemplate
            {
                Name = string.Empty,
                VaultItemTypeUuid = selectedCategory.Uuid,
                VaultItemTypeCode = selectedCategory.Code,
                VaultItemTypeName = selectedCategory.DisplayName,
                VaultItemType = selectedCategory.ItemType,
                Fields = selectedCategory.ItemType?.Fields
            };

            return new VaultUnlockTemplateTileViewModel(
                uuid: $"blank-{selectedCategory.Uuid}",
                title: selectedCategory.DisplayName,
                iconUrl: null,
                categoryName: selectedCategory.DisplayName,
                onSelect: null,
                template: vaultTemplate,
                vaultItemTypeUuid: selectedCategory.Uuid,
                vaultItemTypeCode: selectedCategory.Code,
                vaultItemTypeName: selectedCategory.DisplayName,
                isBlankTemplateChoice: true);
        }

        /// <summary>
        /// Fetches page 1 and returns it unchanged if it is null or unsuccessful. Otherwise it
        /// reads LastPage from Meta (treating a missing value or one of 1 or less as 1) and fetches
        /// the remaining pages one after another; with LastPage 3, pages 2 and 3 are requested.
        /// </summary>
        private static async Task<VaultItemTypesResponse> LoadAllItemTypesAsync()
        {
            var firstPage = await VaultApiCalls.VaultGetItemTypesAsync(1);
            if (firstPage == null || !firstPage.Success)
            {
                return firstPage;
            }

            var combined = firstPage.Data != null
                ? new List<VaultItemType>(firstPage.Data.Where(type => type != null))
                : new List<VaultItemType>();

            var lastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 1
                ? firstPage.Meta.LastPage
                : 1;

            for (var page = 2; page <= lastPage; page++)
            {
                var nextPage = await VaultApiCalls.VaultGetItemTypesAsync(page);
                // A failed or empty page is skipped without a message, so the result may hold
                // fewer types than the server lists.
                if (nextPage == null || !nextPage.Success || nextPage.Data == null)
                {
                    continue;
                }

                combined.AddRange(nextPage.Data.Where(type => type != null));
            }

            // The combined list replaces Data on the first-page response object, which is then
            // returned for all pages.
            firstPage.Data = combined;
            return firstPage;
        }
    }

    /// <summary>
    /// One item-type tab. Its display name falls back from the trimmed Name, to the trimmed Code,
    /// to "Item", and a null type gives empty Uuid and Code.
    /// </summary>
    public class VaultUnlockOnboardingTypeTabViewModel : PropertyChangedBase
    {
        private bool _isSelected;

        public VaultUnlockOnboardingTypeTabViewModel(VaultItemType itemType, int selectorPillIndex)
        {
            ItemType = itemType;
            Uuid = itemType?.Uuid ?? string.Empty;
            Code = itemType?.Code ?? string.Empty;
            DisplayName = !string.IsNullOrWhiteSpace(itemType?.Name)
                ? itemType.Name.Trim()
                : !string.IsNullOrWhiteSpace(itemType?.Code)
                    ? itemType.Code.Trim()
                    : "Item";
            SelectorPillIndex = selectorPillIndex;
        }

        public VaultItemType ItemType { get; }

        public string Uuid { get; }

        public string Code { get; }

        public string DisplayName { get; }

        public int SelectorPillIndex { get; }

        /// <summary>
        /// Raises a notification on every set, including when the value doesn't change.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                NotifyOfPropertyChange(() => IsSelected);
            }
        }
    }

    /// <summary>
    /// A titled group bound to the UI; a blank title becomes "Templates" and a null collection
    /// becomes an empty one.
    /// </summary>
    public class VaultUnlockTemplateGroupViewModel : PropertyChangedBase
    {
        public VaultUnlockTemplateGroupViewModel(string title, BindableCollection<VaultUnlockTemplateTileViewModel> templates)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Templates" : title;
            Templates = templates ?? new BindableCollection<VaultUnlockTemplateTileViewModel>();
        }

        public string Title { get; }

        public BindableCollection<VaultUnlockTemplateTileViewModel> Templates { get; }
    }

    /// <summary>
    /// Immutable group source: the constructor copies the templates into a new list behind a
    /// read-only wrapper, so later changes to the list passed in don't reach it.
    /// </summary>
    internal sealed class VaultUnlockTemplateGroupSource
    {
        public VaultUnlockTemplateGroupSource(string title, IEnumerable<VaultUnlockTemplateTileViewModel> templates)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Templates" : title;
            Templates = new ReadOnlyCollection<VaultUnlockTemplateTileViewModel>(
                (templates ?? Enumerable.Empty<VaultUnlockTemplateTileViewModel>()).ToList());
        }

        public string Title { get; }

        public IReadOnlyList<VaultUnlockTemplateTileViewModel> Templates { get; }

        /// <summary>
        /// Returns this same instance when no tab is given; otherwise it returns a new source with
        /// the same title that holds only the non-null tiles whose MatchesType returns true for the
        /// tab.
        /// </summary>
        public VaultUnlockTemplateGroupSource FilterByType(VaultUnlockOnboardingTypeTabViewModel selectedCategory)
        {
            if (selectedCategory == null)
            {
                return this;
            }

            var filtered = Templates
                .Where(template => template != null && template.MatchesType(selectedCategory))
                .ToList();

            return new VaultUnlockTemplateGroupSource(Title, filtered);
        }
    }
}
