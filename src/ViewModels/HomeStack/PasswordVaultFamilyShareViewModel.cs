/*
 * Drives the password vault family sharing page. It reads from the current session whether the
 * user is premium. A premium user who runs a family vault sees its member list; a free user sees a
 * pending invitation or the family they already belong to. RefreshAsync is the single reload path,
 * and invite, revoke, accept, decline and leave each call the API, set a status message and then
 * reload through it. Members come from two API responses merged by Uuid and become immutable
 * FamilyShareMemberItem rows. Identifiers entered in the invite overlay are kept locally and lent
 * to members whose email can't be resolved from server data.
 */
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>
    /// Screen used as a main tab item; it loads nothing until Refresh runs, and IsInitializing
    /// keeps every plan card hidden until that first reload finishes.
    /// </summary>
    public class PasswordVaultFamilyShareViewModel : Caliburn.Micro.Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Member limit used when the family vault response reports a MaxMembers of zero or less.
        /// </summary>
        private const int DefaultFamilyMemberLimit = 5;
        private readonly HomeViewModel _homeViewModel;

        private bool _isLoading;
        private bool _isSubmittingInvite;
        private bool _isStatusError;
        private string _ownerName;
        private string _ownerEmail;
        private int _familyMemberCount;
        private bool _isPremiumUser;
        private bool _canInviteFamilyMembers;
        private bool _isFamilyMemberElsewhere;
        private string _addedByDisplay;
        private string _addedOnDisplay;
        private bool _isPendingInvitation;
        private string _inviterDisplay;
        private bool _isRespondingToInvitation;
        private bool _isLeavingFamily;
        /// <summary>
        /// Starts true so all four Show...Card properties are false until the first RefreshAsync
        /// ends, whether it succeeds or throws.
        /// </summary>
        private bool _isInitializing = true;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Only ever set to this same text, here and in ApplyFamilyVaultSummary.
        /// </summary>
        private string _planBadgeText = "Unlimited Items";
        private int _familyMemberLimit = DefaultFamilyMemberLimit;
        /// <summary>
        /// Members reported inside the family vault response; ApplyFamilyVaultSummary stores them
        /// so PopulateMembers can merge them with the separate members list.
        /// </summary>
        private IReadOnlyList<VaultFamilyMember> _familyVaultMembers = Array.Empty<VaultFamilyMember>();
        /// <summary>
        /// Identifiers returned by the invite overlay, kept without duplicates (ignoring case) for
        /// the life of this view model. PopulateMembers lends them in order to members with no
        /// resolvable email, and a successful revoke removes the entry matching the revoked
        /// member's email.
        /// </summary>
        private readonly ObservableCollection<string> _pendingInvitedIdentifiers = new ObservableCollection<string>();

        /// <summary>
        /// Fills the owner header from saved settings and the premium flag from the session so the
        /// page has values before any network call; invites stay disabled until RefreshAsync checks
        /// that sharing is configured and the user owns the vault.
        /// </summary>
        public PasswordVaultFamilyShareViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
            DisplayName = "Password Vault";
            Members = new ObservableCollection<FamilyShareMemberItem>();
            OwnerName = ResolveDefaultOwnerName();
            OwnerEmail = ResolveDefaultOwnerEmail();
            IsPremiumUser = ResolvePremiumUser();
            CanInviteFamilyMembers = false;
        }

        public bool IsPremiumUser
        {
            get => _isPremiumUser;
            // IsFreeUser and ShowPremiumFamilyCard are computed from this value and have no
            // setters, so they are raised here too.
            private set
            {
                if (_isPremiumUser == value) return;

                _isPremiumUser = value;
                NotifyOfPropertyChange(() => IsPremiumUser);
                NotifyOfPropertyChange(() => IsFreeUser);
                NotifyOfPropertyChange(() => ShowPremiumFamilyCard);
            }
        }

        public bool IsFreeUser => !IsPremiumUser;

        public bool CanInviteFamilyMembers
        {
            get => _canInviteFamilyMembers;
            // EmptyStateText picks its wording from this flag, so it is raised alongside.
            private set
            {
                if (_canInviteFamilyMembers == value) return;

                _canInviteFamilyMembers = value;
                NotifyOfPropertyChange(() => CanInviteFamilyMembers);
                NotifyOfPropertyChange(() => EmptyStateText);
            }
        }

        /// <summary>
        /// True when the signed-in user is an active member of someone else's family vault.
        /// </summary>
        public bool IsFamilyMemberElsewhere
        {
            get => _isFamilyMemberElsewhere;
            // The upgrade card and the membership-info card split on this flag, so both are
            // raised.
            private set
            {
                if (_isFamilyMemberElsewhere == value) return;

                _isFamilyMemberElsewhere = value;
                NotifyOfPropertyChange(() => IsFamilyMemberElsewhere);
                NotifyOfPropertyChange(() => ShowFreeUpgradeCard);
                NotifyOfPropertyChange(() => ShowFreeMembershipInfoCard);
            }
        }

        public string AddedByDisplay
        {
            get => _addedByDisplay;
            private set
            {
                if (string.Equals(_addedByDisplay, value, StringComparison.Ordinal)) return;
                _addedByDisplay = value;
                NotifyOfPropertyChange(() => AddedByDisplay);
            }
        }

        public string AddedOnDisplay
        {
            get => _addedOnDisplay;
            // A null or blank value hides the date through HasAddedOnDisplay, which is raised here
            // for that reason.
            private set
            {
                if (string.Equals(_addedOnDisplay, value, StringComparison.Ordinal)) return;
                _addedOnDisplay = value;
                NotifyOfPropertyChange(() => AddedOnDisplay);
                NotifyOfPropertyChange(() => HasAddedOnDisplay);
            }
        }

        public bool HasAddedOnDisplay => !string.IsNullOrWhiteSpace(AddedOnDisplay);

        /// <summary>
        /// True when the signed-in free user has a pending family invitation awaiting their response.
        /// </summary>
        public bool IsPendingInvitation
        {
            get => _isPendingInvitation;
            private set
            {
                if (_isPendingInvitation == value) return;

                _isPendingInvitation = value;
                NotifyOfPropertyChange(() => IsPendingInvitation);
                NotifyOfPropertyChange(() => ShowInvitationCard);
            }
        }

        public string InviterDisplay
        {
            get => _inviterDisplay;
            private set
            {
                if (string.Equals(_inviterDisplay, value, StringComparison.Ordinal)) return;
                _inviterDisplay = value;
                NotifyOfPropertyChange(() => InviterDisplay);
            }
        }

        /// <summary>
        /// Busy flag shared by AcceptInvitation and DeclineInvitation; each returns at once while
        /// it is set, so only one response is in flight.
        /// </summary>
        public bool IsRespondingToInvitation
        {
            get => _isRespondingToInvitation;
            private set
            {
                if (_isRespondingToInvitation == value) return;

                _isRespondingToInvitation = value;
                NotifyOfPropertyChange(() => IsRespondingToInvitation);
            }
        }

        /// <summary>
        /// Held for the duration of LeaveFamily, which returns at once while it is set.
        /// </summary>
        public bool IsLeavingFamily
        {
            get => _isLeavingFamily;
            private set
            {
                if (_isLeavingFamily == value) return;

                _isLeavingFamily = value;
                NotifyOfPropertyChange(() => IsLeavingFamily);
            }
        }

        /// <summary>
        /// Every card flag needs IsInitializing to be false. A free user gets exactly one of the
        /// upgrade and membership-info cards, chosen by IsFamilyMemberElsewhere; the invitation
        /// card is independent, so a pending invitation shows alongside the upgrade card.
        /// </summary>
        public bool ShowInvitationCard => !IsInitializing && IsPendingInvitation;

        public bool ShowFreeUpgradeCard => !IsInitializing && IsFreeUser && !IsFamilyMemberElsewhere;

        public bool ShowFreeMembershipInfoCard => !IsInitializing && IsFreeUser && IsFamilyMemberElsewhere;

        public bool ShowPremiumFamilyCard => !IsInitializing && IsPremiumUser;

        /// <summary>
        /// Opens the pricing page through the shell so the system's default handler takes the
        /// address; a failure to launch becomes an error status instead of an exception.
        /// </summary>
        public void UpgradeToPremium()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vault-site.example/pricing/",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                SetStatus(
                    "Couldn't open the upgrade page. Please visit vault-site.example/pricing.",
                    true);
            }
        }

        /// <summary>
        /// Narrows to subscriptions whose business-domain slug contains "vault" or "password",
        /// ignoring case, then asks whether any is an active paid one. If no slug matches, every
        /// subscription is checked instead. For example, a user whose only subscription is a paid
        /// one with an unrelated slug still counts as premium. No subscriber or an empty list gives
        /// false.
        /// </summary>
        private static bool ResolvePremiumUser()
        {
            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions;
            if (subscriptions == null || subscriptions.Count == 0)
            {
                return false;
            }

            var vaultSubscriptions = subscriptions
                .Where(s => s?.BusinessDomain?.Slug?.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0
                    || s?.BusinessDomain?.Slug?.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            var candidates = vaultSubscriptions.Count > 0 ? vaultSubscriptions : subscriptions;

            return candidates.Any(IsActivePremiumSubscription);
        }

        /// <summary>
        /// A subscription counts only if it is non-null, active, not expired, and not classed as
        /// free by AuthSession.IsFreeSubscription.
        /// </summary>
        private static bool IsActivePremiumSubscription(NewSubscription subscription)
        {
            if (subscription == null) return false;
            if (!subscription.IsActive || subscription.IsExpired) return false;

            return !AuthSession.IsFreeSubscription(subscription);
        }

        /// <summary>
        /// Finds the subscription by the "vault" slug, then by "password-vault", and reads its
        /// plan's service field named "is_family_enabled" whose status is "active". Sharing is on
        /// only when that field's value, trimmed, equals "yes" ignoring case. A missing
        /// subscription, plan, list or field all give false.
        /// </summary>
        private static bool ResolveFamilySharingEnabled()
        {
            var subscription = AuthSession.FindSubscription("vault", true)
                ?? AuthSession.FindSubscription("password-vault", true);

            var serviceValue = subscription?.SubscriptionPlan?.ServiceFieldValues?
                .FirstOrDefault(value =>
                    value != null &&
                    string.Equals(value.Name, "is_family_enabled", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(value.Status, "active", StringComparison.OrdinalIgnoreCase));

            return string.Equals(serviceValue?.Value?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same slug filter as ResolvePremiumUser but with no fallback to other
        /// subscriptions. It prefers the first match AuthSession.IsActiveSubscription accepts,
        /// otherwise the first match. It returns null when there is no subscriber or nothing
        /// matches.
        /// </summary>
        private static NewSubscription GetVaultSubscription()
        {
            var subscriptions = AuthSession.CurrentSubscriber?.Subscriptions?
                .Where(subscription =>
                {
                    var slug = subscription?.BusinessDomain?.Slug;
                    return !string.IsNullOrWhiteSpace(slug)
                        && (slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0
                            || slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                })
                .ToList();

            if (subscriptions == null || subscriptions.Count == 0)
            {
                return null;
            }

            return subscriptions.FirstOrDefault(AuthSession.IsActiveSubscription)
                   ?? subscriptions.FirstOrDefault();
        }

        /// <summary>
        /// Members required by IMainScreenTabItem; this tab supplies no icon, style or icon paths.
        /// </summary>
        public System.Windows.Style Icon => null;

        public string Title => "Password Vault";

        public Uri IconPath => null;

        public Uri IconPathSelected => null;

        /// <summary>
        /// The collection instance never changes; PopulateMembers clears and refills it, so
        /// bindings to it stay attached.
        /// </summary>
        public ObservableCollection<FamilyShareMemberItem> Members { get; }

        public bool IsLoading
        {
            get => _isLoading;
            // IsContentReady and ShowEmptyState are computed from this flag. RefreshAsync also
            // uses it to refuse a second concurrent load.
            private set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => IsContentReady);
                NotifyOfPropertyChange(() => ShowEmptyState);
            }
        }

        public bool IsContentReady => !IsLoading;

        public bool IsInitializing
        {
            get => _isInitializing;
            // All four Show...Card properties read this flag, so each is raised when it flips.
            private set
            {
                if (_isInitializing == value) return;

                _isInitializing = value;
                NotifyOfPropertyChange(() => IsInitializing);
                NotifyOfPropertyChange(() => ShowFreeUpgradeCard);
                NotifyOfPropertyChange(() => ShowFreeMembershipInfoCard);
                NotifyOfPropertyChange(() => ShowPremiumFamilyCard);
                NotifyOfPropertyChange(() => ShowInvitationCard);
            }
        }



        public bool IsSubmittingInvite
        {
            get => _isSubmittingInvite;
            // Set by DeleteFamilyMember while a revoke request is in flight.
            private set
            {
                if (_isSubmittingInvite == value) return;
                _isSubmittingInvite = value;
                NotifyOfPropertyChange(() => IsSubmittingInvite);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            // Null is stored as an empty string, so the getter never returns null;
            // HasStatusMessage is computed from this value and is raised with it.
            private set
            {
                if (string.Equals(_statusMessage, value, StringComparison.Ordinal)) return;
                _statusMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => StatusMessage);
                NotifyOfPropertyChange(() => HasStatusMessage);
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        public bool IsStatusError
        {
            get => _isStatusError;
            // The three status brushes are computed from this flag on each read, so all three are
            // raised.
            private set
            {
                if (_isStatusError == value) return;

                _isStatusError = value;
                NotifyOfPropertyChange(() => IsStatusError);
                NotifyOfPropertyChange(() => StatusBackgroundBrush);
                NotifyOfPropertyChange(() => StatusBorderBrush);
                NotifyOfPropertyChange(() => StatusForegroundBrush);
            }
        }

        /// <summary>
        /// A new brush is built on every read from fixed colour strings, with one set for errors
        /// and one for normal messages.
        /// </summary>
        public Brush StatusBackgroundBrush => IsStatusError
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEECEB"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#272727"));

        public Brush StatusBorderBrush => IsStatusError
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAC5C1"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4D4D4D"));

        public Brush StatusForegroundBrush => IsStatusError
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AA3028"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));

        public string OwnerName
        {
            get => _ownerName;
            private set
            {
                if (string.Equals(_ownerName, value, StringComparison.Ordinal)) return;
                _ownerName = value;
                NotifyOfPropertyChange(() => OwnerName);
            }
        }

        public string OwnerEmail
        {
            get => _ownerEmail;
            private set
            {
                if (string.Equals(_ownerEmail, value, StringComparison.Ordinal)) return;
                _ownerEmail = value;
                NotifyOfPropertyChange(() => OwnerEmail);
            }
        }

        public string PlanBadgeText
        {
            get => _planBadgeText;
            private set
            {
                if (string.Equals(_planBadgeText, value, StringComparison.Ordinal)) return;
                _planBadgeText = value;
                NotifyOfPropertyChange(() => PlanBadgeText);
            }
        }

        /// <summary>
        /// Looks up the vault subscription on every read. With no matching subscription it reports
        /// false. This property and the two expiry properties below have no backing field, so
        /// RefreshAsync raises them by hand.
        /// </summary>
        public bool IsSubscriptionExpired
        {
            get
            {
                var subscription = GetVaultSubscription();
                return subscription != null && (subscription.IsExpired || !subscription.IsActive);
            }
        }

        /// <summary>
        /// When ExpireAt parses under the invariant culture, the label is "Expires on" or "Expired
        /// on" followed by a two-digit day, the full month name and a four-digit year. A missing or
        /// unparseable value gives "Active plan" or "Expired plan" instead. With no subscription at
        /// all the text is "Active plan", because IsSubscriptionExpired is false then.
        /// </summary>
        public string ExpiryLabel
        {
            get
            {
                var subscription = GetVaultSubscription();
                var raw = (subscription?.ExpireAt ?? string.Empty).Trim();

                if (DateTime.TryParse(
                        raw,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out var parsed))
                {
                    var state = IsSubscriptionExpired ? "Expired on" : "Expires on";
                    return string.Format(CultureInfo.InvariantCulture, "{0}: {1:dd MMMM yyyy}", state, parsed);
                }

                return IsSubscriptionExpired ? "Expired plan" : "Active plan";
            }
        }

        /// <summary>
        /// Returned as a colour string rather than a Brush, chosen by IsSubscriptionExpired.
        /// </summary>
        public string ExpiryForeground => IsSubscriptionExpired ? "#F04438" : "#E8E8E8";

        public int FamilyMemberLimit
        {
            get => _familyMemberLimit;
            // Values below 1 are raised to 1, so both 0 and -3 store 1. FamilyAccessLabel shows
            // this limit and is raised with it.
            private set
            {
                var normalized = Math.Max(1, value);
                if (_familyMemberLimit == normalized) return;
                _familyMemberLimit = normalized;
                NotifyOfPropertyChange(() => FamilyMemberLimit);
                NotifyOfPropertyChange(() => FamilyAccessLabel);
            }
        }

        /// <summary>
        /// The two-digit format pads small numbers: a count of 3 with a limit of 5 reads "Family
        /// Access (03/05)", while 12 stays "12". The count is a plain field with no setter, so
        /// every place that writes _familyMemberCount raises this label itself.
        /// </summary>
        public string FamilyAccessLabel
            => string.Format(CultureInfo.InvariantCulture, "Family Access ({0:00}/{1:00})", _familyMemberCount, FamilyMemberLimit);

        public bool HasMembers => Members.Count > 0;

        /// <summary>
        /// True only when loading has finished and Members is empty; PopulateMembers and the
        /// IsLoading setter raise it.
        /// </summary>
        public bool ShowEmptyState => !IsLoading && !HasMembers;

        public string EmptyStateText => CanInviteFamilyMembers
            ? "No family members found yet. Add one to start sharing."
            : "Family sharing is not enabled for your active subscription.";

        /// <summary>
        /// Fire-and-forget entry point for the view and for the invite callback; RefreshAsync does
        /// the work and ignores the call while a load is already running.
        /// </summary>
        public async void Refresh()
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Does nothing unless the last refresh enabled invites. The overlay's callback receives
        /// the invited identifier and records it once, ignoring case, for fallback display. It then
        /// reports success and starts a reload without awaiting it.
        /// </summary>
        public void ShowInviteEditor()
        {
            if (!CanInviteFamilyMembers) return;

            ClearStatus();
            var viewModel = new OverLayStack.FamilyShareInviteOverlayViewModel(_homeViewModel, message =>
            {
                if (!string.IsNullOrWhiteSpace(message) && !_pendingInvitedIdentifiers.Any(x => string.Equals(x, message, StringComparison.OrdinalIgnoreCase)))
                {
                    _pendingInvitedIdentifiers.Add(message);
                }

                SetStatus("Family invitation sent.", false);
                Refresh();
            });

            _homeViewModel.ShowOverlay(viewModel);
        }

        /// <summary>
        /// Ignores a null row or one without a Uuid. IsSubmittingInvite is held for the whole
        /// request and cleared in finally, so it resets after failures and exceptions too.
        /// </summary>
        public async void DeleteFamilyMember(FamilyShareMemberItem member)
        {
            if (member == null || string.IsNullOrWhiteSpace(member.MemberUuid)) return;

            ClearStatus();
            IsSubmittingInvite = true;
            try
            {
                var response = await VaultApiCalls.VaultRevokeFamilyMemberAsync(member.MemberUuid);

                // A null response counts as failure. The message prefers FullErrorMessage, then
                // Message, then fixed text; every API action in this class uses the same chain.
                if (response?.Success != true)
                {
                    SetStatus(response?.FullErrorMessage ?? response?.Message ?? "Could not revoke family share.", true);
                    return;
                }

                // Drop the matching cached invite so the next PopulateMembers can't lend it to
                // another member whose email is unresolved.
                if (!string.IsNullOrWhiteSpace(member.Email))
                {
                    var cached = _pendingInvitedIdentifiers.FirstOrDefault(x => string.Equals(x, member.Email, StringComparison.OrdinalIgnoreCase));
                    if (cached != null)
                        _pendingInvitedIdentifiers.Remove(cached);
                }

                SetStatus(response.Message ?? "Family share revoked.", false);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                IsSubmittingInvite = false;
            }
        }

        public void GoBack()
        {
            _homeViewModel.ClosePasswordVaultFamilySharePage();
        }

        /// <summary>
        /// Single reload path, in this order: reset status, re-read the session-derived plan state,
        /// then load either the free-user view or the owner's vault and members. Initialization
        /// ends only here, in finally.
        /// </summary>
        private async Task RefreshAsync()
        {
            // Re-entry guard: a call made while a load is running returns immediately without
            // queuing another.
            if (IsLoading) return;

            IsLoading = true;
            ClearStatus();
            // Premium state is re-read from the session on every reload, and the expiry properties
            // are raised because their values come from the same session data.
            IsPremiumUser = ResolvePremiumUser();
            NotifyOfPropertyChange(() => IsSubscriptionExpired);
            NotifyOfPropertyChange(() => ExpiryLabel);
            NotifyOfPropertyChange(() => ExpiryForeground);
            // The configured-sharing check is read before the try, and CanInviteFamilyMembers is
            // then cleared. This keeps the invite action disabled while loading and leaves it
            // disabled if loading fails.
            var configuredFamilySharing = ResolveFamilySharingEnabled();
            CanInviteFamilyMembers = false;

            try
            {
                // Free users never load member lists. The early return still runs the finally
                // block, so the loading and initializing flags are cleared on this path too.
                if (IsFreeUser)
                {
                    await RefreshFreeUserMembershipAsync();
                    return;
                }

                // Clears invitation state left over from a refresh made while the user was free.
                IsPendingInvitation = false;
                InviterDisplay = null;

                // Both requests start before either is awaited, so they run concurrently, and the
                // Result reads after WhenAll don't block. If either request faults, WhenAll
                // rethrows and the catch shows its message.
                var familyVaultTask = VaultApiCalls.VaultGetFamilyVaultAsync();
                var familyMembersTask = VaultApiCalls.VaultGetFamilyMembersAsync();

                await Task.WhenAll(familyVaultTask, familyMembersTask);

                // Invites open only when the plan has sharing enabled and the vault admin is the
                // signed-in user.
                CanInviteFamilyMembers = configuredFamilySharing && OwnsFamilyVault(familyVaultTask.Result);
                // Order matters here. ApplyFamilyVaultSummary stores the vault's own member list,
                // which PopulateMembers then merges. PopulateMembers also overwrites the member
                // count with the number of rows actually shown.
                ApplyFamilyVaultSummary(familyVaultTask.Result);
                PopulateMembers(familyMembersTask.Result);

                // A failed members response still leaves any members from the vault response on
                // screen; the failure is only reported.
                if (familyMembersTask.Result?.Success == false)
                    SetStatus(familyMembersTask.Result.FullErrorMessage ?? familyMembersTask.Result.Message ?? "Unable to load family members.", true);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                // Runs on every path, including exceptions and the free-user return, so the page
                // always leaves its loading state and the cards become visible.
                IsLoading = false;
                IsInitializing = false;
            }
        }

        /// <summary>
        /// True only for a successful response that has an admin user whose username, trimmed and
        /// ignoring case, equals the signed-in username. That username comes from the session
        /// subscriber, or from saved settings when the session has none. A blank username on both
        /// sides never counts as a match.
        /// </summary>
        private static bool OwnsFamilyVault(VaultFamilyVaultResponse response)
        {
            if (response?.Success != true || response.Data?.AdminVaultUser == null)
                return false;

            var currentUsername = AuthSession.CurrentSubscriber?.Username?.Trim();
            if (string.IsNullOrWhiteSpace(currentUsername))
                currentUsername = Properties.Settings.Default.Username?.Trim();

            return !string.IsNullOrWhiteSpace(currentUsername)
                   && string.Equals(
                       response.Data.AdminVaultUser.Username?.Trim(),
                       currentUsername,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success the password vault tab is asked for a forced refresh of its family-vault
        /// creation access before this page reloads. The tab is skipped when the home view model or
        /// the tab is null.
        /// </summary>
        public async void AcceptInvitation()
        {
            if (IsRespondingToInvitation) return;

            ClearStatus();
            IsRespondingToInvitation = true;
            try
            {
                var response = await VaultApiCalls.VaultAcceptFamilyInvitationAsync();
                if (response?.Success != true)
                {
                    SetStatus(response?.FullErrorMessage ?? response?.Message ?? "Could not accept the invitation.", true);
                    return;
                }

                SetStatus(response.Message ?? "Invitation accepted.", false);
                IsPendingInvitation = false;
                if (_homeViewModel?.PasswordVaultTab != null)
                    await _homeViewModel.PasswordVaultTab.RefreshFamilyVaultCreationAccessAsync(force: true);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                IsRespondingToInvitation = false;
            }
        }

        /// <summary>
        /// Same flow as AcceptInvitation without the tab refresh. InviterDisplay is also cleared,
        /// since no invitation remains.
        /// </summary>
        public async void DeclineInvitation()
        {
            if (IsRespondingToInvitation) return;

            ClearStatus();
            IsRespondingToInvitation = true;
            try
            {
                var response = await VaultApiCalls.VaultDeclineFamilyInvitationAsync();
                if (response?.Success != true)
                {
                    SetStatus(response?.FullErrorMessage ?? response?.Message ?? "Could not decline the invitation.", true);
                    return;
                }

                SetStatus(response.Message ?? "Invitation declined.", false);
                IsPendingInvitation = false;
                InviterDisplay = null;
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                IsRespondingToInvitation = false;
            }
        }

        /// <summary>
        /// On success the home view model's cached family members are cleared and the vault tab's
        /// access is force-refreshed before the page reloads. The leave action itself sends no
        /// member identifier.
        /// </summary>
        public async void LeaveFamily()
        {
            if (IsLeavingFamily) return;

            ClearStatus();
            IsLeavingFamily = true;
            try
            {
                var response = await VaultApiCalls.VaultLeaveFamilyVaultAsync();
                if (response?.Success != true)
                {
                    SetStatus(response?.FullErrorMessage ?? response?.Message ?? "Could not leave the family.", true);
                    return;
                }

                _homeViewModel?.ClearCachedVaultFamilyMembers();
                if (_homeViewModel?.PasswordVaultTab != null)
                    await _homeViewModel.PasswordVaultTab.RefreshFamilyVaultCreationAccessAsync(force: true);
                SetStatus(response.Message ?? "You left the family.", false);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                IsLeavingFamily = false;
            }
        }

        /// <summary>
        /// A pending invitation takes priority. When none is pending, the family vault is fetched
        /// to see whether the user already belongs to one. This method never sets a status message.
        /// </summary>
        private async Task RefreshFreeUserMembershipAsync()
        {
            try
            {
                var invitationResponse = await VaultApiCalls.VaultGetPendingInvitationAsync();
                var invitation = invitationResponse?.Success == true ? invitationResponse.Data : null;
                var isPending = invitation != null
                    && string.Equals(invitation.Status?.Trim(), "pending", StringComparison.OrdinalIgnoreCase);

                // Only a successful response whose invitation status is "pending" (trimmed,
                // ignoring case) lands here. The inviter shown is the vault admin's username or
                // generic text, and it is also used as AddedByDisplay.
                if (isPending)
                {
                    var adminUsername = invitation.FamilyVault?.AdminUsername?.Trim();
                    InviterDisplay = !string.IsNullOrWhiteSpace(adminUsername) ? adminUsername : "a family member";
                    AddedByDisplay = InviterDisplay;
                    AddedOnDisplay = null;
                    IsPendingInvitation = true;
                    IsFamilyMemberElsewhere = false;
                    return;
                }

                var response = await VaultApiCalls.VaultGetFamilyVaultAsync();
                var data = response?.Success == true ? response.Data : null;
                // The user's own entry is looked up in the vault's member list so its dates can be
                // shown as the joining date.
                var selfMember = FindSelfMember(data?.Members);
                var adminUsernameFallback = data?.AdminVaultUser?.Username?.Trim();

                // Membership needs both a list entry matching the signed-in user and a non-empty
                // admin username. Otherwise every membership and invitation field is reset.
                if (selfMember != null && !string.IsNullOrWhiteSpace(adminUsernameFallback))
                {
                    AddedByDisplay = adminUsernameFallback;
                    AddedOnDisplay = FormatFamilyMemberDate(selfMember);
                    IsPendingInvitation = false;
                    IsFamilyMemberElsewhere = true;
                }
                else
                {
                    IsFamilyMemberElsewhere = false;
                    IsPendingInvitation = false;
                    AddedByDisplay = null;
                    AddedOnDisplay = null;
                    InviterDisplay = null;
                }
            }
            catch (Exception)
            {
                // Any exception hides the membership-info and invitation cards instead of
                // reporting a status.
                IsFamilyMemberElsewhere = false;
                IsPendingInvitation = false;
                AddedOnDisplay = null;
            }
        }

        /// <summary>
        /// Takes the first non-blank date in this order: accepted, created, invited, then the same
        /// three keys from AdditionalData. It parses with the invariant culture, falls back to the
        /// current culture, and formats as two-digit day, short month name and four-digit year.
        /// Null means no date or an unparseable one.
        /// </summary>
        private static string FormatFamilyMemberDate(VaultFamilyMember member)
        {
            var raw = FirstNonEmptyDate(
                member?.AcceptedAt,
                member?.CreatedAt,
                member?.InvitedAt,
                ExtractAdditional(member, "accepted_at"),
                ExtractAdditional(member, "created_at"),
                ExtractAdditional(member, "invited_at"));

            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                && !DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return null;
            }

            return parsed.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when every value is null or whitespace; the chosen value is returned
        /// untrimmed.
        /// </summary>
        private static string FirstNonEmptyDate(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Matches only against the username saved in settings, not the session subscriber. That
        /// value, trimmed and ignoring case, is compared with six identity fields, so a saved email
        /// also matches a member whose Email or RecipientEmail holds it.
        /// </summary>
        private static VaultFamilyMember FindSelfMember(IEnumerable<VaultFamilyMember> members)
        {
            if (members == null) return null;

            var currentUsername = Properties.Settings.Default.Username?.Trim();
            if (string.IsNullOrWhiteSpace(currentUsername)) return null;

            return members.FirstOrDefault(m =>
                string.Equals(m?.Username?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m?.Email?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m?.RecipientEmail?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m?.VaultUser?.Username?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m?.Subscriber?.Username?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m?.Subscriber?.Email?.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With no data, the count falls back to the current row count and only the label is
        /// raised. The owner header, limit and stored vault members are then left as they were.
        /// </summary>
        private void ApplyFamilyVaultSummary(VaultFamilyVaultResponse response)
        {
            if (response?.Data == null)
            {
                _familyMemberCount = Members.Count;
                NotifyOfPropertyChange(() => FamilyAccessLabel);
                return;
            }

            var data = response.Data;
            // A MaxMembers of zero or less uses the default limit, and a MemberCount below zero
            // uses the current row count.
            FamilyMemberLimit = data.MaxMembers > 0 ? data.MaxMembers : DefaultFamilyMemberLimit;
            _familyMemberCount = data.MemberCount >= 0 ? data.MemberCount : Members.Count;
            _familyVaultMembers = (IReadOnlyList<VaultFamilyMember>)data.Members ?? Array.Empty<VaultFamilyMember>();

            // The owner name comes from the session subscriber's FullName, then the vault's Name,
            // then the settings-based default.
            var currentUsername = AuthSession.CurrentSubscriber?.FullName?.Trim();
            if (string.IsNullOrWhiteSpace(currentUsername))
            {
                currentUsername = !string.IsNullOrWhiteSpace(data.Name) ? data.Name.Trim() : ResolveDefaultOwnerName();
            }

            var ownerName = currentUsername;

            // The owner email shows the vault admin's username, falling back to the saved settings
            // username.
            var ownerEmail = !string.IsNullOrWhiteSpace(data.AdminVaultUser?.Username)
                ? data.AdminVaultUser.Username.Trim()
                : ResolveDefaultOwnerEmail();

            var planName = "Unlimited Items";

            OwnerName = ownerName;
            OwnerEmail = ownerEmail;
            PlanBadgeText = planName;

            NotifyOfPropertyChange(() => FamilyAccessLabel);
        }

        /// <summary>
        /// Rebuilds Members from the merged server records, lending pending invite identifiers to
        /// rows without a resolvable email. It then sets the count to the rows shown and raises the
        /// properties that depend on the list.
        /// </summary>
        private void PopulateMembers(VaultFamilyMembersResponse response)
        {
            Members.Clear();

            // A copy is needed because ResolveFallbackIdentifier removes entries as it hands them
            // out, and the cached list must keep them.
            var fallbackIdentifiers = _pendingInvitedIdentifiers.ToList();
            var mergedMembers = BuildMergedMembers(response?.Data, _familyVaultMembers);

            // The home view model's cache receives the merged server records before any fallback
            // identifiers are applied.
            _homeViewModel.SetCachedVaultFamilyMembers(mergedMembers);

            if (mergedMembers.Count > 0)
            {
                foreach (var member in mergedMembers.Where(item => item != null))
                {
                    var fallbackEmail = ResolveFallbackIdentifier(member, fallbackIdentifiers);
                    Members.Add(new FamilyShareMemberItem(member, fallbackEmail));
                }
            }

            _familyMemberCount = Members.Count;

            NotifyOfPropertyChange(() => HasMembers);
            NotifyOfPropertyChange(() => ShowEmptyState);
            NotifyOfPropertyChange(() => FamilyAccessLabel);
        }

        /// <summary>
        /// Keys are member Uuids compared ignoring case. Vault members are added first and the
        /// members response second, so when ScoreMember ties, the record from the members response
        /// wins.
        /// </summary>
        private static List<VaultFamilyMember> BuildMergedMembers(
            IEnumerable<VaultFamilyMember> memberResponse,
            IEnumerable<VaultFamilyMember> familyVaultMembers)
        {
            var mergedMembers = new Dictionary<string, VaultFamilyMember>(StringComparer.OrdinalIgnoreCase);

            AddMembers(mergedMembers, familyVaultMembers);
            AddMembers(mergedMembers, memberResponse);

            return mergedMembers.Values.ToList();
        }

        private static void AddMembers(
            IDictionary<string, VaultFamilyMember> target,
            IEnumerable<VaultFamilyMember> source)
        {
            if (target == null || source == null) return;

            foreach (var member in source.Where(x => x != null))
            {
                // A member without a Uuid gets a fresh random key, so it is never merged and
                // always becomes its own row.
                var key = !string.IsNullOrWhiteSpace(member.Uuid)
                    ? member.Uuid.Trim()
                    : Guid.NewGuid().ToString("N");

                if (!target.TryGetValue(key, out var existing))
                {
                    target[key] = member;
                    continue;
                }

                target[key] = SelectPreferredMember(existing, member);
            }
        }

        /// <summary>
        /// Either side may be null, and the other is returned. Ties go to the second argument.
        /// </summary>
        private static VaultFamilyMember SelectPreferredMember(VaultFamilyMember first, VaultFamilyMember second)
        {
            if (first == null) return second;
            if (second == null) return first;

            var firstScore = ScoreMember(first);
            var secondScore = ScoreMember(second);

            return secondScore >= firstScore ? second : first;
        }

        /// <summary>
        /// Adds 4 for a resolvable display email, 3 for a vault-user username, 2 if Email, Username
        /// or RecipientEmail is set, and 1 for non-empty AdditionalData. For example, a record with
        /// only Email set scores 4 + 2 = 6, while one with Email and a vault-user username scores
        /// 9.
        /// </summary>
        private static int ScoreMember(VaultFamilyMember member)
        {
            if (member == null) return 0;

            var score = 0;

            // "Unknown member" is the sentinel ResolveEmail returns when nothing is found, so it
            // must not earn points.
            if (!string.IsNullOrWhiteSpace(FamilyShareMemberItem.ResolveEmail(member, null)) &&
                !string.Equals(FamilyShareMemberItem.ResolveEmail(member, null), "Unknown member", StringComparison.Ordinal))
            {
                score += 4;
            }

            if (!string.IsNullOrWhiteSpace(member.VaultUser?.Username))
                score += 3;

            if (!string.IsNullOrWhiteSpace(member.Email) ||
                !string.IsNullOrWhiteSpace(member.Username) ||
                !string.IsNullOrWhiteSpace(member.RecipientEmail))
            {
                score += 2;
            }

            if (member.AdditionalData != null && member.AdditionalData.Count > 0)
                score += 1;

            return score;
        }

        private void ClearStatus()
        {
            StatusMessage = string.Empty;
            IsStatusError = false;
        }

        /// <summary>
        /// The error flag is set before the message, so the brushes are already correct when the
        /// message change is raised.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            IsStatusError = isError;
            StatusMessage = message;
        }

        /// <summary>
        /// Uses the settings full name, then the settings username, then fixed text, each trimmed.
        /// </summary>
        private static string ResolveDefaultOwnerName()
        {
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.FullName))
                return Properties.Settings.Default.FullName.Trim();

            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.Username))
                return Properties.Settings.Default.Username.Trim();

            return "Password Vault";
        }

        /// <summary>
        /// Uses the settings username, trimmed, or fixed text when it is blank.
        /// </summary>
        private static string ResolveDefaultOwnerEmail()
        {
            return string.IsNullOrWhiteSpace(Properties.Settings.Default.Username)
                ? "No email available"
                : Properties.Settings.Default.Username.Trim();
        }

        /// <summary>
        /// Members with a resolvable email get null. Any other member takes the first remaining
        /// identifier, which is removed from the list. With two unresolved members and identifiers
        /// ["a", "b"], the first gets "a" and the second "b"; a third gets null and displays
        /// "Unknown member".
        /// </summary>
        private static string ResolveFallbackIdentifier(VaultFamilyMember member, List<string> fallbackIdentifiers)
        {
            var resolved = FamilyShareMemberItem.ResolveEmail(member, null);
            if (!string.IsNullOrWhiteSpace(resolved) &&
                !string.Equals(resolved, "Unknown member", StringComparison.Ordinal))
                return null;

            if (fallbackIdentifiers == null || fallbackIdentifiers.Count == 0)
                return null;

            var fallback = fallbackIdentifiers[0];
            fallbackIdentifiers.RemoveAt(0);
            return fallback;
        }

        /// <summary>
        /// Returns the trimmed text for key in AdditionalData, or null when the dictionary, key or
        /// text is missing or blank.
        /// </summary>
        private static string ExtractAdditional(VaultFamilyMember member, string key)
        {
            if (member?.AdditionalData == null || string.IsNullOrWhiteSpace(key)) return null;
            if (!member.AdditionalData.TryGetValue(key, out var value)) return null;

            var text = value?.ToString();
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Immutable display row whose text and brushes are all computed once in the constructor
        /// from the member record.
        /// </summary>
        public class FamilyShareMemberItem
        {
            public FamilyShareMemberItem(VaultFamilyMember member, string fallbackEmail)
            {
                Email = ResolveEmail(member, fallbackEmail);
                MemberUuid = member?.Uuid;
                // A blank status is treated as "active", which gives the active label and detail.
                var status = string.IsNullOrWhiteSpace(member.Status) ? "active" : member.Status.Trim();
                Status = status;
                StatusLabel = BuildStatusLabel(status);
                StatusDetail = BuildStatusDetail(status);
                StatusBackground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetStatusBackground(status)));
                StatusForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(GetStatusForeground(status)));
            }

            public string Email { get; }
            public string MemberUuid { get; }
            public string Status { get; }
            public string StatusLabel { get; }
            public string StatusDetail { get; }
            public Brush StatusBackground { get; }
            public Brush StatusForeground { get; }

            /// <summary>
            /// Takes the first non-blank value from the member's direct fields, then AdditionalData
            /// and its nested objects, then the supplied fallback, and trims it. When every source
            /// is blank it returns "Unknown member". ScoreMember and ResolveFallbackIdentifier
            /// compare against that exact text, so the three must stay in step.
            /// </summary>
            public static string ResolveEmail(VaultFamilyMember member, string fallbackEmail)
            {
                var value = FirstNonEmpty(
                    member?.Email,
                    member?.Username,
                    member?.RecipientEmail,
                    member?.VaultUser?.Username,
                    member?.Subscriber?.Email,
                    member?.Subscriber?.Username,
                    ExtractAdditional(member, "email"),
                    ExtractAdditional(member, "username"),
                    ExtractNestedAdditional(member, "vault_user", "username"),
                    ExtractNestedAdditional(member, "subscriber", "email"),
                    ExtractNestedAdditional(member, "subscriber", "username"),
                    fallbackEmail);

                return string.IsNullOrWhiteSpace(value) ? "Unknown member" : value.Trim();
            }

            /// <summary>
            /// "pending" gives "Pending" and "accepted" gives "Active". Anything else is
            /// title-cased from lower case, so "REVOKED" becomes "Revoked" and the default "active"
            /// becomes "Active".
            /// </summary>
            private static string BuildStatusLabel(string status)
            {
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)) return "Pending";
                if (string.Equals(status, "accepted", StringComparison.OrdinalIgnoreCase)) return "Active";
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status.ToLowerInvariant());
            }

            /// <summary>
            /// "active" and "accepted" share the ready text, "pending" shows that an invitation was
            /// sent, and any other status gets generic text.
            /// </summary>
            private static string BuildStatusDetail(string status)
            {
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)) return "Invitation sent";
                if (string.Equals(status, "accepted", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)) return "Ready for secure sharing";
                return "Family member status";
            }

            /// <summary>
            /// Pending rows use one colour pair and all other statuses share another.
            /// </summary>
            private static string GetStatusBackground(string status)
            {
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)) return "#FAFAFA";
                return "#4D4D4D";
            }

            private static string GetStatusForeground(string status)
            {
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)) return "#202020";
                return "#FFFFFF";
            }

            private static string FirstNonEmpty(params string[] values)
            {
                return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            }

            private static string ExtractAdditional(VaultFamilyMember member, string key)
            {
                if (member?.AdditionalData == null || string.IsNullOrWhiteSpace(key)) return null;
                if (!member.AdditionalData.TryGetValue(key, out var value)) return null;

                var text = value?.ToString();
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }

            /// <summary>
            /// Looks up parentKey in AdditionalData, indexes that value by childKey and returns the
            /// trimmed text. It returns null if any key, value or the resulting text is missing or
            /// blank.
            /// </summary>
            private static string ExtractNestedAdditional(VaultFamilyMember member, string parentKey, string childKey)
            {
                if (member?.AdditionalData == null ||
                    string.IsNullOrWhiteSpace(parentKey) ||
                    string.IsNullOrWhiteSpace(childKey))
                {
                    return null;
                }

                if (!member.AdditionalData.TryGetValue(parentKey, out var value)) return null;

                var text = value?[childKey]?.ToString();
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
        }

    }
}
