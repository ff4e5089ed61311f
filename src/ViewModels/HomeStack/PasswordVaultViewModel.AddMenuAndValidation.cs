/*
 * Runs the add-item side of the vault tab. It tracks validation for the entry editor and decides
 * which form sections and icons the active type code shows. It starts add flows from the add menu
 * or from a generated password, sets attachment images and per-field files, and closes the
 * drawer's layers one at a time. Validation output is gated by HasAttemptedEntrySave, whose setter
 * re-raises every dependent message. A generated password queued before unlock first switches the
 * list to All Items, then opens either the template picker or a normal add flow. Closing runs
 * fixed checks before falling back to DrawerCloseRequested or ForceCloseDrawer, and the edit
 * overlay's close animation is awaited through a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Timer = System.Timers.Timer;

namespace Obdavex.ViewModels.HomeStack;

/// <summary>
/// ViewModel for Password Vault tab on the main screen.
/// </summary>
public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
{
    public bool HasDetailHistory => DetailHistoryLines.Count > 0;

    /// <summary>
    /// True when any dynamic field is a password field, or when the active type code is "password"
    /// in any letter case, even if no such field exists.
    /// </summary>
    public bool ShowPasswordCriteria =>
        DynamicEditorFields.Any(field => field != null && field.IsPassword) ||
        string.Equals(ActiveAddTypeCode, "password", StringComparison.OrdinalIgnoreCase);

    public bool HasDynamicEditorFields => DynamicEditorFields.Count > 0;

    public bool HasDetailCustomFields => DetailCustomFields.Count > 0;

    public bool HasInvalidDynamicEditorFields => DynamicEditorFields.Any(field => field != null && field.HasValidationIssue);

    /// <summary>
    /// Gates all title and summary validation output, so a fresh form shows no errors until the
    /// first save attempt.
    /// </summary>
    public bool HasAttemptedEntrySave
    {
        get => _hasAttemptedEntrySave;
        private set
        {
            // The early return skips the six notifications when the value does not change.
            if (_hasAttemptedEntrySave == value) return;

            _hasAttemptedEntrySave = value;
            // The dependent properties are computed and raise nothing themselves, so this setter
            // must raise each of them or the bound messages would go stale.
            NotifyOfPropertyChange(() => HasAttemptedEntrySave);
            NotifyOfPropertyChange(() => HasTitleValidationError);
            NotifyOfPropertyChange(() => TitleValidationMessage);
            NotifyOfPropertyChange(() => ShowSaveValidationHint);
            NotifyOfPropertyChange(() => EntrySaveValidationTitle);
            NotifyOfPropertyChange(() => EntrySaveValidationMessage);
        }
    }

    /// <summary>
    /// A null or whitespace-only title such as "   " counts as missing, but only once a save has
    /// been attempted.
    /// </summary>
    public bool HasTitleValidationError => HasAttemptedEntrySave && string.IsNullOrWhiteSpace((EditSiteName ?? string.Empty).Trim());

    public string TitleValidationMessage => HasTitleValidationError ? /*localized*/"Title is required." : string.Empty;

    /// <summary>
    /// The hint appears only after a save attempt and only when the title or at least one dynamic
    /// field is invalid; user custom fields do not feed into it.
    /// </summary>
    public bool ShowSaveValidationHint => HasAttemptedEntrySave && (HasTitleValidationError || HasInvalidDynamicEditorFields);

    public string EntrySaveValidationTitle => /*localized*/"Please review the highlighted fields.";

    /// <summary>
    /// Builds a single summary line from the invalid parts. Example: a blank title plus invalid
    /// fields labelled "Username" and "username" gives "Please fill or fix: Title, Username."
    /// because the second label matches the first case-insensitively and is skipped.
    /// </summary>
    public string EntrySaveValidationMessage
    {
        get
        {
            var messages = new List<string>();

            if (HasTitleValidationError)
            {
                messages.Add(/*localized*/"Title");
            }

            foreach (var field in DynamicEditorFields.Where(field => field != null && field.HasValidationIssue))
            {
                // Label fallback order is trimmed label, then trimmed name, then the generic
                // "Required field" text.
                var label = !string.IsNullOrWhiteSpace(field.Label)
                    ? field.Label.Trim()
                    : (!string.IsNullOrWhiteSpace(field.Name) ? field.Name.Trim() : /*localized*/"Required field");

                // Deduplication also checks against "Title", so a dynamic field labelled "title"
                // adds nothing.
                if (!messages.Contains(label, StringComparer.OrdinalIgnoreCase))
                {
                    messages.Add(label);
                }
            }

            // Returns an empty string rather than a bare prefix when nothing is invalid.
            return messages.Count == 0
                ? string.Empty
                : /*localized*/ "Please fill or fix: " + string.Join(", ", messages) + ".";
        }
    }

    /// <summary>
    /// Under the Caliburn.Micro convention, a Can-prefixed property guards the action of the same
    /// name, so SaveEntry is disabled while a save is running.
    /// </summary>
    public bool CanSaveEntry => !_isSaveEntryInProgress;

    public bool IsSaveEntryInProgress
    {
        get => _isSaveEntryInProgress;
        // Also raises CanSaveEntry, because the guard is computed from the same field.
        private set
        {
            if (_isSaveEntryInProgress == value) return;

            _isSaveEntryInProgress = value;
            NotifyOfPropertyChange(() => IsSaveEntryInProgress);
            NotifyOfPropertyChange(() => CanSaveEntry);
        }
    }

    /// <summary>
    /// Returns the form to its pristine state: the attempt flag is cleared and every non-null
    /// dynamic and user custom field hides its validation state.
    /// </summary>
    internal void ResetEntrySaveValidationState()
    {
        HasAttemptedEntrySave = false;

        foreach (var field in DynamicEditorFields.Where(field => field != null))
        {
            field.ShowValidationState = false;
        }

        foreach (var field in EditorUserCustomFields.Where(field => field != null))
        {
            field.ShowValidationState = false;
        }
    }

    /// <summary>
    /// Counterpart of ResetEntrySaveValidationState. Both field collections start showing
    /// validation, but only dynamic fields count toward HasInvalidDynamicEditorFields.
    /// </summary>
    internal void MarkEntrySaveAttempted()
    {
        HasAttemptedEntrySave = true;

        foreach (var field in DynamicEditorFields.Where(field => field != null))
        {
            field.ShowValidationState = true;
        }

        foreach (var field in EditorUserCustomFields.Where(field => field != null))
        {
            field.ShowValidationState = true;
        }
    }

    /// <summary>
    /// Login details appear for the password, Wi-Fi password and card type codes; every other code,
    /// including null, hides them.
    /// </summary>
    public bool ShowLoginDetailsSection =>
        string.Equals(ActiveAddTypeCode, "password", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ActiveAddTypeCode, "wifi_password", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ActiveAddTypeCode, "card", StringComparison.OrdinalIgnoreCase);

    public bool ShowWebsiteSection => string.Equals(ActiveAddTypeCode, "password", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Notes appear for every code except "import", including a null or empty code.
    /// </summary>
    public bool ShowNotesSection => !string.Equals(ActiveAddTypeCode, "import", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The attachment section shows while adding and whenever an entry is selected.
    /// </summary>
    public bool ShowAttachmentSection => IsAddMode || IsEntrySelected;

    /// <summary>
    /// Matches substrings of the trimmed, lower-cased code, and the first match wins. Example:
    /// "wifi_password" contains "wifi" and gets wifi.png, not the lock icon. A code containing both
    /// "card" and "document" gets the card image, and a null or unmatched code falls back to the
    /// lock.
    /// </summary>
    public string ActiveTypeIconPath
    {
        get
        {
            var normalized = (ActiveAddTypeCode ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.IndexOf("card", StringComparison.Ordinal) >= 0) return "/Resources/Images/card.png";
            if (normalized.IndexOf("secure_note", StringComparison.Ordinal) >= 0) return "/Resources/Images/note.png";
            if (normalized.IndexOf("wifi", StringComparison.Ordinal) >= 0) return "/Resources/Images/wifi.png";
            if (normalized.IndexOf("document", StringComparison.Ordinal) >= 0) return "/Resources/Images/diploma.png";
            if (normalized.IndexOf("import", StringComparison.Ordinal) >= 0) return "/Resources/Images/upload.png";
            return "/Resources/Images/password_lock.png";
        }
    }

    public string SelectedEntryIconPath => SelectedEntry?.ItemIconPath ?? string.Empty;

    public bool SelectedEntryHasIcon => !string.IsNullOrWhiteSpace(SelectedEntryIconPath);

    /// <summary>
    /// True only when the path is an SVG as judged by PasswordEntry.IsSvgImagePath; the raster flag
    /// below covers the remaining non-empty paths.
    /// </summary>
    public bool SelectedEntryHasSvgIcon => PasswordEntry.IsSvgImagePath(SelectedEntryIconPath);

    public bool SelectedEntryHasRasterIcon => SelectedEntryHasIcon && !SelectedEntryHasSvgIcon;

    /// <summary>
    /// CircleSlash is used when no entry is selected.
    /// </summary>
    public PackIconLucideKind SelectedEntryFallbackLucideIcon => SelectedEntry?.LucideIcon ?? 
                                                             PackIconLucideKind.CircleSlash;

    /// <summary>
    /// The sort menu closes first. When a specific type filter is active, the menu is skipped and
    /// that type opens directly; with no filter or the All filter, the menu toggles.
    /// </summary>
    public void ToggleAddMenu()
    {
        CloseSortMenu();
        if (SelectedType != null && !SelectedType.IsAll)
        {
            OpenAddType(SelectedType);
            return;
        }

        IsAddMenuOpen = !IsAddMenuOpen;
    }

    public void CloseAddMenu()
    {
        IsAddMenuOpen = false;
    }

    public void ToggleFolderPicker()
    {
        IsFolderPickerOpen = !IsFolderPickerOpen;
    }

    /// <summary>
    /// Picking a folder, or clearing it with null, also closes the folder picker.
    /// </summary>
    public void SelectFolderForEditor(FolderDisplay folder)
    {
        SelectedFolderForEditor = folder;
        IsFolderPickerOpen = false;
    }

    public void ClearEditorFolder()
    {
        SelectFolderForEditor(null);
    }

    /// <summary>
    /// Each fixed add entry point clears any pending generated password first, so it is not applied
    /// to a manually started item. These entry points pass no type uuid.
    /// </summary>
    public async void OpenAddPassword()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Passwords", "password", null);
    }

    public async void OpenAddCard()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Card", "card", null);
    }

    public async void OpenAddSecureNote()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Secure Note", "secure_note", null);
    }

    public async void OpenAddWifiPassword()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Wifi Password", "wifi_password", null);
    }

    public async void OpenAddDocument()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Documents", "document", null);
    }

    public async void OpenImportFiles()
    {
        ClearPendingGeneratedPasswordContext();
        await BeginAddFlow("Import Files", "import", null);
    }

    /// <summary>
    /// Cancelling the dialog leaves the current image unchanged. The boolean result of
    /// TrySetAttachmentImage is not used here.
    /// </summary>
    public void ChooseAttachmentImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = /*localized*/"Choose image",
            Filter =/*localized*/"Image files|*.tif;*.tiff;*.jfif;*.pjp;*.pjpeg;*.apng;*.xbm;*.jxl;*.jpe;*.jpeg;*.heif;*.ico;*.webp;*.svgz;*.jpg;*.heic;*.gif;*.svg;*.png;*.bmp;*.avif|All files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        TrySetAttachmentImage(dialog.FileName);
    }

    /// <summary>
    /// A null row is ignored. When the home view model exists, the file overlay is shown and its
    /// callback feeds the chosen path to TrySetDynamicFile. Otherwise a plain open-file dialog is
    /// used.
    /// </summary>
    public void ChooseDynamicFile(PasswordVaultDynamicFieldRow row)
    {
        if (row == null)
        {
            return;
        }

        // The attachment dialog picks the file when the home view can show it.
        if (_homeViewModel != null)
        {
            _homeViewModel.ShowOverlay(new OverLayStack.FileAttachmentOverlayViewModel(_homeViewModel, /*localized*/"Attach file", row.Label, /*localized*/"Choose the file to attach to this item.", /*localized*/"Attach", path => TrySetDynamicFile(row, path)));
            return;
        }

        // The dialog title uses the row label when present; for example, a row labelled "Passport"
        // gives "Choose Passport".
        var dialog = new OpenFileDialog
        {
            Title = string.IsNullOrWhiteSpace(row.Label) ? /*localized*/"Choose file" : /*localized*/"Choose " + row.Label,
            Filter = /*localized*/"All files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        TrySetDynamicFile(row, dialog.FileName);
    }

    public void ClearDynamicFile(PasswordVaultDynamicFieldRow row)
    {
        if (row == null)
        {
            return;
        }

        // Only file rows that had a server copy are flagged as removed. Every other case writes
        // false, which also resets an earlier flag.
        row.IsExistingServerFileRemoved = row.IsFile && row.HasExistingServerFile;
        row.Value = string.Empty;
        row.FileNameOverride = string.Empty;
        row.FileMetaOverride = string.Empty;
    }

    /// <summary>
    /// Returns false with no message for a null row, a blank path or a missing file. Only the path
    /// is stored in the row; the file contents are not read here.
    /// </summary>
    private bool TrySetDynamicFile(PasswordVaultDynamicFieldRow row, string path)
    {
        if (row == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            var info = new FileInfo(path);
            // The size limit comes from DynamicFileUploadMaxBytes, and the dialog text is a fixed
            // string.
            if (info.Length > DynamicFileUploadMaxBytes)
            {
                MessageBox.Show(/*localized*/"Please choose a file smaller than 1 MB.", /*localized*/"File Upload",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            row.Value = path;
            return true;
        }
        catch (Exception)
        {
            MessageBox.Show(/*localized*/"Unable to read the selected file.", /*localized*/"File Upload",
                MessageBoxButton.OK, MessageBoxImage.Warning);            
            return false;
        }
    }



    public void RemoveAttachmentImage()
    {
        SelectedAttachmentImagePath = string.Empty;
        IsAttachmentImageDragOver = false;
    }

    /// <summary>
    /// Extracts a usable image path from the drag data. The Copy effect is offered only when a path
    /// is found. Handled is set so the drag is not processed further, and the flag drives the
    /// drop-zone highlight.
    /// </summary>
    public void HandleAttachmentImageDragOver(DragEventArgs e)
    {
        var path = GetDraggedAttachmentImagePath(e);
        var canDrop = !string.IsNullOrWhiteSpace(path);

        e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        IsAttachmentImageDragOver = canDrop;
    }

    public void HandleAttachmentImageDragLeave()
    {
        IsAttachmentImageDragOver = false;
    }

    /// <summary>
    /// The highlight is cleared before validation, so it disappears even when the drop is rejected.
    /// A drop with no usable path also produces the warning.
    /// </summary>
    public void HandleAttachmentImageDrop(DragEventArgs e)
    {
        var path = GetDraggedAttachmentImagePath(e);
        e.Handled = true;
        IsAttachmentImageDragOver = false;

        if (!TrySetAttachmentImage(path))
        {
            MessageBox.Show(
                /*localized*/"Please drop a single image file.",
                /*localized*/"Image Upload",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Accepts a drop from outside the section only while adding with the attachment section
    /// visible. A false result lets the caller handle the path some other way.
    /// </summary>
    public bool TryHandleExternalAttachmentImageDrop(string path)
    {
        if (!IsAddMode || !ShowAttachmentSection)
        {
            return false;
        }

        if (!TrySetAttachmentImage(path))
        {
            return false;
        }

        IsAttachmentImageDragOver = false;
        return true;
    }

    /// <summary>
    /// A template menu entry opens the template picker instead of a form. Any other type clears
    /// pending password and template state, then starts the add flow with the type's uuid. The
    /// title falls back to "Add Item", and the code is normalized from both the code and the name.
    /// </summary>
    public async void OpenAddType(VaultItemTypeDisplay type)
    {
        if (type == null)
            return;

        if (type.IsTemplateMenuEntry)
        {
            OpenTemplatePicker();
            return;
        }

        ClearPendingGeneratedPasswordContext();
        ClearActiveTemplateContext();
        var normalizedTitle = string.IsNullOrWhiteSpace(type.Name) ? /*localized*/"Add Item" : type.Name;
        var normalizedCode = NormalizeAddTypeCode(type.Code, type.Name);
        await BeginAddFlow(normalizedTitle, normalizedCode, type.Uuid);
    }

    /// <summary>
    /// Item types are reloaded when the list is null or holds at most one entry. The definition of
    /// each distinct non-All type uuid is then loaded in parallel, with uuids compared
    /// case-insensitively. Template categories load only once.
    /// </summary>
    public async Task PrepareGeneratedPasswordAddMenuAsync()
    {
        if (_itemTypes == null || _itemTypes.Count <= 1)
        {
            await LoadItemTypesAsync().ConfigureAwait(false);
        }

        var typeUuids = _itemTypes?
            .Where(type => type != null && !type.IsAll && !string.IsNullOrWhiteSpace(type.Uuid))
            .Select(type => type.Uuid)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();

        if (typeUuids.Count > 0)
        {
            await Task.WhenAll(
                    typeUuids.Select(async typeUuid => await GetOrLoadItemTypeAsync(typeUuid))
                )
                .ConfigureAwait(false);
        }

        if (!_hasLoadedTemplatePickerCategories)
        {
            await LoadTemplatePickerCategoriesAsync(false).ConfigureAwait(false);
        }

        // The awaits above use ConfigureAwait(false), so the change notifications are marshalled
        // back to the UI dispatcher.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            NotifyOfPropertyChange(() => GeneratedPasswordAddMenuItemTypes);
            NotifyOfPropertyChange(() => HasGeneratedPasswordAddMenuItems);
        });
    }

    /// <summary>
    /// Does nothing without a type or a non-blank password. The password is stored as pending, and
    /// the list is switched to All Items before any add UI opens.
    /// </summary>
    public async Task OpenGeneratedPasswordAddTypeAsync(VaultItemTypeDisplay type, string generatedPassword)
    {
        if (type == null || string.IsNullOrWhiteSpace(generatedPassword))
        {
            return;
        }

        SetPendingGeneratedPassword(generatedPassword, type.IsTemplateMenuEntry);
        await EnsureAllItemsListActiveAsync().ConfigureAwait(false);

        if (type.IsTemplateMenuEntry)
        {
            // Runs on the dispatcher because the previous await may have resumed off the UI
            // thread. The picker is restricted to password-capable templates, and the competing
            // menus are closed before the picker opens.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _restrictTemplatePickerToPasswordCapable = true;
                NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
                NotifyOfPropertyChange(() => HasTemplatePickerResults);
                SetPasswordGeneratorListOpen(false);
                CloseAddMenu();
                CloseFolderMenu();
                CloseItemMenu();
                _homeViewModel?.OpenVaultAddPanel();
                IsTemplatePickerOpen = true;
                NotifyOfPropertyChange(() => ShowAddDrawer);
            });

            // Categories are loaded after the picker is visible, and only if they have not been
            // loaded before.
            if (!_hasLoadedTemplatePickerCategories)
            {
                await LoadTemplatePickerCategoriesAsync(false).ConfigureAwait(false);
            }

            return;
        }

        ClearActiveTemplateContext();
        var normalizedTitle = string.IsNullOrWhiteSpace(type.Name) ? /*localized*/"Add Item" : type.Name;
        var normalizedCode = NormalizeAddTypeCode(type.Code, type.Name);
        await BeginAddFlow(normalizedTitle, normalizedCode, type.Uuid).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores generated-password + Vault-menu type to apply right after Unlock navigates to Vault (to avoid losing list state).
    /// </summary>
    public void QueueGeneratedPasswordAddAfterUnlock(VaultItemTypeDisplay type, string generatedPassword)
    {
        if (type == null || string.IsNullOrWhiteSpace(generatedPassword))
            return;
        // Builds a new display object from the listed properties, so the stored type is a separate
        // instance from the one passed in. A second call replaces the earlier request.
        _pendingPostUnlockGeneratedType = new VaultItemTypeDisplay
        {
            Uuid = type.Uuid,
            Name = type.Name,
            Code = type.Code,
            LucideIcon = type.LucideIcon,
            IconStroke = type.IconStroke,
            IsAll = type.IsAll,
            IsTemplateMenuEntry = type.IsTemplateMenuEntry,
        };
        _pendingPostUnlockGeneratedPassword = generatedPassword;
    }

    /// <summary>
    /// Both fields are cleared before acting, so a queued request runs at most once, even if
    /// opening it fails.
    /// </summary>
    private async Task ConsumePendingGeneratedPasswordAddAfterUnlockAsync()
    {
        var pendingType = _pendingPostUnlockGeneratedType;
        var pendingPassword = _pendingPostUnlockGeneratedPassword;
        _pendingPostUnlockGeneratedType = null;
        _pendingPostUnlockGeneratedPassword = string.Empty;

        if (pendingType == null || string.IsNullOrWhiteSpace(pendingPassword))
            return;

        await OpenGeneratedPasswordAddTypeAsync(pendingType, pendingPassword).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the All entry from _itemTypes, or a new AllItems() object if there is none. Because the
    /// checks compare references, a newly created object never equals _selectedType, which forces a
    /// reload.
    /// </summary>
    private async Task EnsureAllItemsListActiveAsync()
    {
        SetPasswordGeneratorListOpen(false);

        var allItemsType = _itemTypes.FirstOrDefault(itemType => itemType != null && itemType.IsAll)
            ?? VaultItemTypeDisplay.AllItems();
        // The reload decision is taken before the dispatcher block changes the filters it depends
        // on.
        var shouldReloadEntries = IsTrashSelected
            || SelectedFolder != null
            || SelectedSharedFolder != null
            || CurrentSharedView != SharedViewMode.None
            || !ReferenceEquals(_selectedType, allItemsType);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Assigns the backing field rather than the property and raises SelectedType itself,
            // after updating the selection states.
            if (!ReferenceEquals(_selectedType, allItemsType))
            {
                _selectedType = allItemsType;
                IsTrashSelected = false;
                UpdateTypeSelectionStates();
                NotifyOfPropertyChange(() => SelectedType);
                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                CurrentCategoryTitle = allItemsType.Name;
                ResetEntryListState();
            }
            else if (IsTrashSelected || SelectedFolder != null || SelectedSharedFolder != null || CurrentSharedView != SharedViewMode.None)
            {
                IsTrashSelected = false;
                SelectedFolder = null;
                SelectedSharedFolder = null;
                CurrentSharedView = SharedViewMode.None;
                CurrentCategoryTitle = allItemsType.Name;
                ResetEntryListState();
            }

            NotifyOfPropertyChange(() => ShowAddActions);
            NotifyOfPropertyChange(() => ShowTrashActions);
        });

        if (shouldReloadEntries)
        {
            await LoadEntriesAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper used by the bound actions and the panel close methods below.
    /// </summary>
    public async void CloseDrawer()
    {
        await CloseDrawerAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Peels off one layer per call, checked in order: onboarding add, add form over the template
    /// picker, the picker alone, then the edit overlay, then the whole drawer.
    /// </summary>
    private async Task CloseDrawerAsync()
    {
        CloseTransientDrawerUi();

        // An add embedded in onboarding goes back to the onboarding template list instead of
        // closing a drawer.
        if (_isOnboardingEmbeddedAdd)
        {
            _isOnboardingEmbeddedAdd = false;
            IsAddMode = false;
            ClearActiveTemplateContext();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_unlockVm != null)
                {
                    _unlockVm.InvalidateOnboardingTemplateSelection();
                    _unlockVm.ReturnToOnboardingTemplates();
                }
            });
            return;
        }

        // Back from the add form to the template picker underneath.
        if (IsAddMode && IsTemplatePickerOpen)
        {
            IsAddMode = false;
            ClearActiveTemplateContext();
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowStackedAddDrawer);
            return;
        }

        // Back from the unloaded add list (no edit overlay): close the right drawer and any open secondary panels.
        if (IsTemplatePickerOpen && !IsAddMode)
        {
            if (DrawerCloseRequested != null)
            {
                await DrawerCloseRequested().ConfigureAwait(false);
                return;
            }

            CloseTemplatePicker();
            return;
        }

        // Back from the loaded edit/credentials view should return to details first.
        if (IsEditOverlayOpen)
        {
            CloseEditOverlay();
            return;
        }

        if (DrawerCloseRequested != null)
        {
            await DrawerCloseRequested().ConfigureAwait(false);
            return;
        }

        ForceCloseDrawer();
    }

    /// <summary>
    /// Used after a successful save. Onboarding completes here instead of returning to templates.
    /// When the detail drawer was explicitly open, the edit overlay closes, its animation is
    /// awaited, and then the drawer closes too.
    /// </summary>
    private async Task CloseDrawerForSaveAsync()
    {
        CloseTransientDrawerUi();

        // Embedded draft create (onboarding): a successful save completes onboarding.
        if (_isOnboardingEmbeddedAdd)
        {
            _isOnboardingEmbeddedAdd = false;
            IsAddMode = false;
            ClearActiveTemplateContext();
            await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _unlockVm?.CompleteOnboarding();
                });
            return;
        }

        if (IsEditOverlayOpen)
        {
            if (_isDetailDrawerExplicitlyOpen)
            {
                // The awaiter must exist before IsEditOverlayOpen turns false, so that the
                // completion signalled by CompleteEditOverlayCloseAnimation is not missed.
                PrepareEditOverlayCloseAnimationAwaiter();
                IsEditOverlayOpen = false;
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowEditOverlay);
                await WaitForEditOverlayCloseAnimationAsync().ConfigureAwait(false);
                await RequestAnimatedDrawerCloseAsync().ConfigureAwait(false);
                return;
            }

            PrepareEditOverlayCloseAnimationAwaiter();
            CloseEditOverlay();
            await WaitForEditOverlayCloseAnimationAsync().ConfigureAwait(false);
            return;
        }

        await RequestAnimatedDrawerCloseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the drawer only if it was opened explicitly and shows the entry with this uuid,
    /// compared case-insensitively.
    /// </summary>
    internal async Task CloseDetailDrawerForEntryIfOpenAsync(string entryUuid)
    {
        if (!_isDetailDrawerExplicitlyOpen ||
            SelectedEntry == null ||
            string.IsNullOrWhiteSpace(entryUuid) ||
            !string.Equals(SelectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await RequestAnimatedDrawerCloseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the animated close handler when one is subscribed; otherwise the drawer closes at
    /// once.
    /// </summary>
    private async Task RequestAnimatedDrawerCloseAsync()
    {
        if (DrawerCloseRequested != null)
        {
            await DrawerCloseRequested().ConfigureAwait(false);
        }
        else
        {
            ForceCloseDrawer();
        }
    }

    /// <summary>
    /// Creates a fresh completion source, which replaces any earlier one.
    /// </summary>
    private void PrepareEditOverlayCloseAnimationAwaiter()
    {
        _editOverlayCloseAnimationCompletionSource = new TaskCompletionSource<bool>();
    }

    /// <summary>
    /// With no source prepared, returns a completed task so callers never block.
    /// </summary>
    private Task WaitForEditOverlayCloseAnimationAsync()
    {
        return _editOverlayCloseAnimationCompletionSource?.Task ?? Task.CompletedTask;
    }

    /// <summary>
    /// The field is cleared before the result is set, so a repeated call returns early.
    /// </summary>
    internal void CompleteEditOverlayCloseAnimation()
    {
        var completionSource = _editOverlayCloseAnimationCompletionSource;
        if (completionSource == null)
        {
            return;
        }

        _editOverlayCloseAnimationCompletionSource = null;
        completionSource.TrySetResult(true);
    }

    /// <summary>
    /// If the detail drawer was not opened explicitly, closing history closes the whole drawer and
    /// sets IsPasswordHistoryClosing first. Otherwise only the panel hides and the drawer-content
    /// flags are re-raised.
    /// </summary>
    public void ClosePasswordHistory()
    {
        if (!_isDetailDrawerExplicitlyOpen)
        {
            IsPasswordHistoryClosing = true;
            IsPasswordHistoryOpen = false;
            CloseDrawer();
            return;
        }

        IsPasswordHistoryOpen = false;
        NotifyOfPropertyChange(() => ShowAddDrawer);
        NotifyOfPropertyChange(() => ShowEntryDrawer);
        NotifyOfPropertyChange(() => ShowPasswordHistoryDrawer);
    }

    /// <summary>
    /// Needs a selected entry. Opening the log hides password history, secured share and the edit
    /// overlay, so only one panel is shown.
    /// </summary>
    public void OpenActivityLog()
    {
        if (SelectedEntry == null)
        {
            return;
        }

        IsPasswordHistoryOpen = false;
        IsSecuredShareOpen = false;
        IsEditOverlayOpen = false;
        IsActivityLogOpen = true;
    }

    /// <summary>
    /// Follows the same pattern as ClosePasswordHistory: the whole drawer closes unless the detail
    /// drawer was opened explicitly.
    /// </summary>
    public void CloseActivityLog()
    {
        if (!_isDetailDrawerExplicitlyOpen)
        {
            IsActivityLogOpen = false;
            CloseDrawer();
            return;
        }

        IsActivityLogOpen = false;
        NotifyOfPropertyChange(() => ShowAddDrawer);
        NotifyOfPropertyChange(() => ShowEntryDrawer);
        NotifyOfPropertyChange(() => ShowActivityLogDrawer);
    }

    public void CloseSecuredShare()
    {
        if (!_isDetailDrawerExplicitlyOpen)
        {
            IsSecuredShareOpen = false;
            CloseDrawer();
            return;
        }

        IsSecuredShareOpen = false;
        NotifyOfPropertyChange(() => ShowAddDrawer);
        NotifyOfPropertyChange(() => ShowEntryDrawer);
        NotifyOfPropertyChange(() => ShowSecuredShareDrawer);
    }

    /// <summary>
    /// Transient drawer UI is closed first. The rest follows the same explicit-drawer rule as the
    /// other panel close methods.
    /// </summary>
    public void CloseEditOverlay()
    {
        CloseTransientDrawerUi();

        if (!_isDetailDrawerExplicitlyOpen)
        {
            IsEditOverlayOpen = false;
            CloseDrawer();
            return;
        }

        IsEditOverlayOpen = false;
        NotifyOfPropertyChange(() => ShowAddDrawer);
        NotifyOfPropertyChange(() => ShowEntryDrawer);
        NotifyOfPropertyChange(() => ShowEditOverlay);
    }

    /// <summary>
    /// Closes only the first open layer, in the order activity log, secured share, password
    /// history, edit overlay. Returns false when none is open.
    /// </summary>
    public bool TryCloseTopDrawerLayer()
    {
        if (IsActivityLogOpen)
        {
            CloseActivityLog();
            return true;
        }

        if (IsSecuredShareOpen)
        {
            CloseSecuredShare();
            return true;
        }

        if (IsPasswordHistoryOpen)
        {
            ClosePasswordHistory();
            return true;
        }

        if (IsEditOverlayOpen)
        {
            CloseEditOverlay();
            return true;
        }

        return false;
    }
}
