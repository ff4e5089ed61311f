/*
 * Adds search-driven navigation, sort and selection-mode state, and bulk delete, restore and move
 * actions to the vault view model. Entries carry their own IsChecked flag, and the counts and
 * labels derived from it are recomputed on demand, so every change to those flags is followed by
 * RefreshSelectAllState. Delete and restore do not act at once: they fill in the confirmation
 * dialog text, store an async closure in _pendingDeleteConfirm and open the dialog, and the
 * closure later sends one API call per item. The move action passes its callbacks to a
 * folder-picker overlay. After the API calls, the closures adjust the owned item counters, clear
 * the checks and reload the entry list.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Drops null entries and those with a blank Uuid, then keeps the first entry for each
        /// Uuid, compared case-insensitively. For example, "Ab1" followed by "AB1" yields only
        /// "Ab1". The result is a new list, separate from _dashboardAllEntries.
        /// </summary>
        public IReadOnlyList<PasswordEntry> GetAllEntriesForSearch()
        {
            return _dashboardAllEntries
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Uuid))
                .GroupBy(entry => entry.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Returns false without touching any state when the vault is locked or the uuid is blank.
        /// </summary>
        public async Task<bool> OpenEntryFromHomeSearchAsync(string entryUuid)
        {
            if (!IsVaultUnlocked || string.IsNullOrWhiteSpace(entryUuid))
                return false;

            SetPasswordGeneratorListOpen(false);

            // Later checks compare against this instance by reference to decide whether the type
            // selection must change.
            VaultItemTypeDisplay allItemsType = _itemTypes.FirstOrDefault(type => type != null && type.IsAll)
                ?? VaultItemTypeDisplay.AllItems();

            // Computed before the resets below, because those resets would make every condition
            // false and the reload would be skipped.
            bool shouldReloadEntries = IsTrashSelected
                || SelectedFolder != null
                || SelectedSharedFolder != null
                || CurrentSharedView != SharedViewMode.None
                || !ReferenceEquals(_selectedType, allItemsType);

            // A different type triggers a full reset to All Items. If the type is already All
            // Items, only the trash, folder and shared filters are cleared in the else branch.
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

            // ConfigureAwait(false) lets the rest of the method resume off the UI thread, so the
            // lookup and the SelectedEntry assignment below are sent through the dispatcher.
            if (shouldReloadEntries)
                await LoadEntriesAsync().ConfigureAwait(false);

            PasswordEntry matchingEntry = null;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Looks in the filtered list first, then all loaded entries, then the dashboard
                // list, and the first match wins. An entry found only in the dashboard list is
                // still selected and counts as success.
                PasswordEntry entry = _filteredEntries.FirstOrDefault(item =>
                        item != null &&
                        string.Equals(item.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    ?? _allEntries.FirstOrDefault(item =>
                        item != null &&
                        string.Equals(item.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    ?? _dashboardAllEntries.FirstOrDefault(item =>
                        item != null &&
                        string.Equals(item.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase));

                matchingEntry = entry;
                if (matchingEntry != null)
                    SelectedEntry = matchingEntry;
            });

            return matchingEntry != null;
        }
        public bool IsSortMenuOpen
        {
            get => _isSortMenuOpen;
            set
            {
                if (_isSortMenuOpen == value) return;
                _isSortMenuOpen = value;
                NotifyOfPropertyChange(() => IsSortMenuOpen);
            }
        }
        /// <summary>
        /// Each arrow's opacity comes from GetSortOpacity with a column and a direction flag, true
        /// for ascending.
        /// </summary>
        public double TitleSortAscendingOpacity => GetSortOpacity(VaultSortColumn.Title, true);
        public double TitleSortDescendingOpacity => GetSortOpacity(VaultSortColumn.Title, false);
        public double LastUsedSortAscendingOpacity => GetSortOpacity(VaultSortColumn.LastUsed, true);
        public double LastUsedSortDescendingOpacity => GetSortOpacity(VaultSortColumn.LastUsed, false);
        public double FolderSortAscendingOpacity => GetSortOpacity(VaultSortColumn.Folder, true);
        public double FolderSortDescendingOpacity => GetSortOpacity(VaultSortColumn.Folder, false);
        /// <summary>
        /// The getter is false for an empty filtered list, and any null entry also makes it false.
        /// The setter checks or unchecks only the visible, filtered entries, saves each through
        /// RememberCheckedState, then raises the dependent properties.
        /// </summary>
        public bool AreAllFilteredEntriesChecked
        {
            get
            {
                return _filteredEntries.Count > 0 && _filteredEntries.All(entry => entry != null && entry.IsChecked);
            }
            set
            {
                foreach (PasswordEntry entry in _filteredEntries)
                {
                    if (entry == null)
                        continue;

                    entry.IsChecked = value;
                    RememberCheckedState(entry);
                }

                RefreshSelectAllState();
            }
        }
        /// <summary>
        /// The setter is private; in this file it changes only through EnterSelectionMode and
        /// ClearCheckedEntries.
        /// </summary>
        public bool IsSelectionMode
        {
            get => _isSelectionMode;
            private set
            {
                if (_isSelectionMode == value) return;
                _isSelectionMode = value;
                NotifyOfPropertyChange(() => IsSelectionMode);
            }
        }
        /// <summary>
        /// Makes sure an All Items type exists at index 0. If any real type is already present it
        /// returns straight away, without raising notifications. Otherwise it builds one type per
        /// distinct TypeUuid in _allEntries, ordered by display priority and then by normalized
        /// name. It picks All Items only when nothing was selected, and it raises change
        /// notifications for the menus and quick-access lists that read _itemTypes.
        /// </summary>
        private void EnsureSidebarItemTypesFromLoadedEntries()
        {
            VaultItemTypeDisplay allType = _itemTypes.FirstOrDefault(type => type != null && type.IsAll);
            if (allType == null)
            {
                allType = VaultItemTypeDisplay.AllItems();
                _itemTypes.Insert(0, allType);
            }

            if (_itemTypes.Any(type => type != null && !type.IsAll))
                return;

            List<PasswordEntry> loadedTypes = _allEntries
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TypeUuid))
                .GroupBy(item => item.TypeUuid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => VaultItemTypeDisplay.GetDisplayPriority(item.TypeCode, item.TypeName))
                .ThenBy(item => VaultItemTypeDisplay.NormalizeDisplayNameForSorting(item.TypeCode, item.TypeName), StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (PasswordEntry item in loadedTypes)
                _itemTypes.Add(VaultItemTypeDisplay.FromEntry(item));

            if (_selectedType == null)
            {
                _selectedType = allType;
                CurrentCategoryTitle = allType.Name;
                NotifyOfPropertyChange(() => SelectedType);
            }

            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => AddMenuItemTypes);
            RefreshQuickAccessCounts();
            NotifyOfPropertyChange(() => QuickAccessItemTypes);
            NotifyOfPropertyChange(() => GeneratedPasswordAddMenuItemTypes);
            NotifyOfPropertyChange(() => HasGeneratedPasswordAddMenuItems);
        }
        /// <summary>
        /// Clears any leftover checks before turning the mode on, so the new selection starts
        /// empty.
        /// </summary>
        public void EnterSelectionMode()
        {
            ClearCheckedEntryStates();
            IsSelectionMode = true;
            RefreshSelectAllState();
        }
        /// <summary>
        /// Leaving selection mode and clearing checks are the same action.
        /// </summary>
        public void CancelSelectionMode()
        {
            ClearCheckedEntries();
        }
        /// <summary>
        /// Counts over _allEntries rather than the filtered list, so checked entries that a search
        /// has hidden are still counted and acted on.
        /// </summary>
        public int SelectedEntriesCount
        {
            get
            {
                return _allEntries.Count(entry => entry != null && entry.IsChecked);
            }
        }
        public bool HasCheckedEntries => SelectedEntriesCount > 0;
        /// <summary>
        /// Only a count of exactly 1 uses the singular, so zero reads "0 Items Selected".
        /// </summary>
        public string SelectedEntriesLabel
        {
            get
            {
                int count = SelectedEntriesCount;
                return count == 1 ? "1 Item Selected" : $"{count} Items Selected";
            }
        }
        public bool ShowRestoreCheckedEntriesAction => IsTrashSelected;
        /// <summary>
        /// In trash the primary button restores the checked items; elsewhere it opens the
        /// move-to-folder overlay.
        /// </summary>
        public void PrimarySelectionAction()
        {
            if (IsTrashSelected)
            {
                RestoreCheckedEntries();
                return;
            }

            MoveCheckedEntries();
        }

        /// <summary>
        /// These properties are computed from entry flags rather than stored, so the UI only sees
        /// them change when this method raises the notifications.
        /// </summary>
        public void RefreshSelectAllState()
        {
            NotifyOfPropertyChange(() => AreAllFilteredEntriesChecked);
            NotifyOfPropertyChange(() => SelectedEntriesCount);
            NotifyOfPropertyChange(() => HasCheckedEntries);
            NotifyOfPropertyChange(() => SelectedEntriesLabel);
            NotifyOfPropertyChange(() => ShowRestoreCheckedEntriesAction);
        }
        public void ClearCheckedEntries()
        {
            ClearCheckedEntryStates();
            IsSelectionMode = false;

            RefreshSelectAllState();
        }

        /// <summary>
        /// Drops the saved checked uuids for the current list, skipped when the cache key is blank,
        /// then unchecks every loaded entry. Only the entries themselves are unchecked;
        /// notifications are left to the caller.
        /// </summary>
        private void ClearCheckedEntryStates()
        {
            string cacheKey = GetEntryCacheKey();
            if (!string.IsNullOrWhiteSpace(cacheKey))
                _checkedEntryUuidsBySelection.Remove(cacheKey);

            foreach (PasswordEntry item in _allEntries)
            {
                if (item == null)
                    continue;

                item.IsChecked = false;
            }
        }
        /// <summary>
        /// The checked entries are captured once here; the closure works on this list, so changing
        /// checks while the dialog is open has no effect.
        /// </summary>
        public void DeleteCheckedEntries()
        {
            var checkedEntries = _allEntries
                .Where(entry => entry != null && entry.IsChecked && !string.IsNullOrWhiteSpace(entry.Uuid))
                .ToList();

            if (checkedEntries.Count == 0) return;

            _homeViewModel?.HideOverlay();
            ResetDeleteConfirmUi();

            DeleteConfirmTitle = checkedEntries.Count == 1 ? "Delete this item" : "Delete selected items";
            // The wording depends on the view: in trash the deletion is permanent, elsewhere items
            // go to the Trash bin.
            DeleteConfirmMessage = IsTrashSelected
                ? (checkedEntries.Count == 1
                    ? $"Are you sure you want to delete \"{checkedEntries[0].SiteName}\"?\nThis item will be permanently deleted."
                    : $"Are you sure you want to delete {checkedEntries.Count} selected items?\nThese items will be permanently deleted.")
                : (checkedEntries.Count == 1
                    ? $"Are you sure you want to delete \"{checkedEntries[0].SiteName}\"?\nThis item will be moved to Trash bin."
                    : $"Are you sure you want to delete {checkedEntries.Count} selected items?\nThese items will be moved to Trash bin.");

            // This runs only when the dialog is confirmed. IsTrashSelected is read at that point,
            // not when the dialog opens.
            _pendingDeleteConfirm = async () =>
            {
                var uuids = checkedEntries
                            .Select(entry => entry.Uuid)
                            .Where(d => !string.IsNullOrWhiteSpace(d))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                if (uuids.Count == 0) return;

                if (IsTrashSelected)
                {
                    // Items are deleted one at a time. The loop stops at the first failed
                    // response, and items already deleted stay deleted. Only non-shared items
                    // count toward the owned total: with three owned uuids where the second fails,
                    // the trash count drops by 1.
                    int ownedDeletedCount = 0;
                    try
                    {
                        foreach (string uuid in uuids)
                        {
                            var resp = await VaultApiCalls.VaultDeleteItemPermanentAsync(uuid);
                            if (resp == null || !resp.Success)
                            {
                                string message = resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                                    ? resp.Message
                                    : "Failed to permanently delete selected items.";

                                // Sends the error display to the UI thread. Restriction messages
                                // use the in-app dialog; any other failure uses a MessageBox.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (IsOwnerDeleteRestrictionMessage(message))
                                        ShowInformationalDeleteConfirm("Can't delete items", message);
                                    else
                                        MessageBox.Show(message, "Delete Items", MessageBoxButton.OK, MessageBoxImage.Warning);
                                });
                                break;
                            }

                            PasswordEntry deletedEntry = checkedEntries.FirstOrDefault(entry =>
                                entry != null &&
                                !entry.IsShared &&
                                string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));

                            if (deletedEntry != null)
                                ownedDeletedCount++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs after success, after the break, or after an exception, so the
                        // counters, checks and list are always brought back in line with what the
                        // server accepted.
                        if (ownedDeletedCount > 0)
                            AdjustOwnedTrashItemCount(-ownedDeletedCount);

                        InvalidateEntryCache();
                        ClearCheckedEntries();
                        await LoadEntriesAsync();
                    }

                    return;
                }

                // A single item outside trash goes through DeleteItemAsync, so the counter
                // adjustments further down do not apply to it.
                if (uuids.Count == 1)
                {
                    await DeleteItemAsync(uuids[0]);
                    return;
                }

                // Same per-item loop as the permanent delete, calling the soft-delete endpoint and
                // stopping at the first failure.
                int ownedMovedToTrashCount = 0;
                try
                {
                    foreach (string uuid in uuids)
                    {
                        var resp = await VaultApiCalls.VaultDeleteItemAsync(uuid);
                        if (resp == null || !resp.Success)
                        {
                            string message = resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                                ? resp.Message
                                : "Failed to delete selected items.";

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (IsOwnerDeleteRestrictionMessage(message))
                                    ShowInformationalDeleteConfirm("Delete items", message);
                                else
                                    MessageBox.Show(message, "Delete Items", MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                            break;
                        }

                        PasswordEntry deletedEntry = checkedEntries.FirstOrDefault(entry =>
                            entry != null &&
                            !entry.IsShared &&
                            string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));

                        if (deletedEntry != null)
                            ownedMovedToTrashCount++;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Owned items moved to trash leave the active count and join the trash count
                    // by the same amount. For example, 2 moved gives active -2 and trash +2.
                    if (ownedMovedToTrashCount > 0)
                    {
                        AdjustOwnedActiveItemCount(-ownedMovedToTrashCount);
                        AdjustOwnedTrashItemCount(ownedMovedToTrashCount);
                    }

                    InvalidateEntryCache();
                    ClearCheckedEntries();
                    await LoadEntriesAsync();
                }
            };

            IsDeleteConfirmOpen = true;
        }
        /// <summary>
        /// Returns without doing anything outside trash or with nothing checked. It reuses the
        /// delete dialog, relabelled, with the destructive styling turned off.
        /// </summary>
        public void RestoreCheckedEntries()
        {
            var checkedEntries = _allEntries
                .Where(entry => entry != null && entry.IsChecked && !string.IsNullOrWhiteSpace(entry.Uuid))
                .ToList();

            if (checkedEntries.Count == 0 || !IsTrashSelected) return;

            _homeViewModel?.HideOverlay();
            ResetDeleteConfirmUi();

            DeleteConfirmTitle = checkedEntries.Count == 1 ? "Restore this item" : "Restore selected items";
            DeleteConfirmMessage = checkedEntries.Count == 1
                ? "Are you sure you want to restore this item? This action cannot be undone."
                : "Are you sure you want to restore these items? This action cannot be undone.";
            DeleteConfirmConfirmButtonText = "Restore";
            DeleteConfirmProcessingButtonText = "Restoring...";
            IsDeleteConfirmDestructive = false;

            _pendingDeleteConfirm = async () =>
            {
                var uuids = checkedEntries
                    .Select(entry => entry.Uuid)
                    .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (uuids.Count == 0) return;

                // Items are restored one at a time and the loop stops at the first failure. Only
                // non-shared successes are counted.
                int ownedRestoredCount = 0;
                try
                {
                    foreach (string uuid in uuids)
                    {
                        var resp = await VaultApiCalls.VaultRestoreItemAsync(uuid);
                        if (resp == null || !resp.Success)
                        {
                            string message = resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                                ? resp.Message
                                : "Failed to restore selected items.";

                            Application.Current.Dispatcher.Invoke(() =>
                                MessageBox.Show(message, "Restore Items", MessageBoxButton.OK, MessageBoxImage.Warning));
                            break;
                        }

                        PasswordEntry restoredEntry = checkedEntries.FirstOrDefault(entry =>
                            entry != null &&
                            !entry.IsShared &&
                            string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));

                        if (restoredEntry != null)
                            ownedRestoredCount++;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The reverse of moving to trash: owned restored items leave the trash count
                    // and are added back to the active count.
                    if (ownedRestoredCount > 0)
                    {
                        AdjustOwnedTrashItemCount(-ownedRestoredCount);
                        AdjustOwnedActiveItemCount(ownedRestoredCount);
                    }

                    InvalidateEntryCache();
                    ClearCheckedEntries();
                    await LoadEntriesAsync();
                }
            };

            IsDeleteConfirmOpen = true;
        }
        /// <summary>
        /// Folders are offered lazily and exclude the current folder. When no folder is selected
        /// the compared uuid is null, so only folders whose Uuid is null are excluded.
        /// </summary>
        public void MoveCheckedEntries()
        {
            var checkedEntries = _allEntries
                .Where(entry => entry != null && entry.IsChecked && !string.IsNullOrWhiteSpace(entry.Uuid))
                .ToList();

            string currentFolderUuid = SelectedFolder?.Uuid;
            IEnumerable<FolderDisplay> availableFolders = _folders
                .Where(f => f != null && !string.Equals(f.Uuid, currentFolderUuid, StringComparison.OrdinalIgnoreCase));

            if (checkedEntries.Count == 0 || IsTrashSelected)
                return;

            _homeViewModel?.ShowOverlay(new HomeStack.OverLayStack.VaultFolderMoveOverlayViewModel(
                _homeViewModel,
                availableFolders,
                async folderUuid =>
                {
                    // An empty folder uuid from the overlay means no folder, and is sent as null.
                    string targetFolderId = string.IsNullOrEmpty(folderUuid)
                        ? null
                        : folderUuid;

                    List<string> checkedEntryUuids = checkedEntries
                        .Select(selectedEntry => selectedEntry?.Uuid)
                        .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Both the source folders of the moved entries and the target folder are
                    // marked, so each view reloads from the server next time instead of showing
                    // cached contents.
                    MarkFolderEntriesForImmediateReload(
                        checkedEntries
                            .Select(selectedEntry => selectedEntry?.FolderId)
                            .Concat(new[] { targetFolderId }));

                    IsLoadingEntries = true;

                    // More than one item uses a single bulk call. On failure only the loading flag
                    // is cleared and the checks stay cleared.
                    if (checkedEntryUuids.Count > 1)
                    {
                        var bulkResp = await VaultApiCalls.VaultBulkMoveItemsAsync(checkedEntryUuids, targetFolderId);
                        if (bulkResp?.Success == true)
                        {
                            InvalidateEntryCache();
                            await LoadEntriesAsync();

                            // The detail drawer is closed only when the entry it shows was one of
                            // those moved.
                            if (SelectedEntry != null &&
                                checkedEntryUuids.Contains(SelectedEntry.Uuid, StringComparer.OrdinalIgnoreCase))
                            {
                                await CloseDetailDrawerForEntryIfOpenAsync(SelectedEntry.Uuid);
                            }
                        }
                        else
                        {
                            IsLoadingEntries = false;
                        }

                        return;
                    }

                    PasswordEntry entry = checkedEntries.FirstOrDefault(selectedEntry => selectedEntry != null && !string.IsNullOrWhiteSpace(selectedEntry.Uuid));
                    if (entry == null)
                    {
                        IsLoadingEntries = false;
                        return;
                    }

                    // A single move fetches the full item and sends it back unchanged apart from
                    // FolderId. The update request carries the name, fields, metadata and
                    // favourite flag, so they are copied from the fetched item, and a missing
                    // favourite flag is sent as "no".
                    var itemResp = await VaultApiCalls.VaultGetItemAsync(entry.Uuid);
                    if (itemResp?.Success != true || itemResp.Data == null)
                    {
                        IsLoadingEntries = false;
                        return;
                    }

                    VaultItem item = itemResp.Data;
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
                    if (resp?.Success == true)
                    {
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
                () =>
                {
                    ClearCheckedEntries();
                    IsLoadingEntries = true;
                }));
        }
        /// <summary>
        /// TotalCount and EntryCount both report the same backing value.
        /// </summary>
        public int TotalCount => _totalCount;
        public int EntryCount => _totalCount;
        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public int WeakCount
        {
            get => _weakCount;
            private set
            {
                _weakCount = value;
                NotifyOfPropertyChange(() => WeakCount);
            }
        }
        public int RiskyCount
        {
            get => _riskyCount;
            private set
            {
                _riskyCount = value;
                NotifyOfPropertyChange(() => RiskyCount);
            }
        }
        /// <summary>
        /// Each assignment refreshes the empty-state texts that depend on whether a search is
        /// active, then calls ApplyFilter.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);
                NotifyOfPropertyChange(() => HasSearchText);
                NotifyOfPropertyChange(() => EmptyStateTitle);
                NotifyOfPropertyChange(() => EmptyStateTitleBrush);
                NotifyOfPropertyChange(() => ShowEmptyStateDescription);
                NotifyOfPropertyChange(() => EmptyStateDescription);
                ApplyFilter();
            }
        }
    }
}
