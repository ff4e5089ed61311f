/*
 * Partial of the vault view model that keeps the entry list sorted, remembers sort order and
 * checked items for each list view, and tracks which cached entry lists must be reloaded. Every
 * per-view setting is stored under a string key from GetEntryCacheKey, which joins a per-user
 * scope with the current folder, shared view, trash or type selection, so switching views restores
 * that view's own state. Refresh paths use AreEntriesDifferent to compare entry lists, ShowEntries
 * to refill _allEntries and reapply checked state, and SyncSelectedEntryAfterCollectionRefresh to
 * point the selection at the matching new entry object. The rest handles navigation between
 * folders, trash, the generator and add mode, and the confirmation flows for emptying trash and
 * deleting folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {

        /// <summary>
        /// Reorders _filteredEntries in place by the active column and direction. Null entries sort
        /// as an empty string or DateTime.MinValue, so in an ascending LastUsed sort an entry with
        /// no LastUsedAt comes first.
        /// </summary>
        private void ApplyActiveSort()
        {
            // Nothing to do with no active column, and a list of zero or one entries is already in
            // order.
            if (_activeSortColumn == VaultSortColumn.None || _filteredEntries.Count <= 1)
                return;

            IEnumerable<PasswordEntry> sorted;
            switch (_activeSortColumn)
            {
                case VaultSortColumn.Title:
                    sorted = _isSortAscending
                        ? _filteredEntries.OrderBy(entry => entry?.SiteName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        : _filteredEntries.OrderByDescending(entry => entry?.SiteName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                    break;
                case VaultSortColumn.LastUsed:
                    sorted = _isSortAscending
                        ? _filteredEntries.OrderBy(entry => entry?.LastUsedAt ?? DateTime.MinValue)
                        : _filteredEntries.OrderByDescending(entry => entry?.LastUsedAt ?? DateTime.MinValue);
                    break;
                case VaultSortColumn.LastModified:
                    sorted = _isSortAscending
                        ? _filteredEntries.OrderBy(entry => entry?.UpdatedAt ?? DateTime.MinValue)
                        : _filteredEntries.OrderByDescending(entry => entry?.UpdatedAt ?? DateTime.MinValue);
                    break;
                case VaultSortColumn.CreatedAt:
                    sorted = _isSortAscending
                        ? _filteredEntries.OrderBy(entry => entry?.CreatedAt ?? DateTime.MinValue)
                        : _filteredEntries.OrderByDescending(entry => entry?.CreatedAt ?? DateTime.MinValue);
                    break;
                case VaultSortColumn.Folder:
                    sorted = _isSortAscending
                        ? _filteredEntries.OrderBy(entry => entry?.FolderName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        : _filteredEntries.OrderByDescending(entry => entry?.FolderName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                    break;
                // An unhandled column leaves the list untouched instead of replacing it with an
                // unsorted copy.
                default:
                    return;
            }

            ReplaceCollectionContents(_filteredEntries, sorted);
        }

        /// <summary>
        /// After the entry collections are rebuilt, repoints the selection at the new object with
        /// the same Uuid, matched case-insensitively. The filtered list is searched first and
        /// _allEntries second, so an entry hidden by the filter still stays selected.
        /// </summary>
        private void SyncSelectedEntryAfterCollectionRefresh(string selectedEntryUuid)
        {
            if (string.IsNullOrWhiteSpace(selectedEntryUuid))
                return;

            var refreshedEntry = _filteredEntries.FirstOrDefault(entry =>
                       entry != null && string.Equals(entry.Uuid, selectedEntryUuid, StringComparison.OrdinalIgnoreCase))
                   ?? _allEntries.FirstOrDefault(entry =>
                       entry != null && string.Equals(entry.Uuid, selectedEntryUuid, StringComparison.OrdinalIgnoreCase));

            if (refreshedEntry == null)
            {
                // An open detail drawer keeps its entry even when no match is found.
                if (_isDetailDrawerExplicitlyOpen &&
                    _selectedEntry != null &&
                    string.Equals(_selectedEntry.Uuid, selectedEntryUuid, StringComparison.OrdinalIgnoreCase))
                {
                    // Keep the currently open drawer alive while the selected item resolves its latest identity.
                    return;
                }

                // The flag is cleared so the SelectedEntry setter runs as a real deselection, then
                // set back to true. The method therefore expects to be called while
                // _isRefreshingEntryCollections is true.
                _isRefreshingEntryCollections = false;
                if (_selectedEntry != null &&
                    string.Equals(_selectedEntry.Uuid, selectedEntryUuid, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedEntry = null;
                }
                _isRefreshingEntryCollections = true;
                return;
            }

            // The same instance is already selected, so there is nothing to raise.
            if (ReferenceEquals(_selectedEntry, refreshedEntry))
                return;

            // The backing field is set directly, which skips the setter's side effects. Each
            // property that depends on the selection is then raised by hand, so any new
            // selection-dependent property must be added to this list.
            _selectedEntry = refreshedEntry;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => DetailInitial);
            NotifyOfPropertyChange(() => IsEntrySelected);
            NotifyOfPropertyChange(() => ShowDetail);
            NotifyOfPropertyChange(() => DetailColumnWidth);
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowEntryDrawer);
            NotifyOfPropertyChange(() => ShowActivityLogDrawer);
            NotifyOfPropertyChange(() => ShowPasswordHistoryDrawer);
            NotifyOfPropertyChange(() => ShowSecuredShareDrawer);
        }

        /// <summary>
        /// Gives the opacity of one sort arrow. If Title is sorted ascending, the Title up arrow is
        /// 1.0, the Title down arrow is 0.25, and the arrows of every other column are 0.45.
        /// </summary>
        private double GetSortOpacity(VaultSortColumn column, bool isAscendingArrow)
        {
            if (_activeSortColumn != column)
                return 0.45;

            return _isSortAscending == isAscendingArrow ? 1.0 : 0.25;
        }

        /// <summary>
        /// Raises the arrow opacity properties for the Title, LastUsed and Folder columns after the
        /// sort column or direction changes.
        /// </summary>
        private void NotifySortIndicatorChanges()
        {
            NotifyOfPropertyChange(() => TitleSortAscendingOpacity);
            NotifyOfPropertyChange(() => TitleSortDescendingOpacity);
            NotifyOfPropertyChange(() => LastUsedSortAscendingOpacity);
            NotifyOfPropertyChange(() => LastUsedSortDescendingOpacity);
            NotifyOfPropertyChange(() => FolderSortAscendingOpacity);
            NotifyOfPropertyChange(() => FolderSortDescendingOpacity);
        }

        /// <summary>
        /// Loads the saved sort for the current view key. With no saved sort it falls back to no
        /// column and ascending, then updates the arrows.
        /// </summary>
        private void RestoreSortStateForCurrentSelection()
        {
            if (_sortStateBySelection.TryGetValue(GetEntryCacheKey(), out VaultSortState state) && state != null)
            {
                _activeSortColumn = state.Column;
                _isSortAscending = state.IsAscending;
            }
            else
            {
                _activeSortColumn = VaultSortColumn.None;
                _isSortAscending = true;
            }

            NotifySortIndicatorChanges();
        }

        /// <summary>
        /// Saves the current column and direction under the current view key, overwriting any
        /// earlier value for that key.
        /// </summary>
        private void RememberSortStateForCurrentSelection()
        {
            var cacheKey = GetEntryCacheKey();
            if (string.IsNullOrWhiteSpace(cacheKey))
                return;

            _sortStateBySelection[cacheKey] = new VaultSortState
            {
                Column = _activeSortColumn,
                IsAscending = _isSortAscending
            };
        }

        /// <summary>
        /// Builds the per-user prefix of every cache key from the trimmed, lower-cased saved
        /// username. For example " Alice " gives "user:alice|", and a blank name gives
        /// "user:anonymous|".
        /// </summary>
        private string GetCurrentVaultCacheScope()
        {
            var ownerScope = (Obdavex.Properties.Settings.Default.Username ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ownerScope))
                return "user:anonymous|";

            return "user:" + ownerScope.ToLowerInvariant() + "|";
        }

        /// <summary>
        /// Order sets priority: a folder beats a shared folder, which beats the shared views, then
        /// trash, then a specific type, and "all" is the fallback. For example, user alice with
        /// folder f1 selected gives "user:alice|folder:f1" even if a type is also selected.
        /// </summary>
        private string GetEntryCacheKey()
        {
            string scope = GetCurrentVaultCacheScope();
            if (SelectedFolder != null && !string.IsNullOrWhiteSpace(SelectedFolder.Uuid))
                return scope + "folder:" + SelectedFolder.Uuid;
            if (SelectedSharedFolder != null && !string.IsNullOrWhiteSpace(SelectedSharedFolder.Uuid))
                return scope + "shared:" + SelectedSharedFolder.Uuid;
            if (_currentSharedView == SharedViewMode.SharedByMe) return scope + "sharedbyme";
            if (_currentSharedView == SharedViewMode.SharedOnMe) return scope + "sharedonme";
            if (_currentSharedView == SharedViewMode.SecureLinks) return scope + "securelinks";
            if (IsTrashSelected) return scope + "trash";
            if (SelectedType != null && !SelectedType.IsAll && !string.IsNullOrWhiteSpace(SelectedType.Uuid))
                return scope + "type:" + SelectedType.Uuid;
            return scope + "all";
        }

        /// <summary>
        /// Lets a caller compare a key captured earlier with the key for the selection as it is
        /// now, ignoring case.
        /// </summary>
        private bool IsCurrentSelectionKey(string cacheKey)
        {
            return string.Equals(GetEntryCacheKey(), cacheKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces _allEntries with the given entries, skipping nulls and treating a null sequence
        /// as empty. Each entry's checked flag is restored from the current view before ApplyFilter
        /// rebuilds the filtered list.
        /// </summary>
        private void ShowEntries(IEnumerable<PasswordEntry> entries)
        {
            _allEntries.Clear();
            foreach (var entry in entries ?? Enumerable.Empty<PasswordEntry>())
            {
                if (entry == null)
                    continue;

                ApplyCheckedState(entry);
                _allEntries.Add(entry);
            }

            ApplyFilter();
        }

        /// <summary>
        /// Records an entry's checked flag in the set for the current view, creating the set on
        /// first use. Uuids are compared case-insensitively, so the same entry is never stored
        /// twice in one view.
        /// </summary>
        internal void RememberCheckedState(PasswordEntry entry)
        {
            var cacheKey = GetEntryCacheKey();
            var entryUuid = entry?.Uuid;
            if (string.IsNullOrWhiteSpace(cacheKey) || string.IsNullOrWhiteSpace(entryUuid))
                return;

            if (!_checkedEntryUuidsBySelection.TryGetValue(cacheKey, out HashSet<string> checkedUuids))
            {
                checkedUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _checkedEntryUuidsBySelection[cacheKey] = checkedUuids;
            }

            if (entry.IsChecked)
            {
                checkedUuids.Add(entryUuid);
            }
            else
            {
                checkedUuids.Remove(entryUuid);
            }
        }

        /// <summary>
        /// Restores an entry's checked flag for the current view. If the view has no set yet, the
        /// entry is unchecked.
        /// </summary>
        private void ApplyCheckedState(PasswordEntry entry)
        {
            var cacheKey = GetEntryCacheKey();
            var entryUuid = entry?.Uuid;
            if (string.IsNullOrWhiteSpace(cacheKey) || string.IsNullOrWhiteSpace(entryUuid))
                return;

            if (!_checkedEntryUuidsBySelection.TryGetValue(cacheKey, out HashSet<string> checkedUuids))
            {
                entry.IsChecked = false;
                return;
            }

            entry.IsChecked = checkedUuids.Contains(entryUuid);
        }

        /// <summary>
        /// Compares two entry lists position by position, so the same entries in a different order
        /// count as different. Uuid and FolderId ignore case, the other text fields are ordinal,
        /// and fields that are not compared here, such as CreatedAt or IsChecked, never make the
        /// lists differ.
        /// </summary>
        private static bool AreEntriesDifferent(IList<PasswordEntry> oldEntries, IList<PasswordEntry> newEntries)
        {
            if (oldEntries == null && newEntries == null)
                return false;

            if (oldEntries == null || newEntries == null)
                return true;

            if (oldEntries.Count != newEntries.Count)
                return true;

            for (int i = 0; i < oldEntries.Count; i++)
            {
                var oldEntry = oldEntries[i];
                var newEntry = newEntries[i];

                if (oldEntry == null && newEntry == null)
                    continue;

                if (oldEntry == null || newEntry == null)
                    return true;

                if (!string.Equals(oldEntry.Uuid, newEntry.Uuid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(oldEntry.SiteName, newEntry.SiteName, StringComparison.Ordinal) ||
                    !string.Equals(oldEntry.Username, newEntry.Username, StringComparison.Ordinal) ||
                    !string.Equals(oldEntry.Password, newEntry.Password, StringComparison.Ordinal) ||
                    !string.Equals(oldEntry.Url, newEntry.Url, StringComparison.Ordinal) ||
                    !string.Equals(oldEntry.Notes, newEntry.Notes, StringComparison.Ordinal) ||
                    !HaveSameDetailFields(oldEntry.Fields, newEntry.Fields) ||
                    !HaveSameCustomFields(oldEntry.CustomFields, newEntry.CustomFields) ||
                    !string.Equals(oldEntry.FolderId, newEntry.FolderId, StringComparison.OrdinalIgnoreCase) ||
                    oldEntry.UpdatedAt != newEntry.UpdatedAt ||
                    oldEntry.LastUsedAt != newEntry.LastUsedAt)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two detail-field lists match when they are the same reference (including both null), or
        /// when they are the same length and each row matches by Label and Value, ordinally. A null
        /// row only matches a null row at the same index.
        /// </summary>
        private static bool HaveSameDetailFields(
            IList<PasswordVaultDetailFieldRow> left,
            IList<PasswordVaultDetailFieldRow> right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null || left.Count != right.Count)
                return false;

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] == null || right[i] == null)
                {
                    if (!ReferenceEquals(left[i], right[i]))
                        return false;
                    continue;
                }

                if (!string.Equals(left[i].Label, right[i].Label, StringComparison.Ordinal) ||
                    !string.Equals(left[i].Value, right[i].Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rules as HaveSameDetailFields, and FieldType must also match for each row.
        /// </summary>
        private static bool HaveSameCustomFields(
            IList<PasswordVaultFieldRow> left,
            IList<PasswordVaultFieldRow> right)
        {
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null || left.Count != right.Count)
                return false;

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] == null || right[i] == null)
                {
                    if (!ReferenceEquals(left[i], right[i]))
                        return false;
                    continue;
                }

                if (!string.Equals(left[i].Label, right[i].Label, StringComparison.Ordinal) ||
                    !string.Equals(left[i].Value, right[i].Value, StringComparison.Ordinal) ||
                    !string.Equals(left[i].FieldType, right[i].FieldType, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drops every cached entry list and decrypted or detailed entry, along with the
        /// activity-log cache, then starts warming the trash cache again. The warmup is started,
        /// not awaited.
        /// </summary>
        private void InvalidateEntryCache()
        {
            _entryCache.Clear();
            _forceLoadingEntryKeys.Clear();
            _decryptedEntryCache.Clear();
            _detailedEntryCache.Clear();
            InvalidateActivityLogCache();
            WarmupTrashCacheAsync();
        }

        /// <summary>
        /// Removes the three shared view lists of the current user from the cache and flags them
        /// for a forced load, so the next visit to them fetches fresh data.
        /// </summary>
        private void MarkSharedViewsForImmediateReload()
        {
            var scope = GetCurrentVaultCacheScope();
            string[] sharedKeys =
            {
                scope + "sharedbyme",
                scope + "sharedonme",
                scope + "securelinks"
            };

            foreach (var key in sharedKeys)
            {
                _entryCache.Remove(key);
                _forceLoadingEntryKeys.Add(key);
            }
        }

        /// <summary>
        /// Must produce the same string as the folder branch of GetEntryCacheKey, or the removals
        /// below will miss the cached list. It returns null for a blank folder uuid.
        /// </summary>
        private static string GetFolderEntryCacheKey(string folderUuid)
        {
            var ownerScope = (Obdavex.Properties.Settings.Default.Username ?? string.Empty).Trim();
            var scopePrefix = string.IsNullOrWhiteSpace(ownerScope)
                ? "user:anonymous|"
                : "user:" + ownerScope.ToLowerInvariant() + "|";

            if (string.IsNullOrWhiteSpace(folderUuid))
                return null;

            return scopePrefix + "folder:" + folderUuid;
        }

        /// <summary>
        /// Null or blank uuids are skipped, and duplicates that differ only by case are handled
        /// once.
        /// </summary>
        private void MarkFolderEntriesForImmediateReload(IEnumerable<string> folderUuids)
        {
            if (folderUuids == null)
                return;

            foreach (var folderUuid in folderUuids
                         .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var cacheKey = GetFolderEntryCacheKey(folderUuid);
                if (string.IsNullOrWhiteSpace(cacheKey))
                    continue;

                _entryCache.Remove(cacheKey);
                _forceLoadingEntryKeys.Add(cacheKey);
            }
        }

        /// <summary>
        /// RiskyCount includes the weak entries. Passwords of length 0, 8 and 12 give WeakCount 1
        /// and RiskyCount 2.
        /// </summary>
        private void RefreshStats()
        {
            WeakCount = _allEntries.Count(e => GetStrength(e.Password) == "Weak");
            RiskyCount = _allEntries.Count(e => GetStrength(e.Password) == "Weak" || GetStrength(e.Password) == "Fair");
        }

        /// <summary>
        /// Rates a password by length alone: under 6 or empty is Weak, 6 to 9 is Fair, 10 to 13 is
        /// Good, and 14 or more is Strong. For example, a 9-character password is Fair.
        /// </summary>
        private static string GetStrength(string pw)
        {
            if (string.IsNullOrEmpty(pw)) return "Weak";
            int len = pw.Length;
            if (len < 6) return "Weak";
            if (len < 10) return "Fair";
            if (len < 14) return "Good";
            return "Strong";
        }

        // ── Edit helpers ──────────────────────────────────────────────────────────

        private void LoadEntryIntoEdit(PasswordEntry e)
        {
            // Copies the five core text fields into the editor, then rebuilds the editor's field
            // collections.
            EditSiteName = e.SiteName;
            EditUsername = e.Username;
            EditPassword = e.Password;
            EditUrl = e.Url;
            EditNotes = e.Notes;
            PopulateEditorCollectionsFromCurrentFields();
        }

        private void ClearEditFields()
        {
            // Validation state is reset before the fields are blanked.
            ResetEntrySaveValidationState();
            EditSiteName = string.Empty;
            EditUsername = string.Empty;
            EditPassword = string.Empty;
            EditUrl = string.Empty;
            EditNotes = string.Empty;
            EditTwoFactorSecret = string.Empty;
            EditSecondaryValue = string.Empty;
            EditTertiaryValue = string.Empty;
            EditQuaternaryValue = string.Empty;
            EditQuinaryValue = string.Empty;
            EditReminderDate = string.Empty;
            SelectedAttachmentImagePath = string.Empty;
            IsAttachmentImageDragOver = false;
            // Rebuilds the editor's field collections after the fields are cleared.
            PopulateEditorCollectionsFromCurrentFields();
        }

        public void SelectCategory(string category)
        {
        }

        /// <summary>
        /// Clears every list selection so no folder, shared view, trash or type stays active while
        /// the generator list is shown.
        /// </summary>
        public void OpenPasswordGenerator()
        {
            SetPasswordGeneratorListOpen(true);
            // The field is set directly and SelectedType is raised by hand, which skips the
            // setter's own logic.
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            SelectedFolder = null;
            SelectedSharedFolder = null;
            CurrentSharedView = SharedViewMode.None;
            IsTrashSelected = false;
            CloseItemMenu();
            CloseFolderMenu();
            CloseAddMenu();
            ResetEntryListState();
            IsAddMode = false;
            ClearEditFields();
        }

        /// <summary>
        /// Clears the other selections and sets IsTrashSelected, so GetEntryCacheKey resolves to
        /// the trash key before the load starts.
        /// </summary>
        public void OpenTrash()
        {
            SetPasswordGeneratorListOpen(false);
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            SelectedFolder = null;
            SelectedSharedFolder = null;
            CurrentSharedView = SharedViewMode.None;
            CurrentCategoryTitle = "Trash bin";
            IsTrashSelected = true;
            CloseItemMenu();
            CloseFolderMenu();
            CloseAddMenu();
            ResetEntryListState();
            IsAddMode = false;
            ClearEditFields();
            // Starts the trash load without awaiting it.
            LoadEntriesAsync();
        }

        public void EmptyTrash()
        {
            // Keep this action as a direct "OK" prompt when there are no items.
            if (_allEntries.Count == 0)
            {
                _homeViewModel?.HideOverlay();
                ResetDeleteConfirmUi();
                DeleteConfirmTitle = "Trash bin is empty";
                DeleteConfirmMessage = "There are no items in Trash bin to delete.";
                ShowDeleteConfirmCancelButton = false;
                DeleteConfirmConfirmButtonText = "OK";
                IsDeleteConfirmDestructive = false;
                IsDeleteConfirmInformational = true;
                // A no-op action, so the OK button just closes the prompt.
                _pendingDeleteConfirm = () => Task.CompletedTask;
                IsDeleteConfirmOpen = true;
                return;
            }

            ResetDeleteConfirmUi();
            DeleteConfirmTitle = "Clear Trash bin?";
            DeleteConfirmMessage = "Are you sure you want to delete all the items? This action cannot be undone.";
            // Work runs only after the user confirms. It snapshots the trash entries that have a
            // Uuid, so later changes to _allEntries don't affect the loop.
            _pendingDeleteConfirm = async () =>
            {
                var trashEntries = _allEntries.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Uuid)).ToList();
                int ownedDeletedCount = 0;

                // Items are deleted one request at a time, and the loop stops at the first
                // failure.
                foreach (var entry in trashEntries)
                {
                    var resp = await VaultApiCalls.VaultDeleteItemPermanentAsync(entry.Uuid);
                    if (resp == null || !resp.Success)
                    {
                        var msg = resp != null && !string.IsNullOrWhiteSpace(resp.Message)
                            ? resp.Message
                            : "Failed to empty trash.";
                        // The warning is shown through the dispatcher so it appears on the UI
                        // thread.
                        Application.Current.Dispatcher.Invoke(() =>
                            MessageBox.Show(msg, "Trash bin", MessageBoxButton.OK, MessageBoxImage.Warning));
                        break;
                    }

                    // Only items not shared with the user count toward the owned trash total.
                    if (!entry.IsShared)
                        ownedDeletedCount++;
                }

                // The count is lowered only by the items actually deleted before any failure.
                if (ownedDeletedCount > 0)
                    AdjustOwnedTrashItemCount(-ownedDeletedCount);

                // The cache is cleared and the list reloaded even after a partial failure, so the
                // list matches the server.
                InvalidateEntryCache();
                await LoadEntriesAsync();
            };
            IsDeleteConfirmOpen = true;
        }

        public void ToggleSelectMode()
        {
        }

        public void OpenSettings()
        {
        }

        /// <summary>
        /// Refreshes creation access with force before checking the folder limit, so the check uses
        /// current data. The create overlay opens only when the limit handler does not act.
        /// </summary>
        public async void CreateFolder()
        {
            await RefreshFamilyVaultCreationAccessAsync(force: true);
            if (TryHandleFolderCreationLimitReached())
                return;

            _homeViewModel?.ShowOverlay(new VaultFolderCreateOverlayViewModel(_homeViewModel, this));
        }

        /// <summary>
        /// Folder and editor-folder uuids are captured before the reload because LoadFoldersAsync
        /// repopulates _folders. Both selections are then found again by uuid among the new
        /// objects.
        /// </summary>
        public async Task RefreshFoldersAfterCreationAsync(string createdFolderUuid, string createdFolderName)
        {
            string selectedFolderUuid = _selectedFolder?.Uuid;
            string selectedEditorFolderUuid = _selectedFolderForEditor?.Uuid;

            await LoadFoldersAsync(includeReceivedSharedFolders: true);

            if (!string.IsNullOrWhiteSpace(selectedFolderUuid))
            {
                // If the folder no longer exists, the selection becomes null.
                SelectedFolder = _folders.FirstOrDefault(f =>
                    string.Equals(f.Uuid, selectedFolderUuid, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(selectedEditorFolderUuid))
            {
                SelectedFolderForEditor = _folders.FirstOrDefault(f =>
                    string.Equals(f.Uuid, selectedEditorFolderUuid, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // With no earlier editor folder, the editor selection is cleared.
                SelectedFolderForEditor = null;
            }
        }

        /// <summary>
        /// Same reselection as after creation, except that an empty editor selection is left as it
        /// is.
        /// </summary>
        public async Task RefreshFoldersAfterRenameAsync(string folderUuid, string updatedFolderName)
        {
            string selectedFolderUuid = _selectedFolder?.Uuid;
            string selectedEditorFolderUuid = _selectedFolderForEditor?.Uuid;

            await LoadFoldersAsync(includeReceivedSharedFolders: true);

            if (!string.IsNullOrWhiteSpace(selectedFolderUuid))
            {
                SelectedFolder = _folders.FirstOrDefault(f =>
                    string.Equals(f.Uuid, selectedFolderUuid, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(selectedEditorFolderUuid))
            {
                SelectedFolderForEditor = _folders.FirstOrDefault(f =>
                    string.Equals(f.Uuid, selectedEditorFolderUuid, StringComparison.OrdinalIgnoreCase));
            }

            // Updates the header only when the renamed folder is the one being shown.
            if (SelectedFolder != null && string.Equals(SelectedFolder.Uuid, folderUuid, StringComparison.OrdinalIgnoreCase))
                CurrentCategoryTitle = updatedFolderName;
        }

        /// <summary>
        /// Reuses the create overlay, filled with the folder's current values so it edits that
        /// folder.
        /// </summary>
        public void RenameFolder(FolderDisplay folder)
        {
            if (folder == null || string.IsNullOrEmpty(folder.Uuid)) return;
            _homeViewModel?.ShowOverlay(new VaultFolderCreateOverlayViewModel(_homeViewModel, this,
                folderUuid: folder.Uuid,
                folderName: folder.Name,
                folderIcon: folder.Icon,
                folderColor: folder.Color,
                folderSortOrder: folder.SortOrder,
                parentFolderId: folder.ParentFolderId,
                folderStatus: folder.Status));
        }

        public void DeleteFolder(FolderDisplay folder)
        {
            if (folder == null || string.IsNullOrEmpty(folder.Uuid)) return;
            // Any open overlay is hidden before the confirmation prompt opens.
            _homeViewModel?.HideOverlay();
            ResetDeleteConfirmUi();
            DeleteConfirmTitle = "Delete this folder";
            DeleteConfirmMessage = "Are you sure you want to delete \"" + folder.Name + "\"?\nItems inside the folder will not be deleted.";
            // Runs only after the user confirms.
            _pendingDeleteConfirm = async () =>
            {
                try
                {
                    var resp = await VaultApiCalls.VaultDeleteFolderAsync(folder.Uuid);
                    if (resp?.Success == true)
                    {
                        // The local list is updated only after the server reports success.
                        _folders.Remove(folder);
                        NotifyOfPropertyChange(() => HasFolders);
                        // If the deleted folder was being shown, the view moves to the first item
                        // type so the list doesn't stay on a folder that is gone.
                        if (SelectedFolder != null && string.Equals(SelectedFolder.Uuid, folder.Uuid, StringComparison.OrdinalIgnoreCase))
                        {
                            SelectedFolder = null;
                            var all = ItemTypes?.FirstOrDefault();
                            if (all != null) OpenType(all);
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore folder delete failures in UI.
                }
            };
            IsDeleteConfirmOpen = true;
        }

        /// <summary>
        /// Editing reuses add mode. With no selection the editor keeps whatever values it already
        /// holds.
        /// </summary>
        public void EditEntry()
        {
            if (SelectedEntry != null) LoadEntryIntoEdit(SelectedEntry);
            IsAddMode = true;
        }

        public void ShareEntry()
        {
        }

        /// <summary>
        /// Shared folders take their own path, which sets SelectedSharedFolder instead of
        /// SelectedFolder.
        /// </summary>
        public void OpenFolder(FolderDisplay folder)
        {
            if (folder == null) return;

            if (folder.IsSharedFolder)
            {
                OpenSharedFolder(folder);
                return;
            }

            // Other selections are cleared before SelectedFolder is set, so GetEntryCacheKey
            // resolves to this folder's key.
            SetPasswordGeneratorListOpen(false);
            IsTrashSelected = false;
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            SelectedSharedFolder = null;
            CurrentSharedView = SharedViewMode.None;
            SelectedFolder = folder;
            CurrentCategoryTitle = folder.Name;
            ResetEntryListState();
            // The selected entry is cleared through the field, with only these two properties
            // raised.
            _selectedEntry = null;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            IsAddMode = false;
            ClearEditFields();
            // Starts the folder's entry load without awaiting it.
            LoadEntriesAsync();
        }

        /// <summary>
        /// Mirrors OpenFolder, but sets SelectedSharedFolder so the key takes the "shared:" form.
        /// </summary>
        public void OpenSharedFolder(FolderDisplay folder)
        {
            if (folder == null) return;
            SetPasswordGeneratorListOpen(false);
            IsTrashSelected = false;
            _selectedType = null;
            UpdateTypeSelectionStates();
            NotifyOfPropertyChange(() => SelectedType);
            SelectedFolder = null;
            CurrentSharedView = SharedViewMode.None;
            SelectedSharedFolder = folder;
            CurrentCategoryTitle = folder.Name;
            ResetEntryListState();
            _selectedEntry = null;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            IsAddMode = false;
            ClearEditFields();
            LoadEntriesAsync();
        }

        /// <summary>
        /// Clears the selected entry and the editor, hides the password field and sets the header
        /// before the add drawer opens.
        /// </summary>
        public void StartAddNew()
        {
            _selectedEntry = null;
            NotifyOfPropertyChange(() => SelectedEntry);
            NotifyOfPropertyChange(() => IsEntrySelected);
            ClearEditFields();
            IsPasswordVisible = false;
            IsAddMode = true;
            CurrentCategoryTitle = "Add Item";
            OpenAddPassword();
        }
    }
}
