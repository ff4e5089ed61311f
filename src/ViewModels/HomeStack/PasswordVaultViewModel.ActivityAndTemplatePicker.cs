/*
 * Turns vault activity log records into display text, icons and colour strings for an entry's
 * detail history, and keeps a per-entry cache of that history along with paging bookkeeping. Copy
 * and download actions add a local history row at once, then log the event to the server on a
 * background task and reload the history. It also exposes editable form fields and add-type flags.
 * The template picker is driven from here too: opening it loads categories once, its visible list
 * is filtered by password capability and search text, and picking a template fetches its detail
 * and starts the add flow on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Caliburn.Micro;
using Microsoft.VisualBasic.FileIO;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.ApiManager;
using LucideIcon = MahApps.Metro.IconPacks.PackIconLucideKind;
using MessageBox = System.Windows.MessageBox;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfControlTemplate = System.Windows.Controls.ControlTemplate;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfStyle = System.Windows.Style;
using WpfVisibility = System.Windows.Visibility;

namespace Obdavex.ViewModels.HomeStack;

public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
{
    /// <summary>
    /// Joins event, display name and description into one lowercase token separated by "|", with
    /// null parts treated as empty. It then tries ordered substring rules and returns the first
    /// match, so the order matters. For example, a token containing "vault_unlock_failed" also
    /// contains "vault_unlock", so the failure rule must come first or a failed unlock would read
    /// "Vault Unlocked".
    /// </summary>
    private static string ResolveDetailActivityText(VaultActivityLog log)
    {
        var token = ((log.Event ?? string.Empty) + "|" + (log.EventDisplayName ?? string.Empty) + "|" + (log.Description ?? string.Empty))
            .Trim()
            .ToLowerInvariant();

        if (token.IndexOf("vault_unlock_failed", StringComparison.Ordinal) >= 0 || token.IndexOf("vault unlock failed", StringComparison.Ordinal) >= 0 || token.IndexOf("unlock attempt failed", StringComparison.Ordinal) >= 0)
            return "Vault Unlock Failed";
        if (token.IndexOf("vault_unlocked", StringComparison.Ordinal) >= 0 || token.IndexOf("vault_unlock", StringComparison.Ordinal) >= 0 || token.IndexOf("vault unlocked", StringComparison.Ordinal) >= 0)
            return "Vault Unlocked";
        if (token.IndexOf("vault_locked", StringComparison.Ordinal) >= 0 || token.IndexOf("vault_lock", StringComparison.Ordinal) >= 0 || token.IndexOf("vault locked", StringComparison.Ordinal) >= 0)
            return "Vault Locked";
        // A copy event returns "\"Label\" copied" only when a label can be found. If none is
        // found, it falls through to the later rules instead of returning a bare "copied".
        if (token.IndexOf("field_copied", StringComparison.Ordinal) >= 0 || token.IndexOf("copied to clipboard", StringComparison.Ordinal) >= 0)
        {
            var copiedFieldLabel = ResolveActivityFieldLabel(log);
            if (!string.IsNullOrWhiteSpace(copiedFieldLabel))
                return $"\"{copiedFieldLabel}\" copied";
        }
        if (token.IndexOf("vault_item_field_copied", StringComparison.Ordinal) >= 0)
        {
            var copiedFieldLabel = ResolveActivityFieldLabel(log);
            if (!string.IsNullOrWhiteSpace(copiedFieldLabel))
                return $"\"{copiedFieldLabel}\" copied";
        }
        // Revocation is tested before the general share rule so it takes precedence. When no
        // target is known, a generic "Share Revoked" is shown.
        if (IsShareRevokedActivity(log))
        {
            var revokedShareTarget = ResolveActivityShareTarget(log);
            return string.IsNullOrWhiteSpace(revokedShareTarget) ? "Share Revoked" : $"Revoked for {revokedShareTarget}";
        }
        if (IsShareActivity(log))
        {
            var shareTarget = ResolveActivityShareTarget(log);
            return string.IsNullOrWhiteSpace(shareTarget) ? "Shared" : $"Shared with {shareTarget}";
        }

        // A non-blank display name from the log wins over the keyword guesses below. It does not
        // win over the unlock, lock, copy and share rules above.
        var eventDisplayName = (log.EventDisplayName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(eventDisplayName))
            return eventDisplayName;
        // These keywords match anywhere in the token, and the first rule listed wins. For example,
        // a description "edited then moved" returns "Last modified" because modification is tested
        // before move.
        if (token.IndexOf("last used", StringComparison.Ordinal) >= 0 || token.IndexOf("used", StringComparison.Ordinal) >= 0 || token.IndexOf("access", StringComparison.Ordinal) >= 0)
            return "Last used";
        if (token.IndexOf("modif", StringComparison.Ordinal) >= 0 || token.IndexOf("update", StringComparison.Ordinal) >= 0 || token.IndexOf("edit", StringComparison.Ordinal) >= 0 || token.IndexOf("rename", StringComparison.Ordinal) >= 0)
            return "Last modified";
        if (token.IndexOf("create", StringComparison.Ordinal) >= 0 || token.IndexOf("add", StringComparison.Ordinal) >= 0)
            return "Created";
        if (token.IndexOf("restore", StringComparison.Ordinal) >= 0)
            return "Restored";
        if (token.IndexOf("delete", StringComparison.Ordinal) >= 0 || token.IndexOf("trash", StringComparison.Ordinal) >= 0 || token.IndexOf("remove", StringComparison.Ordinal) >= 0)
            return "Deleted";
        if (token.IndexOf("move", StringComparison.Ordinal) >= 0)
            return "Moved";
        if (token.IndexOf("share", StringComparison.Ordinal) >= 0)
            return "Shared";

        // Last resort. A description that is non-null but blank hides the event, because ?? only
        // skips null, so that case yields "Activity".
        var description = (log.Description ?? log.Event ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(description) ? "Activity" : description;
    }

    /// <summary>
    /// Prefers the "field_label" property. Otherwise it takes the first double-quoted text in the
    /// description, e.g. Field "Password" copied to clipboard gives Password. Otherwise it takes
    /// the text after a leading "Copied ", and it returns an empty string when nothing fits. A null
    /// log is tolerated through the ?. accesses.
    /// </summary>
    private static string ResolveActivityFieldLabel(VaultActivityLog log)
    {
        var properties = GetActivityPropertyValue(log, "field_label");
        if (!string.IsNullOrWhiteSpace(properties))
            return properties;

        var description = log?.Description?.Trim() ?? string.Empty;
        var quoteStart = description.IndexOf('"');
        if (quoteStart >= 0)
        {
            // A single unmatched quote fails this check and falls through to the "Copied " prefix
            // test.
            var quoteEnd = description.IndexOf('"', quoteStart + 1);
            if (quoteEnd > quoteStart)
                return description.Substring(quoteStart + 1, quoteEnd - quoteStart - 1).Trim();
        }

        if (description.StartsWith("Copied ", StringComparison.OrdinalIgnoreCase))
            return description.Substring("Copied ".Length).Trim();

        return string.Empty;
    }

    /// <summary>
    /// An explicit icon name other than "activity" is mapped first. If that is absent or unmapped,
    /// keywords from the event and description pick the icon; the display name is not used here.
    /// History is the fallback. The rule order differs from the text resolver: "copied" and "view"
    /// are tested early and create/add last.
    /// </summary>
    private static LucideIcon ResolveDetailActivityIcon(VaultActivityLog log)
    {
        var icon = (log?.Icon ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(icon) && !string.Equals(icon, "activity", StringComparison.OrdinalIgnoreCase))
        {
            var mapped = VaultItemTypeDisplay.ResolveIconName(icon);
            if (mapped.HasValue)
                return mapped.Value;
        }

        var token = (log?.Event ?? string.Empty).Trim().ToLowerInvariant();
        var description = (log?.Description ?? string.Empty).Trim().ToLowerInvariant();
        var eventToken = token + "|" + description;

        if (eventToken.IndexOf("vault_unlock_failed", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("vault unlock failed", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("unlock attempt failed", StringComparison.Ordinal) >= 0)
            return LucideIcon.BadgeInfo;
        if (eventToken.IndexOf("vault_unlocked", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("vault_unlock", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("vault unlocked", StringComparison.Ordinal) >= 0)
            return LucideIcon.LockKeyholeOpen;
        if (eventToken.IndexOf("vault_locked", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("vault_lock", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("vault locked", StringComparison.Ordinal) >= 0)
            return LucideIcon.LockKeyhole;
        // Any occurrence of "copied" in the event or description yields the copy icon, ahead of
        // every later keyword.
        if (eventToken.IndexOf("copied", StringComparison.Ordinal) >= 0)
            return LucideIcon.Copy;
        if (eventToken.IndexOf("view", StringComparison.Ordinal) >= 0)
            return LucideIcon.Eye;
        if (eventToken.IndexOf("download", StringComparison.Ordinal) >= 0)
            return LucideIcon.Download;
        if (eventToken.IndexOf("update", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("edit", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("rename", StringComparison.Ordinal) >= 0)
            return LucideIcon.PencilLine;
        if (eventToken.IndexOf("delete", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("trash", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("remove", StringComparison.Ordinal) >= 0)
            return LucideIcon.Trash2;
        if (eventToken.IndexOf("share", StringComparison.Ordinal) >= 0)
            return LucideIcon.Share2;
        if (eventToken.IndexOf("restore", StringComparison.Ordinal) >= 0)
            return LucideIcon.RotateCcw;
        if (eventToken.IndexOf("move", StringComparison.Ordinal) >= 0)
            return LucideIcon.FolderInput;
        if (eventToken.IndexOf("create", StringComparison.Ordinal) >= 0 || eventToken.IndexOf("add", StringComparison.Ordinal) >= 0)
            return LucideIcon.Plus;

        return LucideIcon.History;
    }

    /// <summary>
    /// Matches on the already resolved title plus the event, so display phrases produced by
    /// ResolveDetailActivityText, such as "vault unlocked" or "\"Password\" copied", select the
    /// colour string. "#AEB7B5" is the same default that CloneActivityRow applies to blank brushes.
    /// </summary>
    private static string ResolveDetailActivityIconBrush(VaultActivityLog log, string title)
    {
        var token = ((title ?? string.Empty) + "|" + (log?.Event ?? string.Empty))
            .Trim()
            .ToLowerInvariant();

        if (token.IndexOf("vault unlock failed", StringComparison.Ordinal) >= 0)
            return "#F3C623";
        if (token.IndexOf("vault unlocked", StringComparison.Ordinal) >= 0)
            return "#EEEEEE";
        if (token.IndexOf("vault locked", StringComparison.Ordinal) >= 0)
            return "#357BFF";
        if (token.IndexOf("copied", StringComparison.Ordinal) >= 0)
            return "#F3C623";
        if (IsShareActivity(log) || IsShareRevokedActivity(log))
            return "#F3C623";

        return "#AEB7B5";
    }

    /// <summary>
    /// Replaces the visible lines with clones of the cached rows. A missing or empty cache leaves
    /// the current lines untouched rather than clearing them. Cloning keeps the bound collection
    /// and the cache from sharing row objects.
    /// </summary>
    private void ApplyCachedDetailHistory(string entryUuid)
    {
        if (string.IsNullOrWhiteSpace(entryUuid))
            return;

        if (!_detailHistoryCache.TryGetValue(entryUuid, out var rows) || rows == null || rows.Count == 0)
            return;

        DetailHistoryLines.Clear();
        foreach (var row in rows)
            DetailHistoryLines.Add(CloneActivityRow(row));
    }

    /// <summary>
    /// True only when a non-empty cached list exists for a non-blank UUID.
    /// </summary>
    private bool HasCachedDetailHistory(string entryUuid)
    {
        if (string.IsNullOrWhiteSpace(entryUuid))
            return false;

        return _detailHistoryCache.TryGetValue(entryUuid, out var rows) && rows != null && rows.Count > 0;
    }

    /// <summary>
    /// Loaded pages are kept as a collection per entry. A blank UUID or a page number of zero or
    /// less always reports not loaded.
    /// </summary>
    private bool HasLoadedDetailHistoryPage(string entryUuid, int pageNumber)
    {
        if (string.IsNullOrWhiteSpace(entryUuid) || pageNumber <= 0)
            return false;

        return _detailHistoryLoadedPagesByEntry.TryGetValue(entryUuid, out var loadedPages)
               && loadedPages != null
               && loadedPages.Contains(pageNumber);
    }

    /// <summary>
    /// Returns 0 when the UUID is blank or no page has been recorded for it; the last-page getter
    /// below follows the same rule.
    /// </summary>
    private int GetDetailHistoryCurrentPage(string entryUuid)
    {
        return !string.IsNullOrWhiteSpace(entryUuid)
               && _detailHistoryCurrentPageByEntry.TryGetValue(entryUuid, out var page)
            ? page
            : 0;
    }

    private int GetDetailHistoryLastPage(string entryUuid)
    {
        return !string.IsNullOrWhiteSpace(entryUuid)
               && _detailHistoryLastPageByEntry.TryGetValue(entryUuid, out var page)
            ? page
            : 0;
    }

    /// <summary>
    /// Removes all four per-entry records together, so the cache, current page, last page and
    /// loaded-page set cannot disagree afterwards.
    /// </summary>
    private void ClearDetailHistoryPaging(string entryUuid)
    {
        if (string.IsNullOrWhiteSpace(entryUuid))
            return;

        _detailHistoryCache.Remove(entryUuid);
        _detailHistoryCurrentPageByEntry.Remove(entryUuid);
        _detailHistoryLastPageByEntry.Remove(entryUuid);
        _detailHistoryLoadedPagesByEntry.Remove(entryUuid);
    }

    /// <summary>
    /// Returns the live cached list, not a copy, so callers that add to it change the cache
    /// directly. A stored null is replaced with a new empty list.
    /// </summary>
    private List<PasswordVaultActivityRow> GetOrCreateDetailHistoryCache(string entryUuid)
    {
        if (!_detailHistoryCache.TryGetValue(entryUuid, out var rows) || rows == null)
        {
            rows = new List<PasswordVaultActivityRow>();
            _detailHistoryCache[entryUuid] = rows;
        }

        return rows;
    }

    /// <summary>
    /// Copies to the clipboard first and stops there when no entry with a UUID is selected.
    /// Otherwise it prepends a local "copied" row and snapshots the whole visible list into the
    /// cache. Logging then runs in the background; after the log call succeeds, the activity cache
    /// is invalidated, the home view is notified and the entry's history is reloaded.
    /// </summary>
    public void CopyDetailFieldValue(PasswordVaultDetailFieldRow field)
    {
        if (field is null || string.IsNullOrWhiteSpace(field.CopyText))
            return;

        Clipboard.SetText(field.CopyText);

        var entry = SelectedEntry;
        if (entry is null || string.IsNullOrWhiteSpace(entry.Uuid))
            return;

        var fieldLabel = ResolveCopiedFieldLabel(field);
        var copyRow = new PasswordVaultActivityRow
        {
            Text = $"\"{fieldLabel}\" copied",
            Timestamp = DateTime.Now.ToString("dd MMMM yyyy, h:mm tt"),
            ActivityIcon = LucideIcon.Copy,
            IconBrush = "#F3C623"
        };
        DetailHistoryLines.Insert(0, copyRow);

        // Stores clones so later changes to the bound collection do not alter the cached snapshot.
        _detailHistoryCache[entry.Uuid] = DetailHistoryLines.Select(CloneActivityRow).ToList();
        // Inserting the first row can change HasDetailHistory from false to true, so the binding
        // is refreshed.
        NotifyOfPropertyChange(() => HasDetailHistory);

        // Not awaited, so the UI continues at once. The entry captured above is used even if the
        // selection changes before the call finishes.
        _ = Task.Run(async () =>
        {
            try
            {
                await VaultApiCalls.VaultLogActivityAsync(new VaultLogActivityRequest
                {
                    Event = "field_copied",
                    Description = $"Field \"{fieldLabel}\" copied to clipboard",
                    Properties = new Dictionary<string, string>
                    {
                        ["field_label"] = fieldLabel,
                        ["field_type"] = field.IsTotp ? "totp" : field.IsPassword ? "password" : field.IsFile ? "file" : "text",
                        ["item_type"] = entry.TypeName ?? "Unknown",
                        ["item_name"] = entry.SiteName ?? "Unknown"
                    },
                    Category = "clipboard",
                    Severity = "warning",
                    LoggableType = "VaultItem",
                    LoggableId = entry.Uuid
                }).ConfigureAwait(false);
                InvalidateActivityLogCache();
                _homeViewModel?.NotifyVaultActivityCreated();
                await LoadDetailActivityHistoryAsync(entry, true).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Clipboard copy succeeded locally; activity logging is best-effort.
            }
        });
    }

    /// <summary>
    /// Same pattern as CopyDetailFieldValue, but adds a "File Downloaded" row and logs a
    /// "file_downloaded" event. The file name falls back to the field's display name and then to
    /// "attachment".
    /// </summary>
    private void OnDetailFieldDownloaded(PasswordVaultDetailFieldRow field, string fileName)
    {
        var entry = SelectedEntry;
        if (field is null || entry is null || string.IsNullOrWhiteSpace(entry.Uuid))
            return;

        var downloadRow = new PasswordVaultActivityRow
        {
            Text = "File Downloaded",
            Timestamp = DateTime.Now.ToString("dd MMMM yyyy, h:mm tt"),
            ActivityIcon = LucideIcon.Download,
            IconBrush = "#AEB7B5"
        };
        DetailHistoryLines.Insert(0, downloadRow);

        _detailHistoryCache[entry.Uuid] = DetailHistoryLines.Select(CloneActivityRow).ToList();
        NotifyOfPropertyChange(() => HasDetailHistory);

        _ = Task.Run(async () =>
        {
            try
            {
                var resolvedFileName = !string.IsNullOrWhiteSpace(fileName)
                    ? fileName
                    : field.FileDisplayName ?? "attachment";
                var fieldLabel = ResolveCopiedFieldLabel(field);

                await VaultApiCalls.VaultLogActivityAsync(new VaultLogActivityRequest
                {
                    Event = "file_downloaded",
                    Description = "File downloaded: " + resolvedFileName,
                    Properties = new Dictionary<string, string>
                    {
                        ["field_label"] = fieldLabel,
                        ["file_name"] = resolvedFileName,
                        ["item_type"] = entry.TypeName ?? "Unknown",
                        ["item_name"] = entry.SiteName ?? "Unknown"
                    },
                    Category = "file",
                    Severity = "info",
                    LoggableType = "VaultItem",
                    LoggableId = entry.Uuid
                }).ConfigureAwait(false);
                InvalidateActivityLogCache();
                _homeViewModel?.NotifyVaultActivityCreated();
                await LoadDetailActivityHistoryAsync(entry, true).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Download succeeded locally; activity logging is best-effort.
            }
        });
    }

    /// <summary>
    /// Uses the trimmed label. A blank label becomes "TOTP" for TOTP fields and "field" otherwise,
    /// and a null field also gives "field".
    /// </summary>
    private static string ResolveCopiedFieldLabel(PasswordVaultDetailFieldRow field)
    {
        if (field is null)
        {
            return "field";
        }

        var label = (field.Label ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            label = field.IsTotp ? "TOTP" : "field";
        }

        return label;
    }

    /// <summary>
    /// A null row passes through as null. Null text and timestamp become empty strings, and a blank
    /// brush becomes "#AEB7B5" so every cloned row has a colour string.
    /// </summary>
    private static PasswordVaultActivityRow CloneActivityRow(PasswordVaultActivityRow row)
    {
        return row is null
            ? null
            : new PasswordVaultActivityRow
            {
                Text = row.Text ?? string.Empty,
                Timestamp = row.Timestamp ?? string.Empty,
                ActivityIcon = row.ActivityIcon,
                IconBrush = string.IsNullOrWhiteSpace(row.IconBrush) ? "#AEB7B5" : row.IconBrush
            };
    }
    /// <summary>
    /// Plain bound form values, through EditReminderDate. Each setter raises change notification on
    /// every assignment, even when the value is unchanged.
    /// </summary>
    public string EditTwoFactorSecret
    {
        get => _editTwoFactorSecret;
        set { _editTwoFactorSecret = value; NotifyOfPropertyChange(() => EditTwoFactorSecret); }
    }

    public string EditSecondaryValue
    {
        get => _editSecondaryValue;
        set { _editSecondaryValue = value; NotifyOfPropertyChange(() => EditSecondaryValue); }
    }

    public string EditTertiaryValue
    {
        get => _editTertiaryValue;
        set { _editTertiaryValue = value; NotifyOfPropertyChange(() => EditTertiaryValue); }
    }

    public string EditQuaternaryValue
    {
        get => _editQuaternaryValue;
        set { _editQuaternaryValue = value; NotifyOfPropertyChange(() => EditQuaternaryValue); }
    }

    public string EditQuinaryValue
    {
        get => _editQuinaryValue;
        set { _editQuinaryValue = value; NotifyOfPropertyChange(() => EditQuinaryValue); }
    }

    public string EditReminderDate
    {
        get => _editReminderDate;
        set { _editReminderDate = value; NotifyOfPropertyChange(() => EditReminderDate); }
    }
    /// <summary>
    /// Each flag compares ActiveAddTypeCode case-insensitively against one code, so a null code
    /// makes every flag false.
    /// </summary>
    public bool IsPasswordAddType => string.Equals(ActiveAddTypeCode, "password", StringComparison.OrdinalIgnoreCase);
    public bool IsSecureNoteAddType => string.Equals(ActiveAddTypeCode, "secure_note", StringComparison.OrdinalIgnoreCase);
    public bool IsCardAddType => string.Equals(ActiveAddTypeCode, "card", StringComparison.OrdinalIgnoreCase);
    public bool IsWifiAddType => string.Equals(ActiveAddTypeCode, "wifi_password", StringComparison.OrdinalIgnoreCase);
    public bool IsDocumentAddType => string.Equals(ActiveAddTypeCode, "document", StringComparison.OrdinalIgnoreCase);
    public bool IsImportAddType => string.Equals(ActiveAddTypeCode, "import", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Skips unchanged values. A real change also refreshes the drawer and backdrop visibility
    /// properties that depend on this flag.
    /// </summary>
    public bool IsTemplatePickerOpen
    {
        get => _isTemplatePickerOpen;
        private set
        {
            if (_isTemplatePickerOpen == value)
            {
                return;
            }

            _isTemplatePickerOpen = value;
            NotifyOfPropertyChange(() => IsTemplatePickerOpen);
            NotifyOfPropertyChange(() => ShowTemplatePickerDrawer);
            NotifyOfPropertyChange(() => ShowAddDrawer);
            NotifyOfPropertyChange(() => ShowStackedAddDrawer);
            NotifyOfPropertyChange(() => ShowDrawerBackdropOverlay);
        }
    }

    public bool IsTemplatePickerLoading
    {
        get => _isTemplatePickerLoading;
        private set
        {
            if (_isTemplatePickerLoading == value)
            {
                return;
            }

            _isTemplatePickerLoading = value;
            NotifyOfPropertyChange(() => IsTemplatePickerLoading);
        }
    }

    /// <summary>
    /// Null is stored as an empty string. Every real change re-raises the filtered categories and
    /// the results flag, so the list refreshes on each keystroke.
    /// </summary>
    public string TemplatePickerSearchText
    {
        get => _templatePickerSearchText;
        set
        {
            var nextValue = value ?? string.Empty;
            if (string.Equals(_templatePickerSearchText, nextValue, StringComparison.Ordinal))
            {
                return;
            }

            _templatePickerSearchText = nextValue;
            NotifyOfPropertyChange(() => TemplatePickerSearchText);
            NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
            NotifyOfPropertyChange(() => HasTemplatePickerResults);
        }
    }

    /// <summary>
    /// Recomputed on each read. When the picker is restricted, each category is first narrowed to
    /// templates that support a generated password, and null or empty categories are dropped. A
    /// non-blank trimmed query then filters each category and drops those left empty. A new list is
    /// returned every time.
    /// </summary>
    public IEnumerable<VaultTemplateCategoryGroup> TemplatePickerVisibleCategories
    {
        get
        {
            var query = (TemplatePickerSearchText ?? string.Empty).Trim();
            IEnumerable<VaultTemplateCategoryGroup> source = _templatePickerCategories.AsEnumerable();

            if (_restrictTemplatePickerToPasswordCapable)
            {
                source = source
                    .Select(category => category?.FilterByTemplate(TemplateSupportsGeneratedPassword))
                    .Where(category => category != null && category.Templates.Count > 0);
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                return source.ToList();
            }

            return source
                .Select(category => category.Filter(query))
                .Where(category => category.Templates.Count > 0)
                .ToList();
        }
    }

    /// <summary>
    /// Re-runs the full filter from TemplatePickerVisibleCategories on each read.
    /// </summary>
    public bool HasTemplatePickerResults => TemplatePickerVisibleCategories.Any();

    /// <summary>
    /// Resets the picker to show all templates, closes the other menus, opens the add panel and
    /// shows the picker. Categories are fetched only while _hasLoadedTemplatePickerCategories is
    /// false; afterwards the list already held is reused.
    /// </summary>
    public async void OpenTemplatePicker()
    {
        _restrictTemplatePickerToPasswordCapable = false;
        NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
        NotifyOfPropertyChange(() => HasTemplatePickerResults);
        SetPasswordGeneratorListOpen(false);
        CloseAddMenu();
        CloseFolderMenu();
        CloseItemMenu();
        _homeViewModel?.OpenVaultAddPanel();
        IsTemplatePickerOpen = true;
        NotifyOfPropertyChange(() => ShowAddDrawer);

        if (_hasLoadedTemplatePickerCategories)
        {
            return;
        }

        await LoadTemplatePickerCategoriesAsync(false).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the add panel only when not in add mode, so an add form that is already open stays
    /// visible.
    /// </summary>
    public void CloseTemplatePicker()
    {
        HideTemplatePicker();
        if (!IsAddMode)
        {
            _homeViewModel?.CloseVaultAddPanel();
        }
    }

    /// <summary>
    /// Resets every picker setting. Clearing the search text through its property raises its own
    /// notifications. The selection-required flag is cleared before
    /// ClearPendingGeneratedPasswordIfUnapplied is called.
    /// </summary>
    private void HideTemplatePicker()
    {
        IsTemplatePickerOpen = false;
        IsTemplatePickerLoading = false;
        TemplatePickerSearchText = string.Empty;
        _restrictTemplatePickerToPasswordCapable = false;
        _pendingGeneratedPasswordRequiresTemplateSelection = false;
        ClearPendingGeneratedPasswordIfUnapplied();
        NotifyOfPropertyChange(() => TemplatePickerVisibleCategories);
        NotifyOfPropertyChange(() => HasTemplatePickerResults);
        NotifyOfPropertyChange(() => ShowAddDrawer);
    }

    /// <summary>
    /// Entry point for bindings. It passes no freshness check, so this selection always runs to
    /// completion.
    /// </summary>
    public async void SelectTemplate(PasswordVaultTemplateListItem template)
    {
        await SelectTemplateAsync(template);
    }

    /// <summary>
    /// Makes the list item's template active at once, fetches the full detail and falls back to the
    /// list item's template if the fetch fails. It caches the item type, starts the add flow and
    /// sets the site name. isLatestSelection is checked after each await so that a superseded
    /// selection stops; a null check means always proceed.
    /// </summary>
    private async Task SelectTemplateAsync(PasswordVaultTemplateListItem template, Func<bool> isLatestSelection = null)
    {
        if (template is null || string.IsNullOrWhiteSpace(template.Uuid))
        {
            return;
        }

        IsTemplatePickerLoading = true;

        try
        {
            {
                // Set before the network call so an active template exists even if the fetch below
                // fails.
                if (template.Template != null)
                {
                    _activeAddTemplate = template.Template;
                    _activeAddTemplateId = template.Template.Uuid ?? string.Empty;
                    _activeAddTemplatePrefillsContent = true;
                    RememberTemplateIcon(
                        template.Template.Uuid,
                        template.Template.Icon,
                        template.Template.IconPath,
                        template.IconUrl);
                }

                // With ConfigureAwait(false) the rest may run on a pool thread, which is why UI
                // work below goes through Application.Current.Dispatcher.
                var response = await VaultApiCalls.VaultGetTemplateAsync(template.Uuid).ConfigureAwait(false);
                if (isLatestSelection is not null && !isLatestSelection())
                {
                    return;
                }

                // A failed response or empty data falls back to the list item's template. Only
                // when both are missing is a warning shown, using the server message or "Failed to
                // load template.".
                var detail = response?.Success == true ? response.Data : null;
                if (detail is null)
                {
                    detail = template.Template;
                    if (detail is null)
                    {
                        var message = !string.IsNullOrWhiteSpace(response?.Message) ? response.Message : "Failed to load template.";
                        await Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show(message, "Template", MessageBoxButton.OK, MessageBoxImage.Warning));
                        return;
                    }
                }

                _activeAddTemplate = detail;
                _activeAddTemplateId = detail.Uuid ?? string.Empty;
                _activeAddTemplatePrefillsContent = true;
                RememberTemplateIcon(
                    detail.Uuid,
                    detail.Icon,
                    detail.IconPath,
                    template.IconUrl);

                // Prefers the detail's own type UUID, then the nested type's UUID. The type is
                // cached only when the nested type object is present.
                var resolvedTypeUuid = detail.VaultItemTypeUuid ?? detail.VaultItemType?.Uuid ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(resolvedTypeUuid) && detail.VaultItemType != null)
                {
                    _itemTypeDetailCache[resolvedTypeUuid] = detail.VaultItemType;
                }

                if (isLatestSelection is not null && !isLatestSelection())
                {
                    return;
                }

                // InvokeAsync yields the Task returned by BeginAddFlow, and the outer await waits
                // for that flow to finish. The title is chosen as detail name, then type name,
                // then "Template".
                await (await Application.Current.Dispatcher.InvokeAsync(() => BeginAddFlow(
                    !string.IsNullOrWhiteSpace(detail.Name) ? detail.Name : detail.VaultItemTypeName ?? "Template",
                    detail.VaultItemTypeCode ?? detail.VaultItemType?.Code,
                    resolvedTypeUuid))).ConfigureAwait(false);
                if (isLatestSelection is not null && !isLatestSelection())
                {
                    return;
                }

                // The site name falls back to the list item's title when the detail has no name.
                // It is assigned only after the add flow has completed.
                var templateName = string.IsNullOrWhiteSpace(detail.Name) ? template.Title : detail.Name;
                await Application.Current.Dispatcher.InvokeAsync(() => EditSiteName = templateName ?? string.Empty);
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception, from the fetch or from the add flow, is shown as a warning on the UI
            // thread.
            await Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show(ex.Message, "Template", MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        finally
        {
            // Also runs on every early return, so the loading flag never stays set. It goes
            // through the dispatcher because this code may be on a pool thread.
            await Application.Current.Dispatcher.InvokeAsync(() => IsTemplatePickerLoading = false);
        }
    }
}
