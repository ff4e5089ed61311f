/*
 * Loads a user's full billing history from a paged API into invoice rows and shows them filtered
 * by product: all, VPN, or password vault. RefreshAsync fetches every page, maps each record to an
 * InvoiceItem, and refills AllInvoices. ApplyFilter then rebuilds VisibleInvoices from AllInvoices
 * using the current filter key. The loading flag, status text and visible list together decide
 * whether the view shows the empty-filter message. The nested InvoiceItem works out which products
 * a record covers, and turns the record's raw fields into a title, date and euro amount for
 * display.
 */
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace Obdavex.ViewModels.HomeStack
{
    public class BillingInvoiceViewModel : Screen, Interfaces.IMainScreenTabItem
    {
        /// <summary>
        /// Filter keys held in _selectedFilter. The vault and vpn keys also serve as
        /// InvoiceItem.Category values, so the filter tests and the item categories share the same
        /// strings.
        /// </summary>
        private static readonly string InvoiceFilterAll = "all";
        private static readonly string InvoiceFilterVpn = "vpn";
        private static readonly string InvoiceFilterVault = "vault";

        private readonly HomeViewModel _homeViewModel;
        private bool _isLoadingInvoices;
        private string _selectedFilter = InvoiceFilterAll;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Starts loading straight away. Refresh does not block, so the collections exist before
        /// the first await and the view can bind to them while data loads.
        /// </summary>
        public BillingInvoiceViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Billing & Invoice";
            AllInvoices = new ObservableCollection<InvoiceItem>();
            VisibleInvoices = new ObservableCollection<InvoiceItem>();
            Refresh();
        }

        public Style Icon => null;
        public string Title => "Billing & Invoice";
        public Uri IconPath => null;
        public Uri IconPathSelected => null;

        public ObservableCollection<InvoiceItem> AllInvoices { get; }
        public ObservableCollection<InvoiceItem> VisibleInvoices { get; }

        public bool IsLoadingInvoices
        {
            get => _isLoadingInvoices;
            private set
            {
                // The early return skips repeat notifications. ShowFilterEmptyMessage depends on
                // this flag, so it is re-raised whenever the flag changes.
                if (_isLoadingInvoices == value) return;
                _isLoadingInvoices = value;
                NotifyOfPropertyChange(() => IsLoadingInvoices);
                NotifyOfPropertyChange(() => ShowFilterEmptyMessage);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                // Compares the incoming value but stores null as empty. A later empty assignment
                // after null therefore still notifies once.
                if (string.Equals(_statusMessage, value, StringComparison.Ordinal)) return;
                _statusMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => StatusMessage);
                NotifyOfPropertyChange(() => HasStatusMessage);
                NotifyOfPropertyChange(() => ShowFilterEmptyMessage);
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
        public bool HasVisibleInvoices => VisibleInvoices.Count > 0;
        /// <summary>
        /// Shows the empty-filter text only when nothing is loading, no rows match, and no error
        /// text is present, so the error and empty messages never appear together.
        /// </summary>
        public bool ShowFilterEmptyMessage => !IsLoadingInvoices && !HasVisibleInvoices && !HasStatusMessage;

        public string FilterEmptyMessage
        {
            get
            {
                if (IsVaultFilterSelected)
                    return "No invoice bills in Password Vault.";

                if (IsVpnFilterSelected)
                    return "No invoice bills in Secure VPN.";

                return "No invoice bills in All.";
            }
        }

        public bool IsAllFilterSelected => string.Equals(_selectedFilter, InvoiceFilterAll, StringComparison.OrdinalIgnoreCase);
        public bool IsVpnFilterSelected => string.Equals(_selectedFilter, InvoiceFilterVpn, StringComparison.OrdinalIgnoreCase);
        public bool IsVaultFilterSelected => string.Equals(_selectedFilter, InvoiceFilterVault, StringComparison.OrdinalIgnoreCase);

        public void GoBack()
        {
            _homeViewModel.CloseBillingInvoicePage();
        }

        public void ShowAll()
        {
            SetFilter(InvoiceFilterAll);
        }

        public void ShowVpn()
        {
            SetFilter(InvoiceFilterVpn);
        }

        public void ShowVault()
        {
            SetFilter(InvoiceFilterVault);
        }

        /// <summary>
        /// Entry point for the view and the constructor. Any exception raised inside RefreshAsync's
        /// try block becomes a status message rather than escaping this async void method.
        /// </summary>
        public async void Refresh()
        {
            await RefreshAsync();
        }

        private void SetFilter(string filter)
        {
            // A null filter falls back to showing all invoices. The selected-state flags and the
            // empty message are raised before the list is rebuilt.
            _selectedFilter = filter ?? InvoiceFilterAll;

            NotifyOfPropertyChange(() => IsAllFilterSelected);
            NotifyOfPropertyChange(() => IsVpnFilterSelected);
            NotifyOfPropertyChange(() => IsVaultFilterSelected);
            NotifyOfPropertyChange(() => FilterEmptyMessage);

            ApplyFilter();
        }

        /// <summary>
        /// The loading flag is set first and cleared in finally, so it drops even when a later page
        /// fails.
        /// </summary>
        private async Task RefreshAsync()
        {
            IsLoadingInvoices = true;
            StatusMessage = string.Empty;

            try
            {
                var response = await ApiManager.ApiCalls.GetBillingHistoryAsync(1);

                if (response?.Success == true)
                {
                    var combined = new List<ApiManager.BillingHistoryItem>(response.Data ?? new List<ApiManager.BillingHistoryItem>());
                    // A missing Meta counts as a single page. With LastPage 3, the loop asks for
                    // pages 2 and 3 and appends them in order.
                    var lastPage = response.Meta?.LastPage ?? 1;

                    for (int page = 2; page <= lastPage; page++)
                    {
                        var nextPage = await ApiManager.ApiCalls.GetBillingHistoryAsync(page);
                        // A failure on any later page throws. The catch then empties the list, so
                        // a partial history is never shown.
                        if (nextPage?.Success != true)
                            throw new InvalidOperationException("Unable to load complete billing history.");

                        if (nextPage.Data != null)
                            combined.AddRange(nextPage.Data);
                    }

                    // Replaces page 1's data with the merged list, so the mapping below handles
                    // all pages as one sequence.
                    response.Data = combined;
                }

                // Null records are dropped. A failed first response yields an empty list rather
                // than an exception.
                var invoices = response?.Success == true && response.Data != null
                    ? response.Data
                        .Where(item => item != null)
                        .Select(item => new InvoiceItem(item))
                        .ToList()
                    : new List<InvoiceItem>();

                AllInvoices.Clear();
                foreach (var invoice in invoices)
                    AllInvoices.Add(invoice);

                StatusMessage = response?.Success == true
                    ? string.Empty
                    : "Billing history is unavailable right now.";

                ApplyFilter();
            }
            catch (Exception)
            {
                // On any error, cached rows are discarded and the visible list is rebuilt empty
                // before the error text is set.
                AllInvoices.Clear();
                ApplyFilter();
                StatusMessage = "Billing history is unavailable right now.";
            }
            finally
            {
                IsLoadingInvoices = false;
            }
        }

        /// <summary>
        /// Rebuilds VisibleInvoices from scratch on every call. A combo invoice sets both flags, so
        /// it appears under the VPN filter and the Vault filter alike.
        /// </summary>
        private void ApplyFilter()
        {
            VisibleInvoices.Clear();

            var filteredInvoices = AllInvoices.Where(item =>
                IsAllFilterSelected
                || (IsVpnFilterSelected && item.IncludesVpn)
                || (IsVaultFilterSelected && item.IncludesVault));

            foreach (var invoice in filteredInvoices)
                VisibleInvoices.Add(invoice);

            NotifyOfPropertyChange(() => HasVisibleInvoices);
            NotifyOfPropertyChange(() => ShowFilterEmptyMessage);
            NotifyOfPropertyChange(() => FilterEmptyMessage);
        }

        public class InvoiceItem
        {
            /// <summary>
            /// Builds a row from a plain category string. "combo" sets both flags, "vault" sets
            /// only IncludesVault, and any other value, including null, sets only IncludesVpn.
            /// </summary>
            public InvoiceItem(string category, string title, string dateLabel, string amount)
            {
                Category = category;
                IncludesVault = string.Equals(category, InvoiceFilterVault, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(category, "combo", StringComparison.OrdinalIgnoreCase);
                IncludesVpn = string.Equals(category, InvoiceFilterVpn, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(category, "combo", StringComparison.OrdinalIgnoreCase)
                    || !IncludesVault;
                Title = title;
                DateLabel = dateLabel;
                Amount = amount;
            }

            public string Category { get; }
            public bool IncludesVpn { get; }
            public bool IncludesVault { get; }
            public string Title { get; }
            public string DateLabel { get; }
            public string Amount { get; }
            /// <summary>
            /// Only a Category exactly equal to "vault", ignoring case, gets the password icon.
            /// Combo rows use the general icon.
            /// </summary>
            public string IconPath => string.Equals(Category, InvoiceFilterVault, StringComparison.OrdinalIgnoreCase)
                ? "/Resources/Images/security-password-white.svg"
                : "/Resources/Images/security-white.svg";

            /// <summary>
            /// Builds a row from an API record, reading products from the plan's and the record's
            /// domain lists and from their single domains. Nulls at any level are skipped.
            /// </summary>
            public InvoiceItem(ApiManager.BillingHistoryItem billingHistory)
            {
                var allDomains = Enumerable.Empty<ApiManager.BusinessDomain>()
                    .Concat(billingHistory?.Plan?.BusinessDomains ?? Enumerable.Empty<ApiManager.BusinessDomain>())
                    .Concat(billingHistory?.BusinessDomains ?? Enumerable.Empty<ApiManager.BusinessDomain>())
                    .Concat(new[] { billingHistory?.Plan?.BusinessDomain, billingHistory?.BusinessDomain })
                    .Where(domain => domain != null)
                    .ToList();

                var isComboPlan = IsComboPlan(billingHistory);
                IncludesVault = isComboPlan
                    || allDomains.Any(IsVaultDomain);
                IncludesVpn = isComboPlan
                    || allDomains.Any(IsVpnDomain);

                // A record with no recognisable product is filed as VPN, so every row matches at
                // least one product filter.
                if (!IncludesVault && !IncludesVpn)
                    IncludesVpn = true;

                // Category is vault only for vault-only rows. A combo row is categorised as vpn
                // but still has both flags set.
                Category = IncludesVault && !IncludesVpn
                    ? InvoiceFilterVault
                    : InvoiceFilterVpn;

                // Title falls back from the plan name to the record's plan name, then the gateway
                // name, then a fixed label. Each value is trimmed.
                Title = !string.IsNullOrWhiteSpace(billingHistory?.Plan?.Name)
                    ? billingHistory.Plan.Name.Trim()
                    : !string.IsNullOrWhiteSpace(billingHistory?.PlanName)
                        ? billingHistory.PlanName.Trim()
                        : !string.IsNullOrWhiteSpace(billingHistory?.Gateway?.Name)
                            ? billingHistory.Gateway.Name.Trim()
                            : "Billing item";

                DateLabel = BuildDateLabel(billingHistory);
                Amount = BuildAmountLabel(billingHistory);
            }

            /// <summary>
            /// Reports a bundle when any non-blank name, type or slug contains "combo" or "bundle".
            /// It also does so when a single value mentions both VPN and vault/password, e.g. "VPN
            /// + Password Manager" in lower case holds both "vpn" and "password".
            /// </summary>
            private static bool IsComboPlan(ApiManager.BillingHistoryItem billingHistory)
            {
                var candidates = new[]
                {
                    billingHistory?.Plan?.Type,
                    billingHistory?.Plan?.Name,
                    billingHistory?.PlanName,
                    billingHistory?.Plan?.BusinessDomain?.Slug,
                    billingHistory?.Plan?.BusinessDomain?.Name,
                    billingHistory?.BusinessDomain?.Slug,
                    billingHistory?.BusinessDomain?.Name
                }.Where(value => !string.IsNullOrWhiteSpace(value));

                foreach (var candidate in candidates)
                {
                    var normalized = candidate.Trim().ToLowerInvariant();
                    if (normalized.IndexOf("combo", StringComparison.Ordinal) >= 0
                        || normalized.IndexOf("bundle", StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }

                    var hasVpn = normalized.IndexOf("vpn", StringComparison.Ordinal) >= 0;
                    var hasVault = normalized.IndexOf("vault", StringComparison.Ordinal) >= 0
                        || normalized.IndexOf("password", StringComparison.Ordinal) >= 0;
                    if (hasVpn && hasVault)
                        return true;
                }

                return false;
            }

            private static bool IsVaultDomain(ApiManager.BusinessDomain domain)
            {
                // The space between slug and name stops a match that spans both. A null domain
                // gives a blank string, which matches nothing.
                var normalized = ((domain?.Slug ?? string.Empty) + " " + (domain?.Name ?? string.Empty)).ToLowerInvariant();
                return normalized.IndexOf("vault", StringComparison.Ordinal) >= 0
                    || normalized.IndexOf("password", StringComparison.Ordinal) >= 0;
            }

            private static bool IsVpnDomain(ApiManager.BusinessDomain domain)
            {
                var normalized = ((domain?.Slug ?? string.Empty) + " " + (domain?.Name ?? string.Empty)).ToLowerInvariant();
                return normalized.IndexOf("vpn", StringComparison.Ordinal) >= 0;
            }

            private static string BuildDateLabel(ApiManager.BillingHistoryItem billingHistory)
            {
                // Payment date comes first, with creation date as the fallback. Both are parsed
                // with invariant culture, so text with no zone is read as UTC, and the result is
                // printed as day, full English month name and year.
                if (DateTime.TryParse(billingHistory?.PaymentDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var paymentDate))
                    return paymentDate.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);

                if (DateTime.TryParse(billingHistory?.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var createdDate))
                    return createdDate.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);

                return "No payment date";
            }

            private static string BuildAmountLabel(ApiManager.BillingHistoryItem billingHistory)
            {
                // A total is used only when it is above zero. Otherwise the line amount, then the
                // plan price, then 0 is used.
                var amount = (billingHistory?.AmountTotal > 0m ? billingHistory.AmountTotal : null)
                    ?? billingHistory?.Amount
                    ?? billingHistory?.Plan?.Price?.Amount
                    ?? 0m;

                // Prints up to two decimals with no trailing zeros, so 12.50 shows as "€12.5",
                // 12.00 as "€12" and 0 as "€0".
                return $"€{amount.ToString("0.##", CultureInfo.InvariantCulture)}";
            }
        }
    }
}
