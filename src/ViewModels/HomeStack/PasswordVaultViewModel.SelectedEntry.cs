/*
 * Holds the partial of the vault view model that decides which entry is open in the detail drawer,
 * keeps that entry's detail fields current, and backs the empty-state, share-panel and secure-link
 * expiry bindings. Selecting an entry flips drawer and panel state, stamps the entry as just used,
 * and starts background work: a server touch, a deferred apply of any cached detailed copy, a
 * detail fetch or history load, and an activity log call. Detail fetches go through
 * TryBeginDetailFetch and CompleteDetailFetch, which skip up-to-date cached copies and stop a
 * second fetch for the same UUID while one is running. Results are merged in place by
 * ApplyRefreshedEntry into the detailed-entry cache, the bound collections and the selected
 * object. The stale-UUID set, the detailed-entry cache and the in-flight set are shared with
 * background continuations and are read or written only under their own locks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ReactiveUI;
using Caliburn.Micro;
using Microsoft.Win32;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using WinForms = System.Windows.Forms;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Whitespace-only search text counts as no search, so "  " gives false and the empty state
        /// reads as an unfiltered view.
        /// </summary>
        public bool HasSearchText => !string.IsNullOrWhiteSpace(_searchText);

        /// <summary>
        /// The trash wording is used only when Trash is selected and no search is active; any
        /// search, even in Trash, falls back to the generic title.
        /// </summary>
        public string EmptyStateTitle => (IsTrashSelected && !HasSearchText) ? "No items in Trash" : "No items found";
        /// <summary>
        /// Builds a new brush on each read, picking the light grey only for the same
        /// Trash-without-search case as the title, otherwise black.
        /// </summary>
        public System.Windows.Media.Brush EmptyStateTitleBrush => (IsTrashSelected && !HasSearchText) ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DBDBDB")) : System.Windows.Media.Brushes.Black;
        /// <summary>
        /// False only in Trash with no search, so the Trash empty state shows just its title.
        /// </summary>
        public bool ShowEmptyStateDescription => !IsTrashSelected || HasSearchText;

        /// <summary>
        /// Picks the hint according to whether a search is active, so a search-driven empty list
        /// suggests clearing the search first.
        /// </summary>
        public string EmptyStateDescription => HasSearchText
            ? "Clear the search or try another category."
            : "Try another category or add a new vault item.";

        /// <summary>
        /// The setter ignores repeated values, so bindings are notified only on a real change.
        /// </summary>
        public bool IsSelectedEntryDetailLoading
        {
            get => _isSelectedEntryDetailLoading;
            set
            {
                if (_isSelectedEntryDetailLoading == value) return;
                _isSelectedEntryDetailLoading = value;
                NotifyOfPropertyChange(() => IsSelectedEntryDetailLoading);
            }
        }

        /// <summary>
        /// Setting a non-null entry opens the detail drawer and starts detail loading; setting null
        /// closes the drawer and its side panels.
        /// </summary>
        public PasswordEntry SelectedEntry
        {
            get => _selectedEntry;
            set
            {
                // A null pushed in while _isRefreshingEntryCollections is set is ignored when an
                // entry is already selected, so the current selection survives a collection
                // refresh.
                if (value == null && _isRefreshingEntryCollections && _selectedEntry != null)
                    return;

                // Raised for the whole setter and cleared in the finally block, so it goes back to
                // false even if a step throws.
                _isSettingSelectedEntry = true;
                try
                {
                    // Clearing the selection closes the drawer and all three side panels before
                    // the new value is stored.
                    if (value == null)
                    {
                        _isDetailDrawerExplicitlyOpen = false;
                        IsSelectedEntryDetailLoading = false;
                        NotifyOfPropertyChange(() => IsDetailDrawerExplicitlyOpen);
                        NotifyOfPropertyChange(() => ShowDetailOverlay);
                        NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
                        IsActivityLogOpen = false;
                        IsPasswordHistoryOpen = false;
                        IsSecuredShareOpen = false;
                    }

                    // The cache lookup runs before _selectedEntry changes, so the loading flag
                    // below can be computed from it.
                    var selected = value;
                    PasswordEntry cachedDetailedEntry = null;
                    if (value != null && !string.IsNullOrWhiteSpace(value.Uuid))
                        cachedDetailedEntry = FindCachedDetailedEntry(value.Uuid);

                    // The spinner shows only when nothing has full detail yet: an entry with no
                    // cached copy and an empty Fields list gives true, while a cache hit or an
                    // entry that already has fields gives false.
                    IsSelectedEntryDetailLoading = selected != null
                        && cachedDetailedEntry == null
                        && !HasLoadedDetailFields(selected);
                    // The value is stored first and the dependent properties are notified
                    // afterwards, so each binding reads the new selection.
                    _selectedEntry = selected;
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
                    NotifyOfPropertyChange(() => ShowAttachmentSection);
                    // Stamps the row as used at the current local time in every collection and
                    // cache that holds it, before the server knows about the access.
                    if (selected != null)
                        ApplyEntryLastUsedState(selected.Uuid, DateTime.Now, "Just now");
                    // Called for null as well, so the detail collections follow a cleared
                    // selection too.
                    PopulateDetailCollections(selected);

                    if (selected != null)
                    {
                        // Each open gets a new version number; the deferred cached-detail apply
                        // compares it later and drops its work if another entry was opened
                        // meanwhile.
                        var openVersion = ++_selectedEntryOpenVersion;
                        // The drawer is marked as explicitly open and add mode is left, so the
                        // detail view rather than the editor is shown for the new selection.
                        _isDetailDrawerExplicitlyOpen = true;
                        NotifyOfPropertyChange(() => IsDetailDrawerExplicitlyOpen);
                        NotifyOfPropertyChange(() => ShowDetailOverlay);
                        NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
                        IsAddMode = false;
                        IsPasswordVisible = false;
                        _homeViewModel?.OpenVaultAddPanel();
                        // Fire-and-forget: this task catches every exception itself, so a failed
                        // access update never reaches the UI.
                        _ = TriggerBackgroundLastAccessUpdateAsync(selected.Uuid);

                        // A cached detailed copy is not applied at once;
                        // ApplyCachedDetailAfterOpenAsync applies it after a short delay at
                        // background priority so the drawer can open first.
                        if (cachedDetailedEntry != null)
                        {
                            _ = ApplyCachedDetailAfterOpenAsync(selected, cachedDetailedEntry, openVersion);
                        }

                        // With the activity log or password history open, only the history is
                        // loaded here. Otherwise a server refresh starts when there is no cached
                        // copy or its SourceUpdatedAt differs, e.g. cache "t1" against row "t2",
                        // compared ordinally with null taken as empty.
                        if (IsActivityLogOpen || IsPasswordHistoryOpen)
                            LoadPasswordHistoryForEntry(selected);
                        else if (cachedDetailedEntry == null
                            || !string.Equals(cachedDetailedEntry.SourceUpdatedAt ?? string.Empty,
                                              selected.SourceUpdatedAt ?? string.Empty,
                                              StringComparison.Ordinal))
                        {
                            _ = RefreshSelectedEntryDetailsAsync(selected);
                        }

                        // Logs a view event with the item's type and name, using "Unknown" when
                        // either is null; the task is not awaited.
                        _ = LogVaultActivityAndNotifyAsync(new VaultLogActivityRequest
                        {
                            Event = "vault_item_viewed",
                            Description = "Vault item viewed: " + selected.SiteName,
                            Properties = new Dictionary<string, string>
                            {
                                { "item_type", selected.TypeName ?? "Unknown" },
                                { "item_name", selected.SiteName ?? "Unknown" }
                            },
                            Category = "vault",
                            Severity = "info",
                            LoggableType = "VaultItem",
                            LoggableId = selected.Uuid
                        });
                    }
                    else if (!_isAddMode)
                    {
                        // A null selection closes the add panel only when add mode is off, so an
                        // open add form stays visible.
                        _homeViewModel?.CloseVaultAddPanel();
                    }
                }
                finally
                {
                    _isSettingSelectedEntry = false;
                }
            }
        }

        /// <summary>
        /// Stamps LastUsedAt and its display text on every object carrying this UUID, matched
        /// case-insensitively, then re-sorts if the list is sorted by last use.
        /// </summary>
        private void ApplyEntryLastUsedState(string entryUuid, DateTime lastUsedAt, string lastUsedDisplay)
        {
            if (string.IsNullOrWhiteSpace(entryUuid))
                return;

            // Tracks which objects were already handled, so an object reached through more than
            // one collection is stamped and notified once.
            var updatedEntries = new HashSet<PasswordEntry>();

            // A null candidate, a UUID mismatch, or an object already in the set is skipped.
            void Apply(PasswordEntry candidate)
            {
                if (candidate == null
                    || !string.Equals(candidate.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)
                    || !updatedEntries.Add(candidate))
                    return;

                candidate.LastUsedAt = lastUsedAt;
                candidate.LastUsedDisplay = lastUsedDisplay ?? "Just now";
                // Only LastUsed is announced, so row bindings on that property refresh.
                candidate.NotifyOfPropertyChange(() => candidate.LastUsed);
            }

            // Only the first match in each collection is looked up, and the selected entry is
            // handled as well.
            Apply(_selectedEntry);
            Apply(_allEntries.FirstOrDefault(candidate =>
                candidate != null && string.Equals(candidate.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)));
            Apply(_filteredEntries.FirstOrDefault(candidate =>
                candidate != null && string.Equals(candidate.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)));
            Apply(_dashboardAllEntries.FirstOrDefault(candidate =>
                candidate != null && string.Equals(candidate.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)));

            // The detailed-entry cache is read under its lock, matching the other readers and
            // writers of that dictionary.
            lock (_detailedEntryCache)
            {
                if (_detailedEntryCache.TryGetValue(entryUuid, out var cachedEntry) && cachedEntry != null)
                    Apply(cachedEntry);
            }

            // The re-sort is queued at ContextIdle instead of run now, and the sort column is
            // checked again when it runs, so a change of sort in between cancels it.
            if (_activeSortColumn == VaultSortColumn.LastUsed && Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_activeSortColumn == VaultSortColumn.LastUsed)
                        ApplyActiveSort();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Fetches the item only for its side effect on the server; the response is discarded.
        /// </summary>
        private async Task TriggerBackgroundLastAccessUpdateAsync(string entryUuid)
        {
            // A blank UUID makes no call.
            if (string.IsNullOrWhiteSpace(entryUuid)) return;
            try
            {
                // This call triggers the server to update last_access_at
                await VaultApiCalls.VaultGetItemAsync(entryUuid).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Background tracking failure is non-critical
            }
        }

        /// <summary>
        /// True whenever any entry object is held, whether or not its detail fields have loaded.
        /// </summary>
        public bool IsEntrySelected => _selectedEntry != null;

        /// <summary>
        /// Add mode hides the detail view even while an entry stays selected.
        /// </summary>
        public bool ShowDetail => IsEntrySelected && !_isAddMode;

        /// <summary>
        /// The detail column is 420 wide when the detail view shows and 0 otherwise, so it takes no
        /// space when hidden.
        /// </summary>
        public System.Windows.GridLength DetailColumnWidth => ShowDetail
            ? new System.Windows.GridLength(420)
            : new System.Windows.GridLength(0);

        /// <summary>
        /// Pulls the full item from the server and merges it into every copy of the entry. With
        /// forceServerRefresh the cache is bypassed and the freshness check in TryBeginDetailFetch
        /// is skipped.
        /// </summary>
        private async Task RefreshSelectedEntryDetailsAsync(
            PasswordEntry entry,
            bool forceServerRefresh = false)
        {
            // A null entry or blank UUID does nothing, and in that case the in-flight set is never
            // touched.
            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid)) return;

            var entryUuid = entry.Uuid;
            // Captured before entry may be replaced below, so the freshness check uses the version
            // the caller held, not the cached one.
            var requestedSourceUpdatedAt = entry.SourceUpdatedAt;
            // A forced refresh ignores the cache entirely.
            var cachedDetailedEntry = forceServerRefresh ? null : FindCachedDetailedEntry(entryUuid);
            if (cachedDetailedEntry != null)
            {
                // A cached detailed copy that is a different object is applied right away on the
                // UI thread, so detail shows before the network answers.
                if (!ReferenceEquals(entry, cachedDetailedEntry))
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ApplyRefreshedEntry(entryUuid, cachedDetailedEntry);
                    });
                }

                // When the versions differ, the cached copy becomes the base. From here on, its
                // local-only state is the one carried over.
                if (!string.Equals(cachedDetailedEntry.SourceUpdatedAt ?? string.Empty,
                                   entry.SourceUpdatedAt ?? string.Empty,
                                   StringComparison.Ordinal))
                {
                    // From here the cached copy supplies the local fields carried onto the server
                    // result.
                    entry = cachedDetailedEntry;
                }
            }

            // Stops here when a matching fresh copy is cached or a fetch for this UUID is already
            // running; the finally below is reached only after this call has claimed the UUID.
            if (!TryBeginDetailFetch(entryUuid, requestedSourceUpdatedAt, forceServerRefresh))
                return;

            try
            {
                try
                {
                    // ConfigureAwait(false) lets the continuation run off the UI thread, which is
                    // why every later UI change goes through the dispatcher.
                    var detailResp = await VaultApiCalls.VaultGetItemAsync(entryUuid)
                        .ConfigureAwait(false);

                    // An unsuccessful or empty response leaves the current row as it is; the
                    // finally block still releases the UUID and clears the spinner.
                    if (detailResp?.Success != true || detailResp.Data == null)
                        return;

                    // Runs before MapEntry so the mapped entry keeps the recipient item key taken
                    // from the current entry.
                    PreserveRecipientItemKey(detailResp.Data, entry);
                    var refreshedEntry = MapEntry(detailResp.Data);
                    if (refreshedEntry == null)
                        return;

                    // Dates, the checked state and the open-menu state are local values, so they
                    // are copied from the current entry rather than from the server result.
                    refreshedEntry.CreatedAt = entry.CreatedAt;
                    refreshedEntry.UpdatedAt = entry.UpdatedAt;
                    refreshedEntry.IsChecked = entry.IsChecked;
                    refreshedEntry.IsMenuOpen = entry.IsMenuOpen;
                    // The later of the two last-used times wins, so a local "Just now" stamp is
                    // not overwritten by an older server value.
                    if (entry.LastUsedAt > refreshedEntry.LastUsedAt)
                    {
                        refreshedEntry.LastUsedAt = entry.LastUsedAt;
                        refreshedEntry.LastUsedDisplay = entry.LastUsedDisplay;
                    }

                    // The merge touches bound collections, so it is marshalled to the UI thread
                    // and awaited.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ApplyRefreshedEntry(entryUuid, refreshedEntry);
                    });
                }
                catch (Exception)
                {
                    // Keep the lightweight row visible when the detail endpoint fails.
                }
            }
            finally
            {
                // Releases the UUID even after a failure or early return, so later fetches for the
                // entry are not blocked.
                CompleteDetailFetch(entryUuid);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The spinner is cleared only if this entry is still the selection, so a slow
                    // fetch for an entry the user has left does not clear the spinner of the entry
                    // now open.
                    if (_selectedEntry != null
                        && string.Equals(_selectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    {
                        IsSelectedEntryDetailLoading = false;
                    }
                });
            }
        }

        /// <summary>
        /// Applies a cached detailed copy shortly after the drawer opens, unless the selection
        /// changed or already has its detail.
        /// </summary>
        private async Task ApplyCachedDetailAfterOpenAsync(
            PasswordEntry lightweightEntry,
            PasswordEntry cachedDetailedEntry,
            int openVersion)
        {
            if (lightweightEntry == null
                || cachedDetailedEntry == null
                || string.IsNullOrWhiteSpace(lightweightEntry.Uuid))
                return;

            try
            {
                // The 75 ms delay and Background priority let the opening drawer render before the
                // detail fields are filled.
                await Task.Delay(75).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Gives up if nothing is selected, a newer open happened (version mismatch),
                    // the selected UUID differs, or the selected object already has fields.
                    if (_selectedEntry == null
                        || openVersion != _selectedEntryOpenVersion
                        || !string.Equals(_selectedEntry.Uuid, lightweightEntry.Uuid, StringComparison.OrdinalIgnoreCase)
                        || HasLoadedDetailFields(_selectedEntry))
                        return;

                    // Exceptions here are swallowed, leaving the lightweight row as shown.
                    ApplyRefreshedEntry(lightweightEntry.Uuid, cachedDetailedEntry);
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
                // Cached detail is an optimization; the lightweight row must stay usable.
            }
        }

        /// <summary>
        /// Returns the most detailed copy available for editing, without changing the cache, the
        /// collections or the selection.
        /// </summary>
        private async Task<PasswordEntry> ResolveEntryForEditAsync(PasswordEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid))
                return entry;

            // Any cached copy with fields is returned at once with no server call.
            var cachedDetailedEntry = FindCachedDetailedEntry(entry.Uuid);
            if (cachedDetailedEntry != null)
                return cachedDetailedEntry;

            // Any failure below falls back to the entry passed in, so the caller always gets a
            // usable object.
            try
            {
                var detailResp = await VaultApiCalls.VaultGetItemAsync(entry.Uuid)
                    .ConfigureAwait(false);

                if (detailResp?.Success != true || detailResp.Data == null)
                    return entry;

                PreserveRecipientItemKey(detailResp.Data, entry);
                var refreshedEntry = MapEntry(detailResp.Data);
                if (refreshedEntry == null)
                    return entry;

                // Keeps local dates and UI state like the refresh path, but the server's last-used
                // value is kept as is.
                refreshedEntry.CreatedAt = entry.CreatedAt;
                refreshedEntry.UpdatedAt = entry.UpdatedAt;
                refreshedEntry.IsChecked = entry.IsChecked;
                refreshedEntry.IsMenuOpen = entry.IsMenuOpen;
                return refreshedEntry;
            }
            catch (Exception)
            {
                return entry;
            }
        }

        /// <summary>
        /// Merges a refreshed entry into every place that shows it; callers in this partial run it
        /// through the dispatcher because it changes bound objects.
        /// </summary>
        private void ApplyRefreshedEntry(string entryUuid, PasswordEntry refreshedEntry)
        {
            if (refreshedEntry == null || string.IsNullOrWhiteSpace(entryUuid))
                return;

            // Fresh data clears the stale mark, so FindCachedDetailedEntry and TryBeginDetailFetch
            // treat the cached copy as usable again.
            lock (_staleDetailEntryUuids)
            {
                _staleDetailEntryUuids.Remove(entryUuid);
            }

            // The refreshed object replaces whatever was cached for the UUID.
            lock (_detailedEntryCache)
            {
                _detailedEntryCache[entryUuid] = refreshedEntry;
            }

            // Matching rows are updated in place, so bound items keep their identity in every
            // list.
            UpdateEntryInObservableCollection(_allEntries, entryUuid, refreshedEntry);
            UpdateEntryInObservableCollection(_filteredEntries, entryUuid, refreshedEntry);
            UpdateEntryInObservableCollection(_dashboardAllEntries, entryUuid, refreshedEntry);

            // The selected object is updated in place too and its dependent properties are
            // re-announced.
            if (_selectedEntry != null
                && string.Equals(_selectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
            {
                _selectedEntry.UpdateFrom(refreshedEntry);
                NotifyOfPropertyChange(() => SelectedEntry);
                NotifyOfPropertyChange(() => DetailInitial);
                NotifyOfPropertyChange(() => IsEntrySelected);
                NotifyOfPropertyChange(() => ShowDetail);
                NotifyOfPropertyChange(() => DetailColumnWidth);
                NotifyOfPropertyChange(() => ShowAddDrawer);
                NotifyOfPropertyChange(() => ShowEntryDrawer);
                NotifyOfPropertyChange(() => ShowActivityLogDrawer);
                NotifyOfPropertyChange(() => ShowPasswordHistoryDrawer);
                PopulateDetailCollections(_selectedEntry);
                // In add mode the editor is reloaded from the refreshed entry so the form shows
                // the detailed fields.
                if (IsAddMode)
                    LoadEntryIntoEdit(_selectedEntry);
                // Detail has arrived for the selection, so the spinner stops.
                IsSelectedEntryDetailLoading = false;
            }
        }

        /// <summary>
        /// Looks for a copy of the entry that already has detail fields, in a fixed order: detailed
        /// cache, selected entry, all entries, filtered entries, then every list in _entryCache.
        /// Returns null for a blank UUID or a UUID marked stale.
        /// </summary>
        private PasswordEntry FindCachedDetailedEntry(string entryUuid)
        {
            if (string.IsNullOrWhiteSpace(entryUuid))
                return null;

            // A stale mark hides every copy, so the caller goes to the server.
            lock (_staleDetailEntryUuids)
            {
                if (_staleDetailEntryUuids.Contains(entryUuid))
                    return null;
            }

            // A cached object without fields is passed over, and the search moves on to the live
            // collections.
            lock (_detailedEntryCache)
            {
                if (_detailedEntryCache.TryGetValue(entryUuid, out var cachedEntry)
                    && HasLoadedDetailFields(cachedEntry))
                    return cachedEntry;
            }

            if (HasLoadedDetailFields(_selectedEntry)
                && string.Equals(_selectedEntry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                return _selectedEntry;

            var existing = _allEntries.FirstOrDefault(entry =>
                entry != null
                && string.Equals(entry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)
                && HasLoadedDetailFields(entry));
            if (existing != null)
                return existing;

            existing = _filteredEntries.FirstOrDefault(entry =>
                entry != null
                && string.Equals(entry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)
                && HasLoadedDetailFields(entry));
            if (existing != null)
                return existing;

            // Null lists in _entryCache are skipped, and the first matching object with fields
            // wins.
            foreach (var cachedEntries in _entryCache.Values.Where(list => list != null))
            {
                var cachedEntry = cachedEntries.FirstOrDefault(entry =>
                    entry != null
                    && string.Equals(entry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase)
                    && HasLoadedDetailFields(entry));
                if (cachedEntry != null)
                    return cachedEntry;
            }

            return null;
        }

        /// <summary>
        /// Detail counts as loaded only when Fields is non-null and non-empty; a null entry gives
        /// false.
        /// </summary>
        private static bool HasLoadedDetailFields(PasswordEntry entry)
        {
            return entry != null && entry.Fields != null && entry.Fields.Count > 0;
        }

        /// <summary>
        /// True only for a current-format item whose type defines at least one field and which
        /// carries at least one encrypted field.
        /// </summary>
        private static bool CanBuildDetailFieldsFromItem(VaultItem item)
        {
            return item != null
                && item.IsCurrentFormat
                && item.VaultItemType?.Fields != null
                && item.VaultItemType.Fields.Count > 0
                && item.EncryptedFields != null
                && item.EncryptedFields.Count > 0;
        }

        /// <summary>
        /// Claims the UUID for a detail fetch. It returns false for a blank UUID, for an unforced
        /// fetch when a non-stale cached copy with fields has the same SourceUpdatedAt, or when a
        /// fetch is already in flight.
        /// </summary>
        private bool TryBeginDetailFetch(string entryUuid, string sourceUpdatedAt, bool forceServerRefresh)
        {
            if (string.IsNullOrWhiteSpace(entryUuid)) return false;

            // Example: a cached copy at "t1" asked for "t1" returns false here, while "t2" falls
            // through to the in-flight check.
            if (!forceServerRefresh)
            {
                // The cache lock is taken inside the stale-set lock here; elsewhere the two are
                // taken one at a time.
                lock (_staleDetailEntryUuids)
                {
                    if (!_staleDetailEntryUuids.Contains(entryUuid))
                    {
                        PasswordEntry cachedEntry;
                        lock (_detailedEntryCache)
                        {
                            _detailedEntryCache.TryGetValue(entryUuid, out cachedEntry);
                        }

                        if (cachedEntry != null
                            && HasLoadedDetailFields(cachedEntry)
                            && string.Equals(cachedEntry.SourceUpdatedAt ?? string.Empty,
                                             sourceUpdatedAt ?? string.Empty,
                                             StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                }
            }

            // Checking and adding happen under one lock, so two callers cannot both claim the same
            // UUID.
            lock (_entryDetailRefreshInFlight)
            {
                if (_entryDetailRefreshInFlight.Contains(entryUuid))
                    return false;

                _entryDetailRefreshInFlight.Add(entryUuid);
                return true;
            }
        }

        /// <summary>
        /// Must follow every successful TryBeginDetailFetch, otherwise later fetches for that UUID
        /// would stay blocked.
        /// </summary>
        private void CompleteDetailFetch(string entryUuid)
        {
            if (string.IsNullOrWhiteSpace(entryUuid)) return;

            lock (_entryDetailRefreshInFlight)
            {
                _entryDetailRefreshInFlight.Remove(entryUuid);
            }
        }

        /// <summary>
        /// Updates in place every non-null item whose UUID matches case-insensitively, not just the
        /// first.
        /// </summary>
        private static void UpdateEntryInObservableCollection(
            ObservableCollection<PasswordEntry> entries,
            string entryUuid,
            PasswordEntry refreshedEntry)
        {
            if (entries == null || string.IsNullOrWhiteSpace(entryUuid) || refreshedEntry == null)
                return;

            foreach (var entry in entries)
            {
                if (entry == null || !string.Equals(entry.Uuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Changing item members while iterating is fine, because the collection itself is
                // not modified.
                entry.UpdateFrom(refreshedEntry);
            }
        }

        /// <summary>
        /// Notifies on every set, even when the value does not change.
        /// </summary>
        public bool IsSharePanelOpen
        {
            get => _isSharePanelOpen;
            set { _isSharePanelOpen = value; NotifyOfPropertyChange(() => IsSharePanelOpen); }
        }

        /// <summary>
        /// These expose the backing collections directly; the Has flags are computed on read and
        /// are not notified here.
        /// </summary>
        public ObservableCollection<VaultShareItem> ActiveShares => _activeShares;
        public bool HasActiveShares => _activeShares.Count > 0;
        public ObservableCollection<SecureShareLinkItem> SecureShareLinks => _secureShareLinks;
        public bool HasSecureShareLinks => _secureShareLinks.Count > 0;

        public bool IsLoadingSecureShareLinks
        {
            get => _isLoadingSecureShareLinks;
            set
            {
                if (_isLoadingSecureShareLinks == value) return;
                _isLoadingSecureShareLinks = value;
                NotifyOfPropertyChange(() => IsLoadingSecureShareLinks);
            }
        }

        /// <summary>
        /// A set folder UUID means a folder share, so the folder name is shown; otherwise the
        /// selected entry's site name, with empty text when either is null.
        /// </summary>
        public string SharePanelTargetName =>
            _shareFolderUuid != null
                ? _shareFolderName ?? string.Empty
                : SelectedEntry?.SiteName ?? string.Empty;

        /// <summary>
        /// Null is stored as an empty string, so bindings never get null.
        /// </summary>
        public string SharePanelEmail
        {
            get => _sharePanelEmail;
            set { _sharePanelEmail = value ?? string.Empty; NotifyOfPropertyChange(() => SharePanelEmail); }
        }

        /// <summary>
        /// Changing the minutes re-announces all five option flags so exactly the matching
        /// radio-style option updates.
        /// </summary>
        public int SharePanelExpiryMinutes
        {
            get => _sharePanelExpiryMinutes;
            set
            {
                _sharePanelExpiryMinutes = value;
                NotifyOfPropertyChange(() => SharePanelExpiryMinutes);
                NotifyOfPropertyChange(() => IsExpiry10Min);
                NotifyOfPropertyChange(() => IsExpiry15Min);
                NotifyOfPropertyChange(() => IsExpiry30Min);
                NotifyOfPropertyChange(() => IsExpiry45Min);
                NotifyOfPropertyChange(() => IsExpiry60Min);
            }
        }
        /// <summary>
        /// Only 10, 15, 30, 45 and 60 light a flag; any other value leaves all five false.
        /// </summary>
        public bool IsExpiry10Min => _sharePanelExpiryMinutes == 10;
        public bool IsExpiry15Min => _sharePanelExpiryMinutes == 15;
        public bool IsExpiry30Min => _sharePanelExpiryMinutes == 30;
        public bool IsExpiry45Min => _sharePanelExpiryMinutes == 45;
        public bool IsExpiry60Min => _sharePanelExpiryMinutes == 60;

        /// <summary>
        /// Non-numeric input is ignored: "15" sets 15 and lights IsExpiry15Min, while "abc" leaves
        /// the value unchanged.
        /// </summary>
        public void SelectExpiry(string minutes)
        {
            if (int.TryParse(minutes, out var m)) SharePanelExpiryMinutes = m;
        }

        /// <summary>
        /// Null becomes empty text, which makes HasSharePanelError false.
        /// </summary>
        public string SharePanelError
        {
            get => _sharePanelError;
            set { _sharePanelError = value ?? string.Empty; NotifyOfPropertyChange(() => SharePanelError); NotifyOfPropertyChange(() => HasSharePanelError); }
        }
        public bool HasSharePanelError => !string.IsNullOrEmpty(_sharePanelError);

        /// <summary>
        /// Notifies on every set, with no equality check.
        /// </summary>
        public bool IsCreatingShare
        {
            get => _isCreatingShare;
            set { _isCreatingShare = value; NotifyOfPropertyChange(() => IsCreatingShare); }
        }

        /// <summary>
        /// The composer and the entry button are exclusive; both flags are announced whenever this
        /// changes.
        /// </summary>
        public bool IsSecureLinkComposerVisible
        {
            get => _isSecureLinkComposerVisible;
            set
            {
                if (_isSecureLinkComposerVisible == value) return;
                _isSecureLinkComposerVisible = value;
                NotifyOfPropertyChange(() => IsSecureLinkComposerVisible);
                NotifyOfPropertyChange(() => IsSecureLinkEntryVisible);
            }
        }

        public bool IsSecureLinkEntryVisible => !_isSecureLinkComposerVisible;

        /// <summary>
        /// Only shows the composer; nothing else is reset.
        /// </summary>
        public void BeginCreateSecureLink()
        {
            IsSecureLinkComposerVisible = true;
        }

        /// <summary>
        /// The key compare is case-insensitive, so "1H" over "1h" counts as no change.
        /// </summary>
        public string SelectedSecureLinkExpiryKey
        {
            get => _selectedSecureLinkExpiryKey;
            set
            {
                if (string.Equals(_selectedSecureLinkExpiryKey, value, StringComparison.OrdinalIgnoreCase)) return;
                // Null or blank text is stored as "30m"; that key matches none of the six flags
                // below, so all read false.
                _selectedSecureLinkExpiryKey = string.IsNullOrWhiteSpace(value) ? "30m" : value;
                NotifyOfPropertyChange(() => SelectedSecureLinkExpiryKey);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry1Hour);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry6Hours);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry1Day);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry3Days);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry7Days);
                NotifyOfPropertyChange(() => IsSecureLinkExpiry30Days);
            }
        }

        /// <summary>
        /// Each flag compares case-insensitively against one fixed key, so at most one is true at a
        /// time.
        /// </summary>
        public bool IsSecureLinkExpiry1Hour => string.Equals(SelectedSecureLinkExpiryKey, "1h", StringComparison.OrdinalIgnoreCase);
        public bool IsSecureLinkExpiry6Hours => string.Equals(SelectedSecureLinkExpiryKey, "6h", StringComparison.OrdinalIgnoreCase);
        public bool IsSecureLinkExpiry1Day => string.Equals(SelectedSecureLinkExpiryKey, "24h", StringComparison.OrdinalIgnoreCase);
        public bool IsSecureLinkExpiry3Days => string.Equals(SelectedSecureLinkExpiryKey, "3d", StringComparison.OrdinalIgnoreCase);
        public bool IsSecureLinkExpiry7Days => string.Equals(SelectedSecureLinkExpiryKey, "7d", StringComparison.OrdinalIgnoreCase);
        public bool IsSecureLinkExpiry30Days => string.Equals(SelectedSecureLinkExpiryKey, "30d", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Passes the key straight to the property, which applies the blank fallback and raises the
        /// notifications.
        /// </summary>
        public void SelectSecureLinkExpiry(string key)
        {
            SelectedSecureLinkExpiryKey = key;
        }
    }
}
