/*
 * Runs the password vault screen's per-item and per-folder popup menus and holds the editable
 * entry fields behind the edit panel. Item actions use the entry the menu was opened on, or fall
 * back to the selected entry. They close the item menu, then either load the entry into the edit
 * state and open the add panel through the home view model, or pass it to the restore and delete
 * helpers. Folder actions read ActiveMenuFolder before CloseFolderMenu resets it, then move,
 * share, rename or delete that folder. Moving fetches every page of the folder's items from the
 * vault API and reloads the entry list afterwards. The edit properties raise change notifications
 * for the derived values that read them: the initial letter, the strength label and colour, and
 * the mask.
 */
using Caliburn.Micro;
using NLog;
using Obdavex;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.Services;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Collections.Specialized.BitVector32;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using ContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;

namespace Obdavex.ViewModels.HomeStack;

public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
{
    /// <summary>
    /// The item type and the resolved entry load with ConfigureAwait(false), so the code may resume
    /// off the UI thread. Every write to bound state is therefore marshalled back through the
    /// application dispatcher.
    /// </summary>
    public async void EditActiveEntry()
    {
        // The action name is set before the null check, so it stays set even when there is no
        // entry to edit.
        ActiveItemMenuAction = "Edit";
        var entry = ActiveMenuEntry ?? SelectedEntry;
        if (entry == null) return;
        CloseItemMenu();

        var typeName = entry.TypeName ?? "Item";
        // Both values are passed on with defaults. An entry whose TypeName and TypeCode are both
        // null is normalized from "" and "Item".
        var typeCode = NormalizeAddTypeCode(entry.TypeCode ?? string.Empty, typeName);
        var typeUuid = entry.TypeUuid ?? string.Empty;
        // The type is only fetched when the entry carries a uuid. The returned value is not used
        // here.
        if (!string.IsNullOrWhiteSpace(typeUuid))
            await GetOrLoadItemTypeAsync(typeUuid).ConfigureAwait(false);

        // From here on the editor works on the resolved entry, not the row the menu was opened on.
        var resolvedEntry = await ResolveEntryForEditAsync(entry).ConfigureAwait(false);
        entry = resolvedEntry;

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The flag stays raised for the whole block, including LoadEntryIntoEdit and the
            // custom-field copy. The finally lowers it even if one of those steps throws.
            _isSettingSelectedEntry = true;
            try
            {
                // The backing field is written directly, bypassing the SelectedEntry setter, so
                // each dependent property is notified by hand below.
                _selectedEntry = entry;
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => DetailInitial);
                NotifyOfPropertyChange(() => IsEntrySelected);
                NotifyOfPropertyChange(() => ShowDetail);
                NotifyOfPropertyChange(() => DetailColumnWidth);
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowEditOverlay);
                PopulateDetailCollections(entry);

                LoadEntryIntoEdit(entry);
                // The entry's custom fields go into the editor, so the update sends them back
                // rather than an empty list that would drop them.
                EditorUserCustomFields.Clear();
                // A null CustomFields list gives an empty editor list. Each field's label is used
                // as both its Name and its Label, and null parts become empty strings.
                foreach (var customField in entry.CustomFields ?? new List<PasswordVaultFieldRow>())
                    AddUserCustomField(new PasswordVaultDynamicFieldRow
                    {
                        Name = customField.Label ?? string.Empty,
                        Label = customField.Label ?? string.Empty,
                        FieldType = customField.FieldType ?? string.Empty,
                        Value = customField.Value ?? string.Empty
                    });
                // The type name, code and uuid are assigned before
                // PopulateDynamicFieldsForCurrentType is called.
                ActiveAddTypeName = typeName;
                ActiveAddTypeCode = typeCode;
                _activeAddTypeUuid = typeUuid;
                var firstFile = entry.Fields?.FirstOrDefault(f => f.IsFile && !string.IsNullOrWhiteSpace(f.FileOpenTarget));
                // The preview path is the icon URL if it is non-blank. Otherwise it is the open
                // target of the first file field that has one, and otherwise it is empty.
                SelectedAttachmentImagePath = !string.IsNullOrWhiteSpace(entry.IconImageUrl)
                    ? entry.IconImageUrl
                    : (firstFile?.FileOpenTarget ?? string.Empty);
                PopulateDynamicFieldsForCurrentType();
                IsAddMode         = false;
                IsPasswordVisible = false;
                IsEditOverlayOpening = true;

                _homeViewModel?.OpenVaultAddPanel();
            }
            finally { _isSettingSelectedEntry = false; }
        });
        // The flag is queued at Loaded priority, behind pending higher-priority layout and render
        // work. The panel opened above can lay out before the overlay is marked open.
        await Application.Current.Dispatcher.InvokeAsync(
            () => IsEditOverlayOpen = true, DispatcherPriority.Loaded);
    }

    public void RestoreActiveEntry()
    {
        // The entry is captured before the menu closes and is passed on without a null check, so
        // RestoreEntry receives whatever was found, null included.
        var entry = ActiveMenuEntry ?? SelectedEntry;
        CloseItemMenu();
        RestoreEntry(entry);
    }

    /// <summary>
    /// This follows the edit path but runs synchronously. It does not resolve the entry or copy
    /// custom fields, and it notifies ShowPasswordHistoryDrawer instead of ShowEditOverlay.
    /// </summary>
    public void PasswordHistoryActive()
    {
        ActiveItemMenuAction = "PasswordHistory";
        var entry = ActiveMenuEntry ?? SelectedEntry;
        if (entry == null) return;
        CloseItemMenu();

        _isSettingSelectedEntry = true;
        try
        {
            _selectedEntry = entry;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => DetailInitial);
            NotifyOfPropertyChange(() => IsEntrySelected);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowEntryDrawer);
            NotifyOfPropertyChange(() => ShowPasswordHistoryDrawer);
            PopulateDetailCollections(entry);

            LoadEntryIntoEdit(entry);

            IsAddMode         = false;
            IsPasswordVisible = false;
            IsPasswordHistoryOpening = true;
            _homeViewModel?.OpenVaultAddPanel();
        }
        finally { _isSettingSelectedEntry = false; }
        // This runs after the flag is lowered. The activity log is closed before history opens, so
        // the two are not shown together.
        IsActivityLogOpen = false;
        IsPasswordHistoryOpen = true;
    }

    public void DetailActivityLog()
    {
        IsDetailItemMenuOpen = false;
        OpenActivityLog();
    }

    public void DeleteActiveEntry()
    {
        var entry = ActiveMenuEntry ?? SelectedEntry;
        CloseItemMenu();
        DeleteEntry(entry);
    }

    /// <summary>
    /// In the filtered list, only the active entry is marked open. The pass over all entries clears
    /// the flag on the rest, including entries filtered out of view, so none keeps an open menu.
    /// </summary>
    private void UpdateItemMenuStates()
    {
        foreach (var e in _filteredEntries)
            if (e != null) e.IsMenuOpen = (e == _activeMenuEntry);
        foreach (var e in _allEntries)
            if (e != null && e != _activeMenuEntry) e.IsMenuOpen = false;
    }

    public bool IsFolderMenuOpen
    {
        get => _isFolderMenuOpen;
        set
        {
            _isFolderMenuOpen = value;
            this.NotifyOfPropertyChange(() => IsFolderMenuOpen);
        }
    }

    public string ActiveFolderMenuAction
    {
        get => _activeFolderMenuAction;
        set
        {
            // A null action is stored as empty so that IsFolderMenuLockedOpen treats it the same
            // as no action.
            _activeFolderMenuAction = value ?? string.Empty;
            this.NotifyOfPropertyChange(() => ActiveFolderMenuAction);
            this.NotifyOfPropertyChange(() => IsFolderMenuLockedOpen);
        }
    }

    /// <summary>
    /// The menu counts as locked while any action name is set. MoveActiveFolder sets it to "Move",
    /// and CloseFolderMenu clears it.
    /// </summary>
    public bool IsFolderMenuLockedOpen =>
        !string.IsNullOrWhiteSpace(ActiveFolderMenuAction);

    public FolderDisplay? ActiveMenuFolder
    {
        get => _activeMenuFolder;
        // Each folder row's IsMenuOpen flag is synced before the change is announced.
        set
        {
            _activeMenuFolder = value;
            UpdateFolderMenuStates();
            this.NotifyOfPropertyChange(() => ActiveMenuFolder);
        }
    }

    public void OpenFolderMenu(FolderDisplay folder)
    {
        if (folder == null) return;
        ActiveMenuFolder = folder;
        IsFolderMenuOpen = true;
    }

    public void CloseFolderMenu()
    {
        // Setting ActiveMenuFolder to null clears IsMenuOpen on every folder row in both the owned
        // and the shared list.
        IsFolderMenuOpen   = false;
        ActiveFolderMenuAction = string.Empty;
        ActiveMenuFolder   = null;
    }

    public Thickness FolderMenuPanelMargin
    {
        get => _folderMenuPanelMargin;
        set { _folderMenuPanelMargin = value; this.NotifyOfPropertyChange(() => FolderMenuPanelMargin); }
    }

    private void UpdateFolderMenuStates()
    {
        // Owned and shared folders are both compared by reference with the active folder.
        foreach (var f in _folders)
            if (f != null) f.IsMenuOpen = (f == _activeMenuFolder);
        foreach (var f in _sharedWithMe)
            if (f != null) f.IsMenuOpen = (f == _activeMenuFolder);
    }

    public async void MoveActiveFolder()
    {
        var folder = ActiveMenuFolder;
        // The action is recorded before the folder is checked, so it is set even when the method
        // returns early.
        ActiveFolderMenuAction = "Move";
        if (folder == null || string.IsNullOrEmpty(folder.Uuid)) return;

        // Asks for the folder's first page, to check whether the folder has anything in it, then
        // for the remaining pages, so every item in the folder is moved, not only the first page.
        var itemsResp = await VaultApiCalls.VaultGetFolderItemsAsync(folder.Uuid);
        itemsResp = await LoadRemainingPagedItemsAsync(itemsResp, page => VaultApiCalls.VaultGetFolderItemsAsync(folder.Uuid, page));
        // A failed response, a null list and an empty list all end here. The delete confirmation
        // dialog is reused as an informational notice with only an OK button. Its pending action
        // is an already completed task, so confirming does nothing further.
        if (itemsResp?.Success != true || itemsResp.Data == null || itemsResp.Data.Count == 0)
        {
            _homeViewModel?.HideOverlay();
            ResetDeleteConfirmUi();
            DeleteConfirmTitle = "Folder is empty";
            DeleteConfirmMessage = "There are no items in \"" + folder.Name + "\" to move.";
            ShowDeleteConfirmCancelButton = false;
            DeleteConfirmConfirmButtonText = "OK";
            IsDeleteConfirmDestructive = false;
            IsDeleteConfirmInformational = true;
            _pendingDeleteConfirm = () => Task.CompletedTask;
            IsDeleteConfirmOpen = true;
            return;
        }
        // Items without a uuid are dropped, and the remaining list is captured for the confirm
        // callback.
        var items = itemsResp.Data.Where(i => i != null && !string.IsNullOrEmpty(i.Uuid)).ToList();

        _homeViewModel?.ShowOverlay(new VaultFolderMoveOverlayViewModel(
            _homeViewModel,
            _folders.Where(f => f != null && f.Uuid != folder.Uuid),
            onConfirm: async targetFolderUuid => {
                // An empty selection is sent as null, both as the bulk target and as FolderId.
                var targetId = string.IsNullOrEmpty(targetFolderUuid) ? null : targetFolderUuid;
                // Uuids are deduplicated case-insensitively. For example, "A1", "a1" and "B2"
                // become two uuids, which takes the bulk path.
                var itemUuids = items
                    .Select(folderItem => folderItem?.Uuid)
                    .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Both the source folder and the target are marked; the target may be null.
                MarkFolderEntriesForImmediateReload(new[] { folder.Uuid, targetId });
                // With more than one item, a single bulk call moves them all. On success the cache
                // is dropped and entries reload, and the detail drawer closes if the selected
                // entry was among those moved. The method returns whether or not the call
                // succeeded, so the single-item path is never tried.
                if (itemUuids.Count > 1)
                {
                    var bulkResp = await VaultApiCalls.VaultBulkMoveItemsAsync(itemUuids, targetId);
                    if (bulkResp?.Success == true)
                    {
                        InvalidateEntryCache();
                        await LoadEntriesAsync();
                        if (SelectedEntry != null && itemUuids.Contains(SelectedEntry.Uuid, StringComparer.OrdinalIgnoreCase))
                            await CloseDetailDrawerForEntryIfOpenAsync(SelectedEntry.Uuid);
                    }
                    return;
                }
                // Exactly one item remains here. The update request copies its encrypted name,
                // fields, metadata and favourite flag, and only FolderId changes. Null fields
                // become an empty list, and a null favourite is sent as "no".
                var item = items.FirstOrDefault(i => i != null && !string.IsNullOrWhiteSpace(i.Uuid));
                if (item == null) return;
                var req = new VaultItemUpdateRequest {
                    EncryptedName        = item.Name,
                    EncryptedFields      = item.EncryptedFields?.Where(f => f != null)
                        .Select(f => new VaultEncryptedField { ServiceFieldUuid = f.Uuid, EncryptedValue = f.EncryptedValue }).ToList() ?? new List<VaultEncryptedField>(),
                    CustomFieldsMetadata = item.CustomFieldsMetadata,
                    IsFavorite           = item.IsFavorite ?? "no",
                    FolderId             = targetId
                };
                var r = await VaultApiCalls.VaultUpdateItemAsync(item.Uuid, req);
                if (r?.Success == true) {
                    InvalidateEntryCache();
                    await LoadEntriesAsync();
                }
            },
            onFolderCreated: async (createdFolderUuid, createdFolderName) => {
                // A folder created inside the overlay triggers a refresh of the folder list.
                await RefreshFoldersAfterCreationAsync(createdFolderUuid, createdFolderName);
            },
            folderProvider: () => _folders.Where(f => f != null && !string.Equals(f.Uuid, folder.Uuid, StringComparison.OrdinalIgnoreCase)),
            onClose: CloseFolderMenu,
            onSelectionStarted: () => IsLoadingEntries = true));
    }

    public void ShareActiveFolder()
    {
        var folder = ActiveMenuFolder;
        if (folder == null || _homeViewModel == null) return;
        // The overlay is built from the folder before CloseFolderMenu clears ActiveMenuFolder.
        // InitializeAsync runs only after the overlay is shown, and it is not awaited.
        var overlay = new VaultItemShareOverlayViewModel(_homeViewModel, this, folder.Uuid, folder.Name);
        CloseFolderMenu();
        _homeViewModel.ShowOverlay(overlay);
        overlay.InitializeAsync();
    }

    public IEnumerable<PasswordEntry> GetEntriesInFolder(string folderUuid)
    {
        if (string.IsNullOrWhiteSpace(folderUuid)) return Enumerable.Empty<PasswordEntry>();
        // Only current-format entries with a non-blank item key and a case-insensitive folder
        // match are kept. ToList returns a snapshot, so later changes to _allEntries do not affect
        // it. A blank uuid returns an empty sequence.
        return _allEntries
            .Where(e => e != null
                && e.IsCurrentFormat
                && !string.IsNullOrWhiteSpace(e.EncryptedItemKey)
                && string.Equals(e.FolderId, folderUuid, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public void RenameActiveFolder()
    {
        // The folder is captured before closing the menu resets ActiveMenuFolder.
        var folder = ActiveMenuFolder;
        CloseFolderMenu();
        RenameFolder(folder);
    }

    public void DeleteActiveFolder()
    {
        var folder = ActiveMenuFolder;
        CloseFolderMenu();
        DeleteFolder(folder);
    }

    public string EditSiteName
    {
        get => _editSiteName;
        set
        {
            // The initial letter and the validation messages read the site name, so each is
            // renotified.
            _editSiteName = value;
            NotifyOfPropertyChange(() => EditSiteName);
            NotifyOfPropertyChange(() => DetailInitial);
            NotifyOfPropertyChange(() => HasTitleValidationError);
            NotifyOfPropertyChange(() => TitleValidationMessage);
            NotifyOfPropertyChange(() => ShowSaveValidationHint);
            NotifyOfPropertyChange(() => EntrySaveValidationMessage);
        }
    }
    public string EditUsername { get => _editUsername; set { _editUsername = value; NotifyOfPropertyChange(() => EditUsername); } }

    public string EditPassword
    {
        get => _editPassword;
        set
        {
            _editPassword = value;
            NotifyOfPropertyChange(() => EditPassword);
            NotifyOfPropertyChange(() => MaskedPassword);
            NotifyOfPropertyChange(() => PasswordStrength);
            NotifyOfPropertyChange(() => PasswordStrengthColor);
            NotifyOfPropertyChange(() => HasStrength);
        }
    }

    public string EditUrl   { get => _editUrl;   set { _editUrl   = value; NotifyOfPropertyChange(() => EditUrl);   } }
    public string EditNotes { get => _editNotes; set { _editNotes = value; NotifyOfPropertyChange(() => EditNotes); } }

    public string DetailInitial
    {
        get
        {
            // The selected entry's site name wins over the edit field. For example, "example"
            // gives "E", and a blank name gives "?".
            var name = !string.IsNullOrWhiteSpace(SelectedEntry?.SiteName) ? SelectedEntry!.SiteName : _editSiteName;
            if (string.IsNullOrWhiteSpace(name)) return "?";
            return name[0].ToString().ToUpper();
        }
    }

    public string PasswordStrength
    {
        get
        {
            // Strength depends on length only. An empty password gives an empty label, 1–5
            // characters give Weak, 6–9 give Fair, 10–13 give Good and 14 or more give Strong, so
            // a 12-character password is Good.
            if (string.IsNullOrEmpty(_editPassword)) return string.Empty;
            int len = _editPassword.Length;
            if (len < 6)  return "Weak";
            if (len < 10) return "Fair";
            if (len < 14) return "Good";
            return "Strong";
        }
    }

    public Color PasswordStrengthColor
    {
        get
        {
            // Each label maps to a fixed colour parsed from a hex string. An empty label gives
            // Transparent, which pairs with HasStrength being false.
            var s = PasswordStrength;
            if (s == "Weak")   return (Color)ColorConverter.ConvertFromString("#EF4444");
            if (s == "Fair")   return (Color)ColorConverter.ConvertFromString("#F97316");
            if (s == "Good")   return (Color)ColorConverter.ConvertFromString("#3B82F6");
            if (s == "Strong") return (Color)ColorConverter.ConvertFromString("#12B76A");
            return Colors.Transparent;
        }
    }

    public bool HasStrength => !string.IsNullOrEmpty(PasswordStrength);

    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set
        {
            _isPasswordVisible = value;
            NotifyOfPropertyChange(() => IsPasswordVisible);
            NotifyOfPropertyChange(() => IsMasked);
            NotifyOfPropertyChange(() => MaskedPassword);
        }
    }

    public bool   IsMasked       => !_isPasswordVisible;
    /// <summary>
    /// When hidden, the mask has one character per password character, capped at 18. A 25-character
    /// password shows 18, and a null password shows an empty string.
    /// </summary>
    public string MaskedPassword => _isPasswordVisible
        ? _editPassword
        : new string('?', Math.Min(string.IsNullOrEmpty(_editPassword) ? 0 : _editPassword.Length, 18));

    /// <summary>
    /// Add mode changes which drawers and backdrops show, so each visibility property is
    /// renotified.
    /// </summary>
    public bool IsAddMode
    {
        get => _isAddMode;
        set
        {
            _isAddMode = value;
            NotifyOfPropertyChange(() => IsAddMode);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowStackedAddDrawer);
            NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
            NotifyOfPropertyChange(() => ShowEntryDrawer);
        }
    }

    public bool IsListEmpty
    {
        get => _isListEmpty;
        // The setter is private, so only this class updates the empty-list state.
        private set { _isListEmpty = value; NotifyOfPropertyChange(() => IsListEmpty); }
    }
}
