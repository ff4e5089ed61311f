/*
 * View models for a vault-unlock onboarding screen: template tiles that work out their item type
 * from explicit arguments or an attached template, load their icon in the background, and test
 * whether they belong to a selected type tab; plus a welcome panel offering two fixed action
 * cards. Choosing a tile runs a callback supplied by whoever creates it, so the tile itself holds
 * no navigation logic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.ValueConverters;

namespace Obdavex.ViewModels.HomeStack;

public class VaultUnlockTemplateTileViewModel : PropertyChangedBase
{
    /// <summary>
    /// Callback run by Select; it may be null, in which case selecting the tile does nothing.
    /// </summary>
    private readonly System.Action _onSelect;
    private ImageSource _iconImage;

    public VaultUnlockTemplateTileViewModel(
        string uuid,
        string title,
        string iconUrl,
        string categoryName,
        System.Action onSelect,
        VaultTemplate template = null,
        string vaultItemTypeUuid = null,
        string vaultItemTypeCode = null,
        string vaultItemTypeName = null,
        bool isBlankTemplateChoice = false)
    {
        Uuid = uuid;
        Title = title;
        IconUrl = iconUrl;
        CategoryName = categoryName;
        Template = template;
        // Each type field takes a non-blank explicit argument first, then the template's own
        // property, then its nested VaultItemType, then an empty string. Because ?? only skips
        // null, a template whose own property is an empty string stops the chain there, even when
        // the nested type has a value.
        VaultItemTypeUuid = string.IsNullOrWhiteSpace(vaultItemTypeUuid)
            ? template?.VaultItemTypeUuid ?? template?.VaultItemType?.Uuid ?? string.Empty
            : vaultItemTypeUuid;
        VaultItemTypeCode = string.IsNullOrWhiteSpace(vaultItemTypeCode)
            ? template?.VaultItemTypeCode ?? template?.VaultItemType?.Code ?? string.Empty
            : vaultItemTypeCode;
        VaultItemTypeName = string.IsNullOrWhiteSpace(vaultItemTypeName)
            ? template?.VaultItemTypeName ?? template?.VaultItemType?.Name ?? string.Empty
            : vaultItemTypeName;
        IsBlankTemplateChoice = isBlankTemplateChoice;
        _onSelect = onSelect;

        if (HasIconUrl)
        {
            // The load is started without awaiting, so the constructor returns before the icon
            // exists. IconImage is filled in later and raises change notifications so bindings
            // pick it up.
            _ = LoadIconAsync();
        }
    }

    public string Uuid { get; }
    public string Title { get; }
    public string IconUrl { get; }
    public string CategoryName { get; }
    public VaultTemplate Template { get; }
    public string VaultItemTypeUuid { get; }
    public string VaultItemTypeCode { get; }
    public string VaultItemTypeName { get; }
    public bool IsBlankTemplateChoice { get; }
    public bool HasIconUrl => !string.IsNullOrWhiteSpace(IconUrl);
    public ImageSource IconImage
    {
        get => _iconImage;
        private set
        {
            _iconImage = value;
            NotifyOfPropertyChange(() => IconImage);
            // HasIconImage is computed from IconImage and has no setter of its own, so it must be
            // announced here or bound views would keep a stale value.
            NotifyOfPropertyChange(() => HasIconImage);
        }
    }
    public bool HasIconImage => IconImage != null;

    private async Task LoadIconAsync()
    {
        IconImage = await IconPathToImageSourceConverter.LoadAsync(IconUrl);
    }

    /// <summary>
    /// Shows the upper-cased first character of the title, so "bank" gives "B"; a null or blank
    /// title gives "+".
    /// </summary>
    public string FallbackGlyph => string.IsNullOrWhiteSpace(Title)
        ? "+"
        : Title.Substring(0, 1).ToUpperInvariant();

    /// <summary>
    /// Checks run in order and stop at the first hit. A null tab never matches, and a tile with no
    /// type information matches every tab. Otherwise it compares uuid, then code, then the
    /// normalized base names, then the raw display names, all ignoring case.
    /// </summary>
    public bool MatchesType(VaultUnlockOnboardingTypeTabViewModel selectedCategory)
    {
        if (selectedCategory == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(VaultItemTypeUuid)
            && string.IsNullOrWhiteSpace(VaultItemTypeCode)
            && string.IsNullOrWhiteSpace(VaultItemTypeName))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(VaultItemTypeUuid)
            && string.Equals(VaultItemTypeUuid, selectedCategory.Uuid, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(VaultItemTypeCode)
            && string.Equals(VaultItemTypeCode, selectedCategory.Code, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both sides go through the same helper, so the comparison is on equal terms. A blank
        // template result is skipped so it cannot match a blank result on the tab side.
        var selectedBase = VaultItemTypeDisplay.NormalizeDisplayNameForSorting(selectedCategory.Code, selectedCategory.DisplayName);
        var templateBase = VaultItemTypeDisplay.NormalizeDisplayNameForSorting(VaultItemTypeCode, VaultItemTypeName);

        if (!string.IsNullOrWhiteSpace(templateBase)
            && string.Equals(templateBase, selectedBase, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(VaultItemTypeName)
            && string.Equals(VaultItemTypeName, selectedCategory.DisplayName, System.StringComparison.OrdinalIgnoreCase);
    }

    public void Select() => _onSelect?.Invoke();
}

public class VaultUnlockOnboardingWelcomeViewModel : PropertyChangedBase
{
    public string BrandText => "R A G A N Y";

    public string Title => "Let’s create your first item";

    public string Subtitle => "Would you like to import some personal details from another tool or add a first password from scratch";

    /// <summary>
    /// Expression-bodied, so each read builds a new array and new card objects.
    /// </summary>
    public IReadOnlyList<VaultUnlockOnboardingCardItemViewModel> ActionCards => new[]
    {
        new VaultUnlockOnboardingCardItemViewModel(
            "Import items",
            "Import your passwords, notes, and other info from another password manager?",
            "/Resources/Images/FigmaExports/I5125-52421-51-462.svg",
            "import"),
        new VaultUnlockOnboardingCardItemViewModel(
            "Add First Item",
            "Manually add your first login or other vault item from scratch.",
            "/Resources/Images/FigmaExports/I5125-52422-51-462.svg",
            "add")
    };
}

/// <summary>
/// Immutable card data; ActionTag ("import" or "add" here) tells the handler which action the card
/// stands for.
/// </summary>
public class VaultUnlockOnboardingCardItemViewModel
{
    public VaultUnlockOnboardingCardItemViewModel(string title, string description, string iconPath, string actionTag)
    {
        Title = title;
        Description = description;
        IconPath = iconPath;
        ActionTag = actionTag;
    }

    public string Title { get; }
    public string Description { get; }
    public string IconPath { get; }
    public string ActionTag { get; }
}
