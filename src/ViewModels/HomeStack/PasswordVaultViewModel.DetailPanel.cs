/*
 * Fills the vault's detail panel for a selected entry and loads that entry's activity history from
 * the paged activity-log API. PopulateDetailCollections resets the bound collections, wires row
 * callbacks and adds fixed activity lines, then starts LoadDetailActivityHistoryAsync without
 * awaiting it. LoadMoreDetailHistoryIfNeeded fetches later pages on demand. Both loaders share the
 * per-entry paging dictionaries, _detailHistoryRefreshVersion and _detailActivityEntryUuid, and
 * apply results on the dispatcher only while those still match, so late responses for an earlier
 * selection are dropped. LoadAllActivityLogsAsync keeps a separate, time-limited cache of every
 * page behind a lock, and static helpers match logs to an entry and turn them into rows.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Obdavex.ViewModels.HomeStack {
    public partial class PasswordVaultViewModel {
        /// <summary>
        /// Clears all four collections first so a null entry leaves an empty panel.
        /// _detailActivityEntryUuid is set before any load starts, so a history callback still
        /// pending for the previous entry sees a mismatch and discards its result.
        /// </summary>
        private void PopulateDetailCollections(PasswordEntry entry) {
            DetailCustomFields.Clear();
            DetailDisplayFields.Clear();
            DetailActivityLines.Clear();
            DetailHistoryLines.Clear();
            _detailActivityEntryUuid = entry?.Uuid ?? string.Empty;
            // With no entry, only the derived flags are re-raised so the view can hide its
            // sections; no history load is started.
            if (entry == null) {
                IsDetailHistoryLoading = false;
                NotifyOfPropertyChange(() => HasDetailCustomFields);
                NotifyOfPropertyChange(() => HasDetailNotes);
                NotifyOfPropertyChange(() => HasActivityLog);
                NotifyOfPropertyChange(() => HasDetailHistory);
                NotifyOfPropertyChange(() => SelectedEntryIconPath);
                NotifyOfPropertyChange(() => SelectedEntryHasIcon);
                NotifyOfPropertyChange(() => SelectedEntryFallbackLucideIcon);
                return;
            }
            // A null Fields list is treated as empty. Each non-null row gets the copy and download
            // callbacks, and rows flagged IsTotp have StartTotp called here.
            foreach (var f in entry.Fields ?? new List<PasswordVaultDetailFieldRow>()) {
                if (f != null) {
                    f.CopyValueCallback = CopyDetailFieldValue;
                    f.DownloadCompletedCallback = OnDetailFieldDownloaded;
                    if (f.IsTotp) f.StartTotp();
                }
                DetailDisplayFields.Add(f);
            }
            // BuildDetailCustomFieldRow returns null for a null field or a blank value, so those
            // custom fields are left out.
            foreach (var customField in entry.CustomFields ?? new List<PasswordVaultFieldRow>()) {
                var detailField = BuildDetailCustomFieldRow(customField);
                if (detailField != null) DetailCustomFields.Add(detailField);
            }
            // Entries in trash get no activity lines and no history fetch.
            if (!IsTrashSelected) {
                DetailActivityLines.Add(new PasswordVaultActivityRow { Text = "Last used: " + entry.LastUsed, ActivityIcon = PackIconLucideKind.Clock3 });
                DetailActivityLines.Add(new PasswordVaultActivityRow { Text = "Last modified: " + entry.UpdatedAt.ToString("dd MMM yyyy, h:mm tt"), ActivityIcon = PackIconLucideKind.PencilLine });
                DetailActivityLines.Add(new PasswordVaultActivityRow { Text = "Created: " + entry.CreatedAt.ToString("dd MMM yyyy, h:mm tt"), ActivityIcon = PackIconLucideKind.PencilLine });
                // The loading flag is raised only when no cached history exists for this uuid. Any
                // cached history is shown at once, then a forced refresh runs in the background
                // through the discarded task.
                IsDetailHistoryLoading = !HasCachedDetailHistory(entry.Uuid);
                ApplyCachedDetailHistory(entry.Uuid);
                _ = LoadDetailActivityHistoryAsync(entry, true);
            } else {
                IsDetailHistoryLoading = false;
            }
            NotifyOfPropertyChange(() => HasDetailCustomFields);
            NotifyOfPropertyChange(() => HasDetailNotes);
            NotifyOfPropertyChange(() => HasActivityLog);
            NotifyOfPropertyChange(() => HasDetailHistory);
            NotifyOfPropertyChange(() => SelectedEntryIconPath);
            NotifyOfPropertyChange(() => SelectedEntryHasIcon);
            NotifyOfPropertyChange(() => SelectedEntryFallbackLucideIcon);
        }

        /// <summary>
        /// Converts a stored custom field into a display row. A sensitive field gets the lock icon
        /// even if it also looks like a date, because ResolveCustomFieldIcon checks sensitivity
        /// first.
        /// </summary>
        private PasswordVaultDetailFieldRow BuildDetailCustomFieldRow(PasswordVaultFieldRow field) {
            if (field == null || string.IsNullOrWhiteSpace(field.Value)) return null;
            var label = (field.Label ?? string.Empty).Trim();
            var isSensitive = IsSensitiveCustomField(field);
            var isDateField = IsDateCustomField(field);
            return new PasswordVaultDetailFieldRow {
                Label = label,
                Value = field.Value,
                IsPassword = isSensitive,
                FieldIcon = ResolveCustomFieldIcon(isSensitive, isDateField),
                HasFieldIcon = true,
                CopyValueCallback = CopyDetailFieldValue,
                DownloadCompletedCallback = OnDetailFieldDownloaded
            };
        }

        /// <summary>
        /// A field counts as sensitive if its FieldType contains "password", "secret" or "hidden"
        /// in any case, or if its trimmed, lowercased label contains any listed term as a
        /// substring. Because this is a substring test, "Zip code" matches "code" and "Shipping
        /// address" matches "pin" inside "Shipping".
        /// </summary>
        private static bool IsSensitiveCustomField(PasswordVaultFieldRow field) {
            var type = field?.FieldType ?? string.Empty;
            if (type.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("hidden", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            var normalized = (field?.Label ?? string.Empty).Trim().ToLowerInvariant();
            var sensitiveTerms = new[] { "password", "pass", "passcode", "pin", "secret", "token", "otp", "2fa", "code", "key" };
            return sensitiveTerms.Any(term => normalized.IndexOf(term, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Matches "date" in the type in any case, or anywhere in the lowercased label, so a label
        /// such as "Updated by" also counts as a date field.
        /// </summary>
        private static bool IsDateCustomField(PasswordVaultFieldRow field) {
            var type = field?.FieldType ?? string.Empty;
            if (type.IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var normalized = (field?.Label ?? string.Empty).Trim().ToLowerInvariant();
            return normalized.IndexOf("date", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Priority is sensitive, then date, then the generic icon.
        /// </summary>
        private static PackIconLucideKind ResolveCustomFieldIcon(bool isSensitive, bool isDateField) {
            if (isSensitive) return PackIconLucideKind.LockKeyhole;
            if (isDateField) return PackIconLucideKind.Calendar;
            return PackIconLucideKind.CircleEllipsis;
        }

        /// <summary>
        /// Requests page one of the shared activity log and keeps only the logs that belong to this
        /// entry. Each call increments _detailHistoryRefreshVersion, so the result of any earlier
        /// call that is still running is discarded when it arrives.
        /// </summary>
        private async Task LoadDetailActivityHistoryAsync(PasswordEntry entry, bool forceRefresh = false) {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Uuid)) return;
            var entryUuid = entry.Uuid;
            var refreshVersion = ++_detailHistoryRefreshVersion;
            try {
                if (forceRefresh) ClearDetailHistoryPaging(entryUuid);
                if (!forceRefresh && HasLoadedDetailHistoryPage(entryUuid, 1)) {
                    await Application.Current.Dispatcher.InvokeAsync(() => DetailHistoryLines.Clear());
                    return;
                }
                // ConfigureAwait(false) lets the filtering run off the UI thread; bound state is
                // touched only inside Dispatcher.InvokeAsync.
                var firstPage = await VaultApiCalls.VaultGetActivityLogsAsync(1).ConfigureAwait(false);
                // On a failed or empty response the method returns, and the finally block still
                // clears the loading flag.
                if (firstPage == null || !firstPage.Success || firstPage.Data == null) return;
                // Builds rows off the UI thread and drops any row whose text is blank.
                var shareLines = firstPage.Data
                    .Where(log => log != null && IsMatchingDetailActivityLog(log, entryUuid))
                    .Select(BuildDetailActivityRow)
                    .Where(line => line != null && !string.IsNullOrWhiteSpace(line.Text))
                    .ToList();
                // Both guards run on the UI thread, where the version and the selected uuid are
                // written, so the comparison cannot interleave with a new selection.
                await Application.Current.Dispatcher.InvokeAsync(() => {
                    // If a newer refresh has been started, discard this result
                    if (_detailHistoryRefreshVersion != refreshVersion) return;
                    // Only update if the user is still looking at the same entry
                    if (!string.Equals(_detailActivityEntryUuid, entryUuid, StringComparison.OrdinalIgnoreCase)) return;
                    ApplyFirstDetailHistoryPage(refreshVersion, entryUuid, firstPage, shareLines);

                    // A missing Meta or a LastPage of zero or less is treated as 1, which stops
                    // LoadMoreDetailHistoryIfNeeded from asking for more. With LastPage 4 the
                    // state becomes current 1, last 4, loaded {1}.
                    var lastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 0 ? firstPage.Meta.LastPage : 1;
                    _detailHistoryCurrentPageByEntry[entryUuid] = 1;
                    _detailHistoryLastPageByEntry[entryUuid] = lastPage;
                    // Reuses the entry's existing set of loaded pages if there is one, otherwise
                    // creates a new set.
                    var loadedPages = _detailHistoryLoadedPagesByEntry.TryGetValue(entryUuid, out var existingPages)
                        ? existingPages
                        : new HashSet<int>();
                    loadedPages.Add(1);
                    _detailHistoryLoadedPagesByEntry[entryUuid] = loadedPages;

                    NotifyOfPropertyChange(() => HasActivityLog);
                    NotifyOfPropertyChange(() => HasDetailHistory);
                });
            } catch (Exception ex) {
                // Errors are only written to debug output; the panel keeps whatever it already
                // shows.
                System.Diagnostics.Debug.WriteLine("[PasswordVaultView.LoadDetailActivityHistoryAsync] " + ex.GetType().FullName + ": " + ex.Message);
            } finally {
                // Runs on every path, including the early returns, and clears the loading flag on
                // the UI thread.
                await Application.Current.Dispatcher.InvokeAsync(() => { IsDetailHistoryLoading = false; });
            }
        }

        /// <summary>
        /// Fetches the next page for the selected entry only while a history view is open and no
        /// other load is running. The current page must be known and below the last page, and the
        /// next page must not already be loaded. With current 2 and last 4 it requests page 3; with
        /// current 4 it returns.
        /// </summary>
        public async void LoadMoreDetailHistoryIfNeeded() {
            if (!(IsActivityLogOpen || IsPasswordHistoryOpen) || IsDetailHistoryLoading || IsLoadingMoreDetailHistory || string.IsNullOrWhiteSpace(_detailActivityEntryUuid)) return;
            var entryUuid = _detailActivityEntryUuid;
            var currentPage = GetDetailHistoryCurrentPage(entryUuid);
            var lastPage = GetDetailHistoryLastPage(entryUuid);
            if (currentPage <= 0 || currentPage >= lastPage) return;
            var nextPage = currentPage + 1;
            if (HasLoadedDetailHistoryPage(entryUuid, nextPage)) return;
            // Captures the version without incrementing it, so a full refresh started during this
            // fetch makes this result stale, but this call never invalidates a refresh.
            var refreshVersion = _detailHistoryRefreshVersion;
            // Set before the await so overlapping calls return at the guard above.
            IsLoadingMoreDetailHistory = true;
            try {
                var response = await VaultApiCalls.VaultGetActivityLogsAsync(nextPage).ConfigureAwait(false);
                if (response == null || !response.Success || response.Data == null) return;
                await Application.Current.Dispatcher.InvokeAsync(() => {
                    if (_detailHistoryRefreshVersion != refreshVersion) return;
                    if (!string.Equals(_detailActivityEntryUuid, entryUuid, StringComparison.OrdinalIgnoreCase)) return;
                    // Page state advances only after the page has been appended and only if the
                    // version and the selection are unchanged.
                    AppendDetailHistoryPage(refreshVersion, entryUuid, nextPage, lastPage, response);
                    _detailHistoryCurrentPageByEntry[entryUuid] = nextPage;
                    if (!_detailHistoryLoadedPagesByEntry.TryGetValue(entryUuid, out var loadedPages)) {
                        loadedPages = new HashSet<int>();
                        _detailHistoryLoadedPagesByEntry[entryUuid] = loadedPages;
                    }
                    loadedPages.Add(nextPage);
                    NotifyOfPropertyChange(() => HasActivityLog);
                    NotifyOfPropertyChange(() => HasDetailHistory);
                });
            } catch (Exception ex) {
                Debug.WriteLine("[PasswordVault] LoadMoreDetailHistoryIfNeeded error: " + ex.Message);
            } finally {
                IsLoadingMoreDetailHistory = false;
            }
        }

        /// <summary>
        /// Returns a copy of the logs from every page. A cache hit needs a non-empty list no older
        /// than ActivityLogsCacheLifetime. Otherwise it reuses the task already in flight, or
        /// starts one inside the lock, so concurrent callers share a single fetch. Copies are
        /// returned so callers cannot change the cached list.
        /// </summary>
        private async Task<List<VaultActivityLog>> LoadAllActivityLogsAsync(bool forceRefresh = false) {
            Task<List<VaultActivityLog>> loadTask;
            lock (_activityLogsCacheLock) {
                if (!forceRefresh && _activityLogsCache != null && _activityLogsCache.Count > 0 && (DateTime.UtcNow - _activityLogsCacheFetchedAt) <= ActivityLogsCacheLifetime) {
                    return new List<VaultActivityLog>(_activityLogsCache);
                }
                if (_activityLogsCacheTask == null) _activityLogsCacheTask = LoadAndCacheActivityLogsCoreAsync();
                loadTask = _activityLogsCacheTask;
            }
            try {
                var logs = await loadTask.ConfigureAwait(false);
                return logs != null ? new List<VaultActivityLog>(logs) : new List<VaultActivityLog>();
            } finally {
                // Clears the shared task only if it is still the one awaited here, so a newer task
                // started after an invalidation is kept.
                lock (_activityLogsCacheLock) {
                    if (ReferenceEquals(_activityLogsCacheTask, loadTask)) _activityLogsCacheTask = null;
                }
            }
        }

        /// <summary>
        /// Fetches page one to learn LastPage, then requests the remaining pages concurrently; with
        /// LastPage 5, Range(2, 4) yields pages 2 to 5. Failed pages are skipped, so the cache can
        /// hold fewer than all logs.
        /// </summary>
        private async Task<List<VaultActivityLog>> LoadAndCacheActivityLogsCoreAsync() {
            var firstPage = await VaultApiCalls.VaultGetActivityLogsAsync(1).ConfigureAwait(false);
            // Nothing is cached on this path, so the next call fetches again.
            if (firstPage == null || !firstPage.Success || firstPage.Data == null) return new List<VaultActivityLog>();
            var allLogs = firstPage.Data.Where(log => log != null).ToList();
            var lastPage = firstPage.Meta != null && firstPage.Meta.LastPage > 0 ? firstPage.Meta.LastPage : 1;
            if (lastPage > 1) {
                var remainingPageTasks = Enumerable.Range(2, lastPage - 1)
                    .Select(page => VaultApiCalls.VaultGetActivityLogsAsync(page))
                    .ToArray();
                var remainingPages = await Task.WhenAll(remainingPageTasks).ConfigureAwait(false);
                foreach (var response in remainingPages) {
                    if (response == null || !response.Success || response.Data == null) continue;
                    allLogs.AddRange(response.Data.Where(log => log != null));
                }
            }
            lock (_activityLogsCacheLock) {
                // Stores its own copy under the lock, separate from the list returned to the
                // caller.
                _activityLogsCache = allLogs.ToList();
                _activityLogsCacheFetchedAt = DateTime.UtcNow;
            }
            return allLogs;
        }

        /// <summary>
        /// Drops the cached list, its timestamp and the shared task so the next load fetches fresh,
        /// and forgets every entry's paging so history is requested again from page one.
        /// </summary>
        private void InvalidateActivityLogCache() {
            lock (_activityLogsCacheLock) {
                _activityLogsCache = null;
                _activityLogsCacheFetchedAt = DateTime.MinValue;
                _activityLogsCacheTask = null;
            }
            _detailHistoryCurrentPageByEntry.Clear();
            _detailHistoryLastPageByEntry.Clear();
            _detailHistoryLoadedPagesByEntry.Clear();
        }

        /// <summary>
        /// Tries, in order: the loggable meta uuid, the item_uuid property, then uuid, then
        /// LoggableId, then the embedded Loggable id. Every comparison ignores case, and a blank
        /// entry uuid never matches.
        /// </summary>
        private static bool IsMatchingDetailActivityLog(VaultActivityLog log, string entryUuid) {
            if (log == null || string.IsNullOrWhiteSpace(entryUuid)) return false;
            var metaUuid = log.Loggable != null && log.Loggable.Data != null && log.Loggable.Data.Meta != null
                ? log.Loggable.Data.Meta.Uuid
                : null;
            if (!string.IsNullOrWhiteSpace(metaUuid) && string.Equals(metaUuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                return true;
            var itemUuid = GetActivityPropertyValue(log, "item_uuid");
            if (string.IsNullOrWhiteSpace(itemUuid)) itemUuid = GetActivityPropertyValue(log, "uuid");
            if (!string.IsNullOrWhiteSpace(itemUuid) && string.Equals(itemUuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                return true;
            var loggableId = log.LoggableId;
            if (!string.IsNullOrWhiteSpace(loggableId) && string.Equals(loggableId, entryUuid, StringComparison.OrdinalIgnoreCase))
                return true;
            var embeddedLoggableId = log.Loggable != null ? log.Loggable.Id : null;
            return !string.IsNullOrWhiteSpace(embeddedLoggableId) && string.Equals(embeddedLoggableId, entryUuid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed value, or empty when the log, its properties or the key is missing.
        /// </summary>
        private static string GetActivityPropertyValue(VaultActivityLog log, string key) {
            if (log == null || log.Properties == null || string.IsNullOrWhiteSpace(key)) return string.Empty;
            string value;
            return log.Properties.TryGetValue(key, out value) ? (value ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// A log counts as a share when the combined event key contains "share" and none of the
        /// revoke markers; "item_shared" passes, "share_revoked" does not.
        /// </summary>
        private static bool IsShareActivity(VaultActivityLog log) {
            var key = BuildActivityEventKey(log);
            return key.IndexOf("share", StringComparison.Ordinal) >= 0 && !IsShareRevokedActivity(log);
        }

        private static bool IsShareRevokedActivity(VaultActivityLog log) {
            var key = BuildActivityEventKey(log);
            return key.IndexOf("revoke", StringComparison.Ordinal) >= 0 ||
                   key.IndexOf("revoked", StringComparison.Ordinal) >= 0 ||
                   key.IndexOf("unshare", StringComparison.Ordinal) >= 0 ||
                   key.IndexOf("share_removed", StringComparison.Ordinal) >= 0 ||
                   key.IndexOf("share removed", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns the first non-blank recipient property in the listed order. Failing that, it
        /// returns the first email-shaped text in the description, or empty.
        /// </summary>
        private static string ResolveActivityShareTarget(VaultActivityLog log) {
            var candidateKeys = new[] { "recipient_email", "recipient_name", "email", "shared_with", "shared_to", "target_email", "target_name" };
            foreach (var key in candidateKeys) {
                var val = GetActivityPropertyValue(log, key);
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
            var description = log != null ? log.Description : string.Empty;
            var match = Regex.Match(description ?? string.Empty, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase);
            return match.Success ? match.Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Joins Event, EventDisplayName and Description with "|" and lowercases the result, so a
        /// single substring test covers all three; null parts become empty.
        /// </summary>
        private static string BuildActivityEventKey(VaultActivityLog log) {
            return ((log != null ? log.Event : string.Empty) + "|" + (log != null ? log.EventDisplayName : string.Empty) + "|" + (log != null ? log.Description : string.Empty)).Trim().ToLowerInvariant();
        }

        private static PasswordVaultActivityRow BuildDetailActivityRow(VaultActivityLog log) {
            if (log == null) return null;
            var text = ResolveDetailActivityText(log);
            var ts = FormatDetailActivityTimestamp(log.CreatedAt, log.RelativeTime);
            return new PasswordVaultActivityRow { Text = text, Timestamp = ts, ActivityIcon = ResolveDetailActivityIcon(log), IconBrush = ResolveDetailActivityIconBrush(log, text) };
        }

        /// <summary>
        /// Parses CreatedAt with the invariant culture, treating it as local time, and formats it
        /// as day, full month name, year and 12-hour time. If parsing fails it falls back to the
        /// trimmed relative time, or empty.
        /// </summary>
        private static string FormatDetailActivityTimestamp(string createdAt, string relativeTime) {
            DateTime parsed;
            if (DateTime.TryParse(createdAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
                return parsed.ToString("dd MMMM yyyy, h:mm tt");
            return string.IsNullOrWhiteSpace(relativeTime) ? string.Empty : relativeTime.Trim();
        }
    }
}
