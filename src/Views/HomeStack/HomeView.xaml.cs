/*
 * Code-behind for the home screen. It turns HomeViewModel and PasswordVaultTab state into
 * horizontal slides and opacity fades, routes mouse and keyboard input to those view models, and
 * locks the vault after a period of inactivity. DataContextChanged moves the view-model
 * subscriptions, and property-change handlers then start TranslateTransform or opacity animations.
 * Busy flags such as _isVaultPanelAnimating and _isGlobalOverlayAnimating make an overlapping
 * request return early, so it does not start a second animation. Once the host window has an HWND,
 * a window hook reads native WM_DROPFILES drops and passes a single file path to the vault.
 * Application-wide input preprocessing stamps the last activity time, and a one-second
 * DispatcherTimer compares that time against the timeout chosen in the settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.ViewModels.HomeStack.SettingsStack;
using ReactiveUI;
using PasswordVaultViewModel = Obdavex.ViewModels.HomeStack.PasswordVaultViewModel;

namespace Obdavex.Views.HomeStack
{
    public partial class HomeView
    {
        /// <summary>
        /// Win32 values for ChangeWindowMessageFilterEx: the allow action, plus the three window
        /// messages that are let through the User Interface Privilege Isolation filter so shell
        /// file drops can reach this window when it runs elevated.
        /// </summary>
        private const uint MsgFilterAllow = 0x00000001;
        private const uint WmDropFiles = 0x0233;
        private const uint WmCopyData = 0x004A;
        private const uint WmCopyGlobalData = 0x0049;

        /// <summary>
        /// True while the large side panel slides. The large-panel open path, the drawer close
        /// handler and CloseLargeSidePanelAsync all return at once while it is set, so overlapping
        /// requests are dropped, not queued.
        /// </summary>
        private bool _isVaultPanelAnimating = false;
        /// <summary>
        /// One-shot guards. Loaded can fire again each time the view re-enters the tree, but the
        /// message filter and the window hook are applied only once per view instance.
        /// </summary>
        private bool _dragDropMessageFilterApplied;
        private bool _legacyFileDropRegistered;
        /// <summary>
        /// Source of the host window that HomeViewWindowProc is added to as a hook.
        /// </summary>
        private HwndSource _homeViewHwndSource;
        /// <summary>
        /// The view model whose events are currently subscribed. DataContextChanged uses it to
        /// unsubscribe the previous instance before subscribing the new one.
        /// </summary>
        private HomeViewModel _subscribedHomeVm;
        private readonly DispatcherTimer _vaultAutoLockTimer;
        /// <summary>
        /// The AttachmentCardBorder from the edit overlay template that currently carries the click
        /// handler. It is compared by reference, so the handler moves over when the template
        /// produces a new border.
        /// </summary>
        private Border _editOverlayAttachmentCardBorder;
        /// <summary>
        /// True while one deferred attach is queued on the dispatcher. Repeated Loaded or
        /// ShowEditOverlay events then queue at most one retry.
        /// </summary>
        private bool _editOverlayAttachDeferredScheduled;
        /// <summary>
        /// Records whether the static InputManager.PreProcessInput event is subscribed, so Loaded
        /// and Unloaded add and remove it exactly once.
        /// </summary>
        private bool _isVaultAutoLockTrackingAttached;
        /// <summary>
        /// Set while AutoLockVaultDueToInactivity runs. Input and timer ticks raised during the
        /// lock are then neither counted as activity nor allowed to start the lock again.
        /// </summary>
        private bool _isVaultAutoLockExecuting;
        /// <summary>
        /// True only while the account panel fades out. A further close request during the fade
        /// collapses the panel at once instead of starting a second fade.
        /// </summary>
        private bool _isAccountPanelAnimating;
        /// <summary>
        /// True while the global overlay fades out after a close request.
        /// UpdateGlobalOverlayOpenAnimation leaves a running fade alone unless the overlay is being
        /// shown again.
        /// </summary>
        private bool _isGlobalOverlayAnimating;
        /// <summary>
        /// Guards CloseSettingsChildOverlayAsync, so a second close request during the slide-out
        /// does nothing.
        /// </summary>
        private bool _isSettingsChildOverlayAnimating;
        /// <summary>
        /// Set while calendars are filled from the view model. The SelectedDatesChanged events
        /// raised by that filling are then not taken as user picks.
        /// </summary>
        private bool _isSyncingActivityLogCalendars;
        /// <summary>
        /// Duration shared by the global overlay's fade-in and fade-out, so a reopen and a close
        /// take equal time.
        /// </summary>
        private const int GlobalOverlayFadeDurationMs = 380;
        /// <summary>
        /// Completion source of the close currently in progress, awaited by whoever requested it.
        /// It is resolved when the fade ends, or by the open path when the overlay is shown again
        /// before the fade finishes.
        /// </summary>
        private TaskCompletionSource<bool> _globalOverlayCloseCompletion;

        /// <summary>
        /// Allows one message through the User Interface Privilege Isolation filter for a single
        /// window, using the action given.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);

        /// <summary>
        /// Marks the window as accepting shell file drops, so the shell posts WM_DROPFILES to it.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void DragAcceptFiles(IntPtr hWnd, bool fAccept);

        /// <summary>
        /// Called with iFile set to uint.MaxValue, it returns the number of dropped files. Called
        /// with a null buffer, it returns one path's length in characters, not counting the
        /// terminating null. Otherwise it copies that path into the buffer.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, int cch);

        /// <summary>
        /// Releases the memory the shell allocated for a drop handle; the handle must not be used
        /// afterwards.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void DragFinish(IntPtr hDrop);

        /// <summary>
        /// Only element-local handlers are attached here. The static input source and the
        /// application settings are subscribed on Loaded and released on Unloaded, so a view that
        /// has left the tree does not keep counting input.
        /// </summary>
        public HomeView()
        {
            InitializeComponent();

            this.DataContextChanged += HomeView_DataContextChanged;

            this.Loaded += HomeView_Loaded;
            this.Unloaded += HomeView_Unloaded;
            // The edit overlay can load later than the view. Its own Loaded event therefore
            // retries hooking the attachment card.
            HomeViewEditOverlayControl.Loaded += HomeViewEditOverlayControl_Loaded;

            // Keep one-second granularity while avoiding background thread churn.
            _vaultAutoLockTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // A tick only measures elapsed time against the timeout. Activity is recorded by input
            // preprocessing, not by the timer.
            _vaultAutoLockTimer.Tick += VaultAutoLockTimer_Tick;
        }

        /// <summary>
        /// Runs each time the view enters the tree. The drop filter needs the host window, which
        /// Window.GetWindow can find only after loading. The drawers, account panel, global overlay
        /// and edit host are snapped to the view-model state without animation, so later property
        /// changes animate from a known position. Auto-lock tracking comes last and resets the idle
        /// clock.
        /// </summary>
        private void HomeView_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureElevatedDragDropMessagesAllowed();
            AttachEditOverlayAttachmentCardHandler();
            ScheduleEditOverlayDeferredAttach();
            SyncHiddenVaultDrawerOffsets();
            ResetSettingsChildOverlayX();
            SyncAccountPanelVisualState();
            SyncGlobalOverlayVisualState();
            SyncEditOverlayContentHost(forceClear: true);
            InitializeVaultAutoLockTracking();
        }

        /// <summary>
        /// Detaches from the static InputManager and the application settings, whose events would
        /// otherwise keep referencing this view and keep driving the timer after it leaves the
        /// tree. Loaded reattaches both and restarts the timer when needed.
        /// </summary>
        private void HomeView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_isVaultAutoLockTrackingAttached)
            {
                InputManager.Current.PreProcessInput -= Current_PreProcessInput;
                _isVaultAutoLockTrackingAttached = false;
            }

            Obdavex.Properties.Settings.Default.PropertyChanged -= Settings_Default_PropertyChanged;
            _vaultAutoLockTimer.Stop();
        }

        private void HomeViewEditOverlayControl_Loaded(object sender, RoutedEventArgs e)
        {
            AttachEditOverlayAttachmentCardHandler();
            ScheduleEditOverlayDeferredAttach();
        }

        /// <summary>
        /// Meant to be called on every Loaded. The flag prevents a second PreProcessInput
        /// subscription, and the settings subscription is removed before it is added, so exactly
        /// one remains.
        /// </summary>
        private void InitializeVaultAutoLockTracking()
        {
            if (!_isVaultAutoLockTrackingAttached)
            {
                InputManager.Current.PreProcessInput += Current_PreProcessInput;
                _isVaultAutoLockTrackingAttached = true;
            }

            // Removing a handler that was never added has no effect, so this pair leaves exactly
            // one subscription however often it runs.
            Obdavex.Properties.Settings.Default.PropertyChanged -= Settings_Default_PropertyChanged;
            Obdavex.Properties.Settings.Default.PropertyChanged += Settings_Default_PropertyChanged;

            ApplyVaultAutoLockState(resetActivity: true);
        }

        /// <summary>
        /// When UiDispatcher.DeferIfRequired reports that it re-posted the call, this invocation
        /// returns and the re-posted one does the work. Changes to any other setting are ignored.
        /// </summary>
        private void Settings_Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (UiDispatcher.DeferIfRequired(() => Settings_Default_PropertyChanged(sender, e))) return;

            if (e.PropertyName != nameof(Obdavex.Properties.Settings.Default.VaultAutoLockOption))
                return;

            // The idle clock restarts on an option change. For example, after ten idle minutes
            // under a one-hour timeout, switching to 30 seconds still waits a full 30 seconds
            // before locking.
            ApplyVaultAutoLockState(resetActivity: true);
        }

        /// <summary>
        /// PreProcessInput sees input on this dispatcher thread before it is routed. Activity in
        /// any element counts, not only activity inside this view.
        /// </summary>
        private void Current_PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            // Input raised while the lock is running does not count as activity.
            if (_isVaultAutoLockExecuting)
                return;

            InputEventArgs inputEventArgs = e?.StagingItem?.Input;

            // For the keyboard, only key-down counts. Key-up, and other KeyboardEventArgs such as
            // focus changes, end processing here without registering activity.
            if (inputEventArgs is KeyboardEventArgs)
            {
                if (inputEventArgs.RoutedEvent == Keyboard.KeyDownEvent)
                    RegisterVaultActivity();

                return;
            }

            if (inputEventArgs is not MouseEventArgs mouseEventArgs)
                return;

            // Moves, button presses and releases (MouseButtonEventArgs covers both) and wheel
            // turns count as activity. Other mouse events, such as enter and leave, do not.
            if (mouseEventArgs.RoutedEvent == Mouse.MouseMoveEvent ||
                mouseEventArgs is MouseButtonEventArgs ||
                mouseEventArgs is MouseWheelEventArgs)
            {
                RegisterVaultActivity();
            }
        }

        /// <summary>
        /// Runs for every qualifying input, which can be many times a second during mouse movement.
        /// It only stamps the time and starts the timer if the timer should be running but has
        /// stopped.
        /// </summary>
        private void RegisterVaultActivity()
        {
            _lastVaultActivityUtc = DateTime.UtcNow;
            ApplyVaultAutoLockState(resetActivity: false);
        }

        /// <summary>
        /// UTC is used so that daylight-saving changes to local time do not shift the elapsed-time
        /// comparison.
        /// </summary>
        private DateTime _lastVaultActivityUtc = DateTime.UtcNow;

        /// <summary>
        /// Starts the timer when a timeout is selected and the vault is unlocked, and stops it
        /// otherwise. The IsEnabled check leaves a running timer untouched. When resetActivity is
        /// true, the idle period starts again from now.
        /// </summary>
        private void ApplyVaultAutoLockState(bool resetActivity)
        {
            if (resetActivity)
                _lastVaultActivityUtc = DateTime.UtcNow;

            // Both the tab's own flag and the static VaultSession must report unlocked. An
            // unrecognised option gives a null timeout, which alone stops tracking.
            bool shouldTrack =
                GetSelectedVaultAutoLockTimeout() != null &&
                this.DataContext is HomeViewModel homeVm &&
                homeVm.PasswordVaultTab != null &&
                homeVm.PasswordVaultTab.IsVaultUnlocked &&
                VaultSession.IsUnlocked;

            if (!shouldTrack)
            {
                _vaultAutoLockTimer.Stop();
            }
            else if (!_vaultAutoLockTimer.IsEnabled)
            {
                _vaultAutoLockTimer.Start();
            }
        }

        /// <summary>
        /// Rechecks the same conditions as ApplyVaultAutoLockState, because the vault may have
        /// locked, or the option changed, between ticks. If any condition fails, the timer stops
        /// without locking.
        /// </summary>
        private void VaultAutoLockTimer_Tick(object sender, EventArgs e)
        {
            if (_isVaultAutoLockExecuting)
                return;

            TimeSpan? timeout = GetSelectedVaultAutoLockTimeout();
            if (timeout == null || this.DataContext is not HomeViewModel homeVm || homeVm.PasswordVaultTab == null || !homeVm.PasswordVaultTab.IsVaultUnlocked || !VaultSession.IsUnlocked)
            {
                _vaultAutoLockTimer.Stop();
                return;
            }

            // Worked example: with a 30-second timeout and the last input at t = 0, ticks at t = 1
            // to 29 return here, and the first tick at or after t = 30 locks the vault.
            if (DateTime.UtcNow - _lastVaultActivityUtc < timeout.Value)
                return;

            // The guard flag and the timer stop come before the lock call, so neither a later tick
            // nor input raised during the lock can start it again.
            _isVaultAutoLockExecuting = true;
            try
            {
                _vaultAutoLockTimer.Stop();
                homeVm.AutoLockVaultDueToInactivity();
            }
            finally
            {
                // This runs even if locking throws. If the vault is still unlocked afterwards,
                // tracking resumes with a fresh idle period; otherwise the re-evaluation leaves
                // the timer stopped.
                _isVaultAutoLockExecuting = false;
                ApplyVaultAutoLockState(resetActivity: true);
            }
        }

        /// <summary>
        /// Maps the stored option text, after trimming, to a timeout. Matching is exact and
        /// case-sensitive, so text such as "1 minute" falls to the default. Empty, missing or
        /// unknown text yields null, which turns auto-lock off.
        /// </summary>
        private static TimeSpan? GetSelectedVaultAutoLockTimeout()
        {
            string option = (Obdavex.Properties.Settings.Default.VaultAutoLockOption ?? string.Empty).Trim();

            return option switch
            {
                "30 Seconds" => TimeSpan.FromSeconds(30),
                "1 Minute" => TimeSpan.FromMinutes(1),
                "5 Minutes" => TimeSpan.FromMinutes(5),
                "15 Minutes" => TimeSpan.FromMinutes(15),
                "30 Minutes" => TimeSpan.FromMinutes(30),
                "1 Hour" => TimeSpan.FromHours(1),
                _ => null
            };
        }

        /// <summary>
        /// Only width changes matter, because every hidden offset is a horizontal distance. A
        /// height-only change leaves the offsets alone.
        /// </summary>
        private void HomeView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged) return;

            // Posted at Loaded priority so it runs after layout has updated the widths that the
            // offset calculations read.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncHiddenVaultDrawerOffsets();
                SyncSettingsChildOverlayOffset();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Queues one AttachEditOverlayAttachmentCardHandler retry at Loaded priority, after the
        /// overlay's template has had a chance to expand. The flag is cleared before the retry
        /// runs, so a later request can queue another.
        /// </summary>
        private void ScheduleEditOverlayDeferredAttach()
        {
            if (_editOverlayAttachDeferredScheduled)
                return;

            _editOverlayAttachDeferredScheduled = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _editOverlayAttachDeferredScheduled = false;
                AttachEditOverlayAttachmentCardHandler();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The border exists only inside the expanded ContentTemplate of a visible overlay. Each
        /// early return leaves any previously hooked border as it is and waits for a later Loaded
        /// or deferred retry.
        /// </summary>
        private void AttachEditOverlayAttachmentCardHandler()
        {
            if (HomeViewEditOverlayControl == null || !HomeViewEditOverlayControl.IsVisible || HomeViewEditOverlayControl.ContentTemplate == null)
                return;

            var contentPresenter = UIHelpers.FindVisualChild<ContentPresenter>(HomeViewEditOverlayControl);
            if (contentPresenter == null)
                return;

            // FindName must be given the ContentPresenter the template was applied to. It finds
            // nothing when the template has not been expanded there yet.
            if (HomeViewEditOverlayControl.ContentTemplate.FindName("AttachmentCardBorder", contentPresenter) is not Border border)
                return;

            // The same border instance is already hooked, so subscribing again would add a second
            // handler.
            if (ReferenceEquals(border, _editOverlayAttachmentCardBorder))
                return;

            // Unhooking the old border stops a discarded template instance from still opening the
            // image chooser.
            if (_editOverlayAttachmentCardBorder != null)
                _editOverlayAttachmentCardBorder.PreviewMouseLeftButtonDown -= EditOverlayAttachmentCard_PreviewMouseLeftButtonDown;

            _editOverlayAttachmentCardBorder = border;
            _editOverlayAttachmentCardBorder.PreviewMouseLeftButtonDown += EditOverlayAttachmentCard_PreviewMouseLeftButtonDown;
        }

        /// <summary>
        /// Runs in the preview phase, before the card's children see the click. The card opens the
        /// image chooser only when no image is selected yet and the click did not land inside a
        /// button, so buttons on the card keep their own behaviour.
        /// </summary>
        private void EditOverlayAttachmentCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm || homeVm.PasswordVaultTab == null)
                return;

            PasswordVaultViewModel vaultVm = homeVm.PasswordVaultTab;
            if (vaultVm.HasSelectedAttachmentImage)
                return;

            if (e.OriginalSource is not DependencyObject source)
                return;

            // A click on any ButtonBase inside the card, or on its content, is left for that
            // button to handle.
            if (UIHelpers.FindVisualParent<ButtonBase>(source) != null)
                return;

            vaultVm.ChooseAttachmentImage();
            e.Handled = true;
        }

        /// <summary>
        /// Returns without setting the applied flag while the view has no window yet, so the next
        /// Loaded tries again. If the window already has a presentation source, its HWND exists and
        /// the filter is applied now; otherwise the filter waits for SourceInitialized.
        /// </summary>
        private void EnsureElevatedDragDropMessagesAllowed()
        {
            if (_dragDropMessageFilterApplied)
                return;

            Window hostWindow = Window.GetWindow(this);
            if (hostWindow == null)
                return;

            if (PresentationSource.FromVisual(hostWindow) != null)
                ApplyUipiMessageFilter(hostWindow, EventArgs.Empty);
            else
                hostWindow.SourceInitialized += ApplyUipiMessageFilter;
        }

        /// <summary>
        /// Has an event-handler signature because it is used both as a direct call and as a
        /// SourceInitialized handler. A zero handle returns without setting the flag or
        /// unsubscribing, so a later attempt can still succeed.
        /// </summary>
        private void ApplyUipiMessageFilter(object windowSender, EventArgs windowArgs)
        {
            IntPtr hwnd = new WindowInteropHelper((Window)windowSender).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            // WM_DROPFILES is allowed together with the two copy-data messages used to pass shell
            // drop data between processes.
            ChangeWindowMessageFilterEx(hwnd, WmDropFiles, MsgFilterAllow, IntPtr.Zero);
            ChangeWindowMessageFilterEx(hwnd, WmCopyData, MsgFilterAllow, IntPtr.Zero);
            ChangeWindowMessageFilterEx(hwnd, WmCopyGlobalData, MsgFilterAllow, IntPtr.Zero);

            RegisterLegacyFileDropHook(hwnd);

            // Once applied, the flag makes EnsureElevatedDragDropMessagesAllowed skip future
            // calls. Removing the SourceInitialized handler has no effect when this method was
            // called directly.
            _dragDropMessageFilterApplied = true;
            ((Window)windowSender).SourceInitialized -= ApplyUipiMessageFilter;
        }

        /// <summary>
        /// HwndSource.FromHwnd returns null for a handle that has no WPF source, and the flag then
        /// stays false. The hook is added before DragAcceptFiles, so a drop cannot arrive before
        /// the hook is in place.
        /// </summary>
        private void RegisterLegacyFileDropHook(IntPtr hwnd)
        {
            if (_legacyFileDropRegistered || hwnd == IntPtr.Zero)
                return;

            _homeViewHwndSource = HwndSource.FromHwnd(hwnd);
            if (_homeViewHwndSource == null)
                return;

            _homeViewHwndSource.AddHook(HomeViewWindowProc);
            DragAcceptFiles(hwnd, true);
            _legacyFileDropRegistered = true;
        }

        /// <summary>
        /// Sees every message sent to the host window. All messages other than WM_DROPFILES pass
        /// through with handled left false. For WM_DROPFILES, wParam is the drop handle. The
        /// message is marked handled only when exactly one path was read and the vault accepted it
        /// as an attachment image.
        /// </summary>
        private IntPtr HomeViewWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmDropFiles)
                return IntPtr.Zero;

            try
            {
                // Returns null for no handle, for more or fewer than one file, or for a path that
                // cannot be read; the vault is not consulted in those cases.
                string droppedFilePath = GetSingleDroppedFilePath(wParam);
                if (!string.IsNullOrWhiteSpace(droppedFilePath) &&
                    this.DataContext is HomeViewModel homeVm &&
                    homeVm.PasswordVaultTab != null &&
                    homeVm.PasswordVaultTab.TryHandleExternalAttachmentImageDrop(droppedFilePath))
                {
                    handled = true;
                    return IntPtr.Zero;
                }
            }
            finally
            {
                // Runs for every WM_DROPFILES that reaches this hook, whether the file was
                // accepted or not, so the drop handle is released here.
                if (wParam != IntPtr.Zero)
                    DragFinish(wParam);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads the drop in three calls: first the file count, then the length of the first path,
        /// then the path itself. Worked example: for a 20-character path, the length call returns
        /// 20, the buffer gets capacity 21 to make room for the terminating null, and the copy
        /// returns 20.
        /// </summary>
        private static string GetSingleDroppedFilePath(IntPtr hDrop)
        {
            if (hDrop == IntPtr.Zero)
                return null;

            // Exactly one file is required; dropping two files, for example, gives a count of 2
            // and returns null.
            uint count = DragQueryFile(hDrop, uint.MaxValue, null, 0);
            if (count != 1)
                return null;

            uint length = DragQueryFile(hDrop, 0, null, 0);
            if (length == 0)
                return null;

            // The extra character holds the null terminator that DragQueryFile writes. Passing
            // builder.Capacity as the size keeps the copy within the buffer.
            StringBuilder builder = new StringBuilder((int)length + 1);
            uint copied = DragQueryFile(hDrop, 0, builder, builder.Capacity);
            return copied > 0 ? builder.ToString() : null;
        }

        /// <summary>
        /// Closes vault menus when the user clicks outside them. A menu closes only when no
        /// ancestor of the click source is named after that menu's button or panel, so clicks on
        /// the button itself are left to the button, and menus flagged as locked open stay open.
        /// Menu dismissals let the click continue to its target.
        /// </summary>
        private void HomeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm || homeVm.PasswordVaultTab == null)
                return;

            if (e.OriginalSource is not DependencyObject source)
                return;

            if (homeVm.PasswordVaultTab.IsAddMenuOpen)
            {
                if (!HasAncestorNamed(source, "AddMenuButton") && !HasAncestorNamed(source, "AddMenuPanel"))
                    homeVm.PasswordVaultTab.CloseAddMenu();
            }

            if (homeVm.PasswordVaultTab.IsFolderMenuOpen)
            {
                // The folder and item menus can be locked open; the add menu has no such flag.
                if (!homeVm.PasswordVaultTab.IsFolderMenuLockedOpen && !HasAncestorNamed(source, "FolderMenuButton") && !HasAncestorNamed(source, "FolderMenuPanel"))
                    homeVm.PasswordVaultTab.CloseFolderMenu();
            }

            if (homeVm.PasswordVaultTab.IsItemMenuOpen)
            {
                if (!homeVm.PasswordVaultTab.IsItemMenuLockedOpen && !HasAncestorNamed(source, "ItemMenuButton") && !HasAncestorNamed(source, "ItemMenuPanel"))
                    homeVm.PasswordVaultTab.CloseItemMenu();
            }

            // Global (Home) overlay handles its own backdrop/dismiss policy.
            if (homeVm.OverlayContent == null && homeVm.PasswordVaultTab.IsFolderPickerOpen)
            {
                if (!HasAncestorNamed(source, "PasswordFolderPickerButton") && !HasAncestorNamed(source, "PasswordFolderPickerPanel"))
                {
                    // Unlike the menu branches, this one marks the click handled, so the click
                    // that closes the picker does nothing else.
                    homeVm.PasswordVaultTab.IsFolderPickerOpen = false;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Return cancels the delete rather than confirming it while the confirmation is open, and
        /// Handled keeps the key from reaching the focused control. Other keys, or a closed
        /// confirmation, pass through.
        /// </summary>
        private void HomeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            if (this.DataContext is not HomeViewModel homeVm || homeVm.PasswordVaultTab == null)
                return;
            if (!homeVm.PasswordVaultTab.IsDeleteConfirmOpen)
                return;
            homeVm.PasswordVaultTab.CancelDelete();
            e.Handled = true;
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            // Sets the application-wide cursor override rather than this element's Cursor, so the
            // hand also shows over children. MouseLeave clears it again; otherwise the hand would
            // remain over the whole application.
            Mouse.OverrideCursor = Cursors.Hand;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Marks the mouse-down handled so it stops bubbling to ancestor handlers.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Backdrop click. With no HomeViewModel, the click is only swallowed.
        /// </summary>
        private void GlobalOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm)
            {
                e.Handled = true;
                return;
            }

            // An internet-status overlay closes on any backdrop click, regardless of
            // CanDismissOverlayOnBackdrop. The close is posted at Background priority so it runs
            // after this input has finished routing.
            if (homeVm.OverlayContent is InternetStatusViewModel internetStatusVm)
            {
                this.Dispatcher.BeginInvoke(
                    new Action(internetStatusVm.Close),
                    DispatcherPriority.Background);
                e.Handled = true;
                return;
            }

            // Other overlays close only when the view model allows backdrop dismissal. The click
            // is handled either way, so it does not bubble past the backdrop.
            if (homeVm.CanDismissOverlayOnBackdrop)
            {
                this.Dispatcher.BeginInvoke(
                    new Action(homeVm.HideOverlay),
                    DispatcherPriority.Background);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Swallows clicks on the confirmation backdrop, so they neither dismiss the confirmation
        /// nor reach controls behind it; only the Cancel and Confirm buttons act.
        /// </summary>
        private void DeleteConfirmBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Both confirmation buttons do nothing when there is no HomeViewModel or vault tab.
        /// </summary>
        private void DeleteConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is HomeViewModel homeVm && homeVm.PasswordVaultTab != null)
                homeVm.PasswordVaultTab.CancelDelete();
        }

        private void DeleteConfirmConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is HomeViewModel homeVm && homeVm.PasswordVaultTab != null)
                homeVm.PasswordVaultTab.ConfirmDelete();
        }

        /// <summary>
        /// Swaps the activator for the search box and collapses the icon column to zero width.
        /// ResetSearchUi reverses each of these settings, restoring the column to 16.
        /// </summary>
        private void SearchActivator_Click(object sender, RoutedEventArgs e)
        {
            SearchActivator.Visibility = Visibility.Collapsed;
            SearchBoxBorder.Visibility = Visibility.Visible;
            SearchTextBox.Focus();
            SearchIcon.Visibility = Visibility.Collapsed;
            // Putting the caret at the end means typing extends an existing query instead of
            // replacing it.
            SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
            IconColumn.Width = new GridLength(0);
        }

        /// <summary>
        /// Collapses the box on focus loss only when the query is empty or whitespace, and keeps
        /// that text. A non-empty query keeps the box open.
        /// </summary>
        private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
                return;
            ResetSearchUi(clearQuery: false);
        }

        /// <summary>
        /// Handled stops this mouse-down from bubbling further.
        /// </summary>
        private void CloseSearch_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ResetSearchUi(true);
            e.Handled = true;
        }

        private void CloseSearch_Click(object sender, RoutedEventArgs e)
        {
            ResetSearchUi(true);
        }

        /// <summary>
        /// Escape clears the query and collapses the box; other keys are left to the text box.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ResetSearchUi(true);
            }
        }

        /// <summary>
        /// The popup closes before the await, so it is already gone while the entry opens. The
        /// entry comes from the clicked element's DataContext. Because the handler is async void,
        /// an exception from the open surfaces on the dispatcher rather than being returned to a
        /// caller.
        /// </summary>
        private async void SearchVaultResult_Click(object sender, RoutedEventArgs e)
        {
            SearchPopup.IsOpen = false;
            if (this.DataContext is HomeViewModel homeVm && (sender as FrameworkElement)?.DataContext is PasswordEntry entry)
                await homeVm.OpenVaultSearchResultAsync(entry);
        }

        private void SearchVpnResult_Click(object sender, RoutedEventArgs e)
        {
            SearchPopup.IsOpen = false;
            if (this.DataContext is HomeViewModel homeVm && (sender as FrameworkElement)?.DataContext is SearchServerResult result)
                homeVm.OpenServerSearchResult(result);
        }

        /// <summary>
        /// Collapses the search box back to its activator. With clearQuery, the query is cleared
        /// through the vault view model when one exists, so binding updates the box; without a
        /// vault tab, the text box is cleared directly. When the query is not cleared, the typed
        /// text stays.
        /// </summary>
        private void ResetSearchUi(bool clearQuery)
        {
            if (clearQuery)
            {
                if (this.DataContext is HomeViewModel homeVm && homeVm.PasswordVaultTab != null)
                    homeVm.PasswordVaultTab.SearchText = string.Empty;
                else
                    SearchTextBox.Text = string.Empty;
            }

            SearchBoxBorder.Visibility = Visibility.Collapsed;
            SearchActivator.Visibility = Visibility.Visible;
            SearchIcon.Visibility = Visibility.Visible;
            IconColumn.Width = new GridLength(16);
        }

        /// <summary>
        /// Moves every event subscription from the previous view model to the new one. Only the
        /// vault tab present at this moment is subscribed. Whether the new value is a
        /// HomeViewModel, null or another type, the account panel, global overlay and edit host are
        /// resynced; auto-lock is re-evaluated last, so a model with a locked vault stops the
        /// timer.
        /// </summary>
        private void HomeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_subscribedHomeVm != null)
            {
                _subscribedHomeVm.PropertyChanged -= HomeViewModel_PropertyChanged;
                _subscribedHomeVm.OverlayCloseRequested -= HandleOverlayCloseRequestedAsync;
                _subscribedHomeVm.SettingsChildPanelCloseRequested -= SubscribedHomeVm_SettingsChildPanelCloseRequested;
                if (_subscribedHomeVm.PasswordVaultTab != null)
                {
                    _subscribedHomeVm.PasswordVaultTab.DrawerCloseRequested -= HandleVaultDrawerCloseRequestedAsync;
                    _subscribedHomeVm.PasswordVaultTab.PropertyChanged -= OnVaultVmPropertyChanged;
                }
            }

            // Any DataContext that is not a HomeViewModel leaves this null, so nothing is
            // subscribed.
            _subscribedHomeVm = e.NewValue as HomeViewModel;

            if (_subscribedHomeVm != null)
            {
                _subscribedHomeVm.PropertyChanged += HomeViewModel_PropertyChanged;
                _subscribedHomeVm.OverlayCloseRequested += HandleOverlayCloseRequestedAsync;
                _subscribedHomeVm.SettingsChildPanelCloseRequested += SubscribedHomeVm_SettingsChildPanelCloseRequested;
                if (_subscribedHomeVm.PasswordVaultTab != null)
                {
                    _subscribedHomeVm.PasswordVaultTab.DrawerCloseRequested += HandleVaultDrawerCloseRequestedAsync;
                    _subscribedHomeVm.PasswordVaultTab.PropertyChanged += OnVaultVmPropertyChanged;
                    // Snaps these overlays to their closed offsets without animation, so a new
                    // model does not start with drawers at the previous model's positions.
                    ResetOverlayX(HomeViewHistoryOverlayControl);
                    ResetOverlayX(HomeViewSecuredShareOverlayControl);
                    ResetOverlayX(HomeViewEditOverlayControl);
                    SyncHiddenVaultDrawerOffsets();
                }
                SyncAccountPanelVisualState();
                SyncGlobalOverlayVisualState();
                SyncEditOverlayContentHost(forceClear: true);
            }

            // With no usable view model, the panels are synced to their closed states.
            if (_subscribedHomeVm == null)
            {
                SyncAccountPanelVisualState();
                SyncGlobalOverlayVisualState();
                SyncEditOverlayContentHost(forceClear: true);
            }

            ApplyVaultAutoLockState(resetActivity: true);
        }

        /// <summary>
        /// Discards the task so the event returns at once. CloseSettingsChildOverlayAsync guards
        /// against overlapping closes itself.
        /// </summary>
        private void SubscribedHomeVm_SettingsChildPanelCloseRequested()
        {
            _ = CloseSettingsChildOverlayAsync();
        }

        /// <summary>
        /// Turns vault drawer flags into slides. Each drawer overlay moves between its closed
        /// offset and 0. History and edit also have an opening path: when the detail drawer was not
        /// already open, the outer large panel slides in with them, so the drawer arrives together
        /// with its panel.
        /// </summary>
        private void OnVaultVmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not PasswordVaultViewModel vm) return;

            if (e.PropertyName == nameof(PasswordVaultViewModel.ShowPasswordHistoryDrawer))
            {
                // IsPasswordHistoryOpening marks a first open that the view must animate. It is
                // cleared here, so later ShowPasswordHistoryDrawer changes take the plain branch
                // below.
                if (vm.ShowPasswordHistoryDrawer && vm.IsPasswordHistoryOpening)
                {
                    // View-driven first open: clear opening flag and start shared animation
                    vm.IsPasswordHistoryOpening = false;

                    if (!vm.IsDetailDrawerExplicitlyOpen && LargeSidePanelBorder != null)
                    {
                        // Park the outer panel at closed offset without animating so it
                        // doesn't slide on its own. The shared animation below then slides
                        // both panels together from the same position.
                        if (LargeSidePanelBorder.RenderTransform is TranslateTransform outerTt)
                        {
                            outerTt.BeginAnimation(TranslateTransform.XProperty, null);
                            outerTt.X = GetVaultPanelClosedOffset();
                        }

                        _ = AnimateVaultSidePanelWithOverlayAsync(
                            HomeViewHistoryOverlayControl,
                            GetVaultPanelClosedOffset(),
                            0);
                    }
                    else
                    {
                        UpdateOverlayAnimation(HomeViewHistoryOverlayControl, true);
                    }
                }
                else if (!vm.IsPasswordHistoryClosing)
                    UpdateOverlayAnimation(HomeViewHistoryOverlayControl, vm.ShowPasswordHistoryDrawer);
            }
            else if (e.PropertyName == nameof(PasswordVaultViewModel.ShowActivityLogDrawer))
                UpdateOverlayAnimation(HomeViewActivityLogOverlayControl, vm.ShowActivityLogDrawer);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.ShowSecuredShareDrawer))
                UpdateOverlayAnimation(HomeViewSecuredShareOverlayControl, vm.ShowSecuredShareDrawer);
            else if (e.PropertyName == nameof(PasswordVaultViewModel.IsVaultUnlocked))
            {
                // A lock or unlock starts or stops auto-lock tracking. After a lock, the search
                // box is reset once layout has run, which also clears any query left in it.
                ApplyVaultAutoLockState(resetActivity: true);

                if (!vm.IsVaultUnlocked)
                {
                    this.Dispatcher.BeginInvoke(
                        new Action(() => ResetSearchUi(clearQuery: true)),
                        DispatcherPriority.Loaded);
                }
            }
            else if (e.PropertyName == nameof(PasswordVaultViewModel.ShowEditOverlay))
            {
                // Content is attached before the slide-in, so the overlay is already filled as it
                // moves. On close, the content is cleared only when the close animation completes.
                if (vm.ShowEditOverlay)
                {
                    SyncEditOverlayContentHost();
                }
                UpdateOverlayAnimation(HomeViewEditOverlayControl, vm.ShowEditOverlay, host: HomeViewEditOverlayHost);

                if (vm.ShowEditOverlay)
                {
                    // Only the outer panel is animated here; the edit overlay itself already
                    // slides through the UpdateOverlayAnimation call above.
                    if (vm.IsEditOverlayOpening)
                    {
                        vm.IsEditOverlayOpening = false;
                        if (!vm.IsDetailDrawerExplicitlyOpen && LargeSidePanelBorder != null)
                            _ = AnimateVaultSidePanelAsync(GetVaultPanelClosedOffset(), 0);
                    }

                    AttachEditOverlayAttachmentCardHandler();
                    ScheduleEditOverlayDeferredAttach();
                    // Posted at Loaded priority so the named scroll viewer exists and has measured
                    // its new content. Each open then starts at the top instead of the previous
                    // scroll position.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var sv = UIHelpers.FindVisualChild<ScrollViewer>(HomeViewEditOverlayControl, "AddDrawerScrollViewer");
                        sv?.ScrollToTop();
                    }), DispatcherPriority.Loaded);
                }
            }
        }

        /// <summary>
        /// Slides an overlay between its closed offset and 0 over 400 ms, easing out when opening
        /// and in when closing. Opening always starts from the hidden offset; closing starts from
        /// the current animated position, so a close during an open turns back from where it is.
        /// </summary>
        private void UpdateOverlayAnimation(FrameworkElement overlay, bool show, FrameworkElement host = null)
        {
            if (overlay?.RenderTransform is not TranslateTransform tt) return;

            // For most overlays this is the large panel's closed offset, for example 420 when that
            // panel has no width yet.
            double hidden = GetOverlayClosedOffset(overlay);
            if (show)
            {
                if (host != null)
                {
                    host.Visibility = Visibility.Visible;
                }
                AnimateTranslateX(tt, 0, 400, easeOut: true, from: hidden);
            }
            else
            {
                // The host stays visible during the close so the sliding overlay can still be
                // seen.
                if (host != null)
                {
                    host.Visibility = Visibility.Visible;
                }
                AnimateTranslateX(tt, hidden, 400, easeOut: false, completed: () =>
                {
                    if (host != null)
                    {
                        var vm = this.DataContext as HomeViewModel;
                        // If the edit overlay was reopened during the close, the host and its
                        // content are kept.
                        bool isEditStillOpen = vm != null && vm.PasswordVaultTab != null && vm.PasswordVaultTab.ShowEditOverlay;
                        if (!isEditStillOpen)
                        {
                            SyncEditOverlayContentHost(forceClear: true);
                            host.Visibility = Visibility.Collapsed; // Hide entirely when done
                        }
                    }
                    // Runs after every close animation, but only acts for the edit overlay.
                    NotifyEditOverlayCloseAnimationCompleted(overlay);
                });
            }
        }

        /// <summary>
        /// Puts SidePanelContent into the edit overlay only while ShowEditOverlay is true and
        /// forceClear is false; in every other case Content becomes null. When Content already
        /// holds the wanted object, it is left untouched.
        /// </summary>
        private void SyncEditOverlayContentHost(bool forceClear = false)
        {
            if (HomeViewEditOverlayControl == null)
                return;

            var homeVm = this.DataContext as HomeViewModel;
            object contentToHost = (!forceClear &&
                homeVm?.PasswordVaultTab != null &&
                homeVm.PasswordVaultTab.ShowEditOverlay) ? homeVm.SidePanelContent : null;

            if (ReferenceEquals(HomeViewEditOverlayControl.Content, contentToHost))
                return;

            // Only attach the vault-owned add/edit view model while the edit overlay is active.
            HomeViewEditOverlayControl.Content = contentToHost;
        }

        /// <summary>
        /// Tells the vault that the edit overlay's close slide has finished. Closes of other
        /// overlays return here without notifying.
        /// </summary>
        private void NotifyEditOverlayCloseAnimationCompleted(FrameworkElement overlay)
        {
            if (!ReferenceEquals(overlay, HomeViewEditOverlayControl))
                return;

            var vm = this.DataContext as HomeViewModel;
            vm?.PasswordVaultTab?.CompleteEditOverlayCloseAnimation();
        }

        /// <summary>
        /// Snaps an overlay to its closed offset with no animation.
        /// </summary>
        private void ResetOverlayX(FrameworkElement overlay)
        {
            if (overlay?.RenderTransform is not TranslateTransform tt) return;
            // A finished DoubleAnimation keeps holding its final value by default and would
            // override the local X set next, so the animation is cleared first.
            tt.BeginAnimation(TranslateTransform.XProperty, null);
            tt.X = GetOverlayClosedOffset(overlay);
        }

        /// <summary>
        /// Returns the X at which an overlay is fully hidden. Only the secured-share overlay uses
        /// the fixed 592; every other overlay shares the large panel's closed offset.
        /// </summary>
        private double GetOverlayClosedOffset(FrameworkElement overlay)
        {
            // Render the drawer fully off-screen to ensure no sliver shows.
            if (ReferenceEquals(overlay, HomeViewSecuredShareOverlayControl))
                return 592;

            return GetVaultPanelClosedOffset();
        }

        /// <summary>
        /// Snaps hidden drawers to their closed offsets without animation; it runs on load, on a
        /// context change and after width changes. Open drawers, and the large panel while it is
        /// open, are left where they are, so visible content does not jump.
        /// </summary>
        private void SyncHiddenVaultDrawerOffsets()
        {
            if (this.DataContext is not HomeViewModel homeVm)
                return;

            PasswordVaultViewModel vm = homeVm.PasswordVaultTab;
            double closedOffset = GetVaultPanelClosedOffset();

            // The large panel is handled before the vault-tab check, so it is parked even when
            // there is no vault tab.
            if (!homeVm.IsLargeSidePanelOpen && LargeSidePanelBorder?.RenderTransform is TranslateTransform largeTransform)
            {
                largeTransform.BeginAnimation(TranslateTransform.XProperty, null);
                largeTransform.X = closedOffset;
            }

            if (vm == null)
                return;

            if (!vm.ShowPasswordHistoryDrawer)
                ResetOverlayX(HomeViewHistoryOverlayControl);
            if (!vm.ShowActivityLogDrawer)
                ResetOverlayX(HomeViewActivityLogOverlayControl);
            if (!vm.ShowSecuredShareDrawer)
                ResetOverlayX(HomeViewSecuredShareOverlayControl);
            if (!vm.ShowEditOverlay)
                ResetOverlayX(HomeViewEditOverlayControl);
        }

        /// <summary>
        /// Animates X to the target with quintic easing over the given duration. Without a from
        /// value, the animation starts at the current animated value. BeginAnimation replaces any X
        /// animation already running on the transform.
        /// </summary>
        private static void AnimateTranslateX(
            TranslateTransform tt,
            double to,
            int durationMs,
            bool easeOut,
            Action completed = null,
            double? from = null)
        {
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new QuinticEase
                {
                    EasingMode = easeOut ? EasingMode.EaseOut : EasingMode.EaseIn
                }
            };

            // From is set only when given, so callers that pass nothing animate from the current
            // position.
            if (from.HasValue)
                animation.From = from.Value;

            if (completed != null)
            {
                animation.Completed += (_, _) => completed();
            }

            tt.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Snaps the account panel to the view-model state without fading. A missing view model
        /// counts as closed.
        /// </summary>
        private void SyncAccountPanelVisualState()
        {
            HomeViewModel homeVm = this.DataContext as HomeViewModel;
            if (AccountPanelHost == null || AccountPanelPopupBorder == null)
                return;

            if (homeVm != null && homeVm.IsAccountPanelOpen)
            {
                AccountPanelHost.Visibility = Visibility.Visible;
                AccountPanelPopupBorder.Opacity = 1;
            }
            else
            {
                AccountPanelHost.Visibility = Visibility.Collapsed;
                AccountPanelPopupBorder.Opacity = 0;
            }
        }

        /// <summary>
        /// Fades the account panel. Opening cancels any running fade, shows the host and fades from
        /// 0 to 1. Closing fades from 1 to 0 with hit testing off, and collapses the host at the
        /// end only if the panel was not reopened in the meantime.
        /// </summary>
        private void UpdateAccountPanelAnimation()
        {
            if (this.DataContext is not HomeViewModel homeVm || AccountPanelHost == null || AccountPanelPopupBorder == null)
                return;

            // Clearing the running fade means a new fade starts from its own From value, and lets
            // a local Opacity set below take effect.
            AccountPanelPopupBorder.BeginAnimation(UIElement.OpacityProperty, null);

            if (homeVm.IsAccountPanelOpen)
            {
                _isAccountPanelAnimating = false;
                AccountPanelHost.Visibility = Visibility.Visible;
                AccountPanelPopupBorder.IsHitTestVisible = true;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(400),
                    EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut }
                };
                AccountPanelPopupBorder.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else if (_isAccountPanelAnimating || AccountPanelHost.Visibility != Visibility.Visible)
            {
                // Reached when a close arrives during a fade-out, or while the host is already
                // hidden: the panel collapses immediately instead of fading again.
                AccountPanelHost.Visibility = Visibility.Collapsed;
                AccountPanelPopupBorder.Opacity = 0;
            }
            else
            {
                // Hit testing is off during the fade-out, so the fading panel ignores clicks.
                _isAccountPanelAnimating = true;
                AccountPanelPopupBorder.IsHitTestVisible = false;

                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(400),
                    EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseIn }
                };
                // The view model is read again when the fade ends, because the panel may have been
                // reopened while it faded.
                fadeOut.Completed += (_, _) =>
                {
                    _isAccountPanelAnimating = false;
                    var vm = this.DataContext as HomeViewModel;
                    if (vm == null || !vm.IsAccountPanelOpen)
                        AccountPanelHost.Visibility = Visibility.Collapsed;
                };
                AccountPanelPopupBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Snaps the global overlay to the view-model state, clearing any fade first so the local
        /// opacity takes effect. Hit testing follows visibility.
        /// </summary>
        private void SyncGlobalOverlayVisualState()
        {
            HomeViewModel homeVm = this.DataContext as HomeViewModel;
            if (GlobalOverlay == null)
                return;

            GlobalOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            if (homeVm != null && homeVm.IsOverlayVisible)
            {
                GlobalOverlay.Visibility = Visibility.Visible;
                GlobalOverlay.Opacity = 1;
                GlobalOverlay.IsHitTestVisible = true;
            }
            else
            {
                GlobalOverlay.Visibility = Visibility.Collapsed;
                GlobalOverlay.Opacity = 0;
                GlobalOverlay.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Handles IsOverlayVisible changes. Showing the overlay cancels any fade-out, releases a
        /// waiting close and fades in over 380 ms. Hiding it while a close fade runs is ignored, so
        /// that fade finishes; with no fade running, the overlay is hidden at once.
        /// </summary>
        private void UpdateGlobalOverlayOpenAnimation()
        {
            if (this.DataContext is not HomeViewModel homeVm || GlobalOverlay == null)
                return;

            // The close fade started by HandleOverlayCloseRequestedAsync is left to finish.
            if (!homeVm.IsOverlayVisible && _isGlobalOverlayAnimating)
                return;

            GlobalOverlay.BeginAnimation(UIElement.OpacityProperty, null);

            if (homeVm.IsOverlayVisible)
            {
                _isGlobalOverlayAnimating = false;
                // The reopen replaces the close fade, so whoever awaits that close is released
                // here.
                _globalOverlayCloseCompletion?.TrySetResult(true);
                _globalOverlayCloseCompletion = null;
                GlobalOverlay.Visibility = Visibility.Visible;
                GlobalOverlay.IsHitTestVisible = true;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(GlobalOverlayFadeDurationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                GlobalOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else if (!_isGlobalOverlayAnimating)
            {
                GlobalOverlay.Visibility = Visibility.Collapsed;
                GlobalOverlay.Opacity = 0;
                GlobalOverlay.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// The returned task finishes when the fade-out ends, when the overlay reopens, or at once
        /// if the overlay is not visible, so the caller can swap content after the overlay has gone.
        /// </summary>
        private Task HandleOverlayCloseRequestedAsync()
        {
            var completion = new TaskCompletionSource<bool>();
            // Posted at Loaded priority, so the visibility check and the fade run after pending
            // layout work. The task is returned before either has run.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // An overlay that is already hidden finishes the close at once.
                if (GlobalOverlay == null || GlobalOverlay.Visibility != Visibility.Visible)
                {
                    completion.TrySetResult(true);
                    return;
                }

                // Hit testing stays on during the fade, so clicks land on the fading overlay
                // instead of the content behind it.
                GlobalOverlay.IsHitTestVisible = true;
                _isGlobalOverlayAnimating = true;
                _globalOverlayCloseCompletion = completion;
                var fadeOut = new DoubleAnimation
                {
                    From = GlobalOverlay.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(GlobalOverlayFadeDurationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (_, _) =>
                {
                    _isGlobalOverlayAnimating = false;
                    // Clears the shared field only while it still refers to this close; a newer
                    // close may already have replaced it.
                    if (ReferenceEquals(_globalOverlayCloseCompletion, completion))
                        _globalOverlayCloseCompletion = null;
                    GlobalOverlay.Visibility = Visibility.Collapsed;
                    GlobalOverlay.Opacity = 0;
                    GlobalOverlay.IsHitTestVisible = false;
                    completion.TrySetResult(true);
                };
                GlobalOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }), DispatcherPriority.Loaded);

            return completion.Task;
        }

        /// <summary>
        /// Each watched property leads to one action and then returns. Only openings of the large
        /// panel and of the activity panel reach the slide code at the end, and only when no panel
        /// animation is running.
        /// </summary>
        private async void HomeViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A change raised off the UI thread is re-run on the UI thread at Loaded priority, and
            // this invocation stops.
            if (!this.Dispatcher.CheckAccess())
            {
                await this.Dispatcher.InvokeAsync(
                    () => HomeViewModel_PropertyChanged(sender, e),
                    DispatcherPriority.Loaded);
                return;
            }

            // Switching to the vault tab clears any search left over from before.
            if (e.PropertyName == nameof(HomeViewModel.IsPasswordVaultActive))
            {
                var navigationHomeVm = sender as HomeViewModel;
                if (navigationHomeVm?.IsPasswordVaultActive == true)
                    ResetSearchUi(clearQuery: true);
                return;
            }

            bool isLargePanelOpenChange = e.PropertyName == nameof(HomeViewModel.IsLargeSidePanelOpen);
            bool isActivityPanelOpenChange = e.PropertyName == nameof(HomeViewModel.IsActivityPanelOpen);
            bool isAccountPanelOpenChange = e.PropertyName == nameof(HomeViewModel.IsAccountPanelOpen);
            bool isOverlayVisibleChange = e.PropertyName == nameof(HomeViewModel.IsOverlayVisible);
            bool hasSettingsChildPanelOpenChange = e.PropertyName == nameof(HomeViewModel.HasSettingsChildPanelOpen);
            // Any change to the activity-log filter, its dates or the pending start resyncs both
            // calendars.
            bool isActivityLogFilterChange =
                e.PropertyName == nameof(HomeViewModel.IsActivityLogDateFilterOpen) ||
                e.PropertyName == nameof(HomeViewModel.ActivityLogFilterStartDate) ||
                e.PropertyName == nameof(HomeViewModel.ActivityLogFilterEndDate) ||
                e.PropertyName == nameof(HomeViewModel.ActivityLogPendingStartDate);

            if (isOverlayVisibleChange)
            {
                UpdateGlobalOverlayOpenAnimation();
                return;
            }

            if (isAccountPanelOpenChange)
            {
                UpdateAccountPanelAnimation();
                return;
            }

            if (hasSettingsChildPanelOpenChange)
            {
                UpdateSettingsChildOverlayAnimation(sender as HomeViewModel);
                return;
            }

            if (isActivityLogFilterChange)
            {
                SyncAllActivityLogCalendarSelections();
                return;
            }

            // Any other property change is ignored.
            if (!isLargePanelOpenChange && !isActivityPanelOpenChange)
                return;

            HomeViewModel homeVm = sender as HomeViewModel;
            // The change is dropped while a panel animation is running, when there is no view
            // model, or when the panel is absent.
            if (homeVm == null || _isVaultPanelAnimating || LargeSidePanelBorder == null)
                return;

            // Activity log should slide on demand from its closed state.
            if (isActivityPanelOpenChange)
            {
                // Only opening is animated here; a change to closed returns without moving the
                // panel.
                if (!homeVm.IsActivityPanelOpen)
                    return;

                var transform = LargeSidePanelBorder.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    transform = new TranslateTransform();
                    LargeSidePanelBorder.RenderTransform = transform;
                }

                // Parking at the closed offset first means the slide always starts off-screen,
                // even if an earlier animation left X at 0.
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = GetVaultPanelClosedOffset();

                // Worked example: for a 420-wide panel, X animates from 420 to 0. Because the
                // target is smaller than the start, AnimateVaultSidePanelAsync uses EaseIn.
                await AnimateVaultSidePanelAsync(transform.X, 0);
                return;
            }

            // Guard against startup panel-open edge events before WPF sets initial X.
            if (!homeVm.IsLargeSidePanelOpen)
                return;

            // Don't reset the panel to closed position when its content is about to
            // open (opening flow). The history/edit handlers own the open animation.
            if (homeVm.PasswordVaultTab != null &&
                (homeVm.PasswordVaultTab.IsEditOverlayOpening || homeVm.PasswordVaultTab.IsPasswordHistoryOpening))
            {
                // Park the outer panel at closed offset without animating so it doesn't
                // stay at stale close-position X (would remain off-screen). 
                if (LargeSidePanelBorder.RenderTransform is TranslateTransform parkTransform)
                {
                    parkTransform.BeginAnimation(TranslateTransform.XProperty, null);
                    parkTransform.X = GetVaultPanelClosedOffset();
                }
                return;
            }

            // Animate the panel open from its closed offset. Same pattern as the activity-log
            // branch above: freeze any stale animation, park at closed position, then run the
            // open animation.
            await this.Dispatcher.InvokeAsync(() =>
            {
                var transform = LargeSidePanelBorder.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    transform = new TranslateTransform();
                    LargeSidePanelBorder.RenderTransform = transform;
                }
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = GetVaultPanelClosedOffset();
            });

            // The slide starts only after the parking operation above has completed.
            await AnimateVaultSidePanelAsync(GetVaultPanelClosedOffset(), 0);
        }

        /// <summary>
        /// Opens the settings child panel by sliding it from its width to 0. Closing through this
        /// path only snaps the panel off-screen; the animated close is done by
        /// CloseSettingsChildOverlayAsync.
        /// </summary>
        private void UpdateSettingsChildOverlayAnimation(HomeViewModel homeVm)
        {
            if (homeVm == null) return;

            var transform = SettingsChildOverlayPanel?.RenderTransform as TranslateTransform;
            if (transform == null) return;

            // Opening waits for Loaded priority, so ActualWidth reflects the panel's measured
            // width. The transform is looked up again because the panel may have changed in the
            // meantime.
            if (homeVm.HasSettingsChildPanelOpen)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var tt = SettingsChildOverlayPanel?.RenderTransform as TranslateTransform;
                    if (tt == null) return;

                    // Before layout, ActualWidth is 0, so the large panel's closed offset is used
                    // as the hidden position instead.
                    double hiddenOffset = SettingsChildOverlayPanel.ActualWidth;
                    if (hiddenOffset <= 0)
                        hiddenOffset = GetVaultPanelClosedOffset();
                    tt.BeginAnimation(TranslateTransform.XProperty, null);
                    tt.X = hiddenOffset;
                    AnimateTranslateX(tt, 0, 400, easeOut: true, from: hiddenOffset);
                }), DispatcherPriority.Loaded);
            }
            else
            {
                // Uses the same fallback as the open path when the panel has not been measured.
                double hiddenOffset = SettingsChildOverlayPanel.ActualWidth;
                if (hiddenOffset <= 0)
                    hiddenOffset = GetVaultPanelClosedOffset();
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = hiddenOffset;
            }
        }

        /// <summary>
        /// Slides the settings child panel out and only then closes it in the view model, so its
        /// content stays visible for the whole slide. Without a transform, the panel closes at once
        /// with no slide.
        /// </summary>
        private async Task CloseSettingsChildOverlayAsync()
        {
            if (_isSettingsChildOverlayAnimating)
                return;

            var homeVm = this.DataContext as HomeViewModel;
            if (homeVm == null || !homeVm.HasSettingsChildPanelOpen)
                return;

            var transform = SettingsChildOverlayPanel?.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                homeVm.CloseSettingsChildPanel();
                return;
            }

            // Set before the animation starts, so a second close request during the slide returns
            // at the guard above.
            _isSettingsChildOverlayAnimating = true;

            try
            {
                double hiddenOffset = SettingsChildOverlayPanel.ActualWidth;
                if (hiddenOffset <= 0)
                    hiddenOffset = GetVaultPanelClosedOffset();

                var animationCompletion = new TaskCompletionSource<bool>();
                var animation = new DoubleAnimation
                {
                    From = transform.X,
                    To = hiddenOffset,
                    Duration = TimeSpan.FromMilliseconds(400),
                    EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseIn }
                };
                // The awaited task completes only through this Completed event.
                animation.Completed += (_, _) => animationCompletion.TrySetResult(true);
                transform.BeginAnimation(TranslateTransform.XProperty, animation);
                await animationCompletion.Task;
            }
            finally
            {
                // In the finally block, so the panel is closed and the guard cleared even if the
                // wait throws. The panel is also parked at its hidden position for the next open.
                homeVm.CloseSettingsChildPanel();
                ResetSettingsChildOverlayX();
                _isSettingsChildOverlayAnimating = false;
            }
        }

        /// <summary>
        /// Snaps the settings child panel to its hidden X: its width, or the large panel's closed
        /// offset when it has not been measured.
        /// </summary>
        private void ResetSettingsChildOverlayX()
        {
            var transform = SettingsChildOverlayPanel?.RenderTransform as TranslateTransform;
            if (transform == null)
                return;

            transform.BeginAnimation(TranslateTransform.XProperty, null);
            double hiddenOffset = SettingsChildOverlayPanel.ActualWidth;
            transform.X = hiddenOffset > 0 ? hiddenOffset : GetVaultPanelClosedOffset();
        }

        /// <summary>
        /// After a width change, pins the panel at 0 while open, or at its new width while closed.
        /// Any running slide is discarded and jumps to that position.
        /// </summary>
        private void SyncSettingsChildOverlayOffset()
        {
            var transform = SettingsChildOverlayPanel?.RenderTransform as TranslateTransform;
            if (transform == null)
                return;

            transform.BeginAnimation(TranslateTransform.XProperty, null);

            var homeVm = this.DataContext as HomeViewModel;
            if (homeVm != null && homeVm.HasSettingsChildPanelOpen)
            {
                transform.X = 0;
            }
            else
            {
                double hiddenOffset = SettingsChildOverlayPanel.ActualWidth;
                transform.X = hiddenOffset > 0 ? hiddenOffset : GetVaultPanelClosedOffset();
            }
        }

        /// <summary>
        /// Runs in the preview phase, so the tab model is opened through the view model before the
        /// TabControl handles the click. The event is not marked handled, so normal selection still
        /// follows.
        /// </summary>
        private void PrimaryTabsControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm)
                return;

            if (e.OriginalSource is not DependencyObject source)
                return;

            var tabItem = FindAncestor<TabItem>(source);
            if (tabItem?.DataContext is IMainScreenTabItem tabModel)
            {
                // Only clicks inside a TabItem whose DataContext implements IMainScreenTabItem
                // open a tab.
                homeVm.OpenPrimaryTab(tabModel);
            }
        }

        /// <summary>
        /// Each click closes one layer, innermost first. The order is: the settings child panel;
        /// then the top vault drawer layer, if TryCloseTopDrawerLayer reports it closed one; then
        /// the add panel; then the whole large panel, with a slide; and finally the side panel,
        /// without animation.
        /// </summary>
        private async void VaultSidePanelClose_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm)
                return;

            if (homeVm.HasSettingsChildPanelOpen)
            {
                await CloseSettingsChildOverlayAsync();
                return;
            }

            if (homeVm.PasswordVaultTab != null && homeVm.PasswordVaultTab.TryCloseTopDrawerLayer())
                return;

            if (homeVm.IsVaultAddPanelOpen && homeVm.PasswordVaultTab != null)
            {
                homeVm.PasswordVaultTab.CloseDrawer();
                return;
            }

            if (homeVm.IsLargeSidePanelOpen)
            {
                await CloseLargeSidePanelAsync(homeVm);
                return;
            }

            homeVm.CloseSidePanel();
        }

        /// <summary>
        /// While an import is busy, backdrop clicks are ignored and the settings child panel stays
        /// open.
        /// </summary>
        private async void SettingsChildOverlayBackdrop_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is HomeViewModel homeVm)
            {
                if (homeVm.SettingsChildPanelContent is ImportItemsPanelViewModel importPanel && importPanel.IsBusy)
                    return;
            }

            await CloseSettingsChildOverlayAsync();
        }

        /// <summary>
        /// Slides the large panel off-screen, then force-closes the drawer, so its content stays
        /// visible until the panel has left. While password history is closing, the history overlay
        /// slides with the panel as one piece. A request during another panel animation is dropped.
        /// </summary>
        private async Task HandleVaultDrawerCloseRequestedAsync()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Awaiting the InvokeAsync operation waits only until the inner call returns its
                // task, not until that task completes, so this branch can finish before the slide
                // ends.
                await this.Dispatcher.InvokeAsync(() => HandleVaultDrawerCloseRequestedAsync());
                return;
            }

            if (_isVaultPanelAnimating)
                return;

            // Without the panel there is nothing to animate, so the drawer closes at once.
            if (LargeSidePanelBorder == null)
            {
                if (this.DataContext is HomeViewModel fallbackHomeVm)
                    fallbackHomeVm.PasswordVaultTab?.ForceCloseDrawer();
                return;
            }

            _isVaultPanelAnimating = true;
            try
            {
                var vaultVm = (this.DataContext as HomeViewModel)?.PasswordVaultTab;
                bool isHistoryClosing = vaultVm != null && vaultVm.IsPasswordHistoryClosing;

                if (isHistoryClosing)
                {
                    await AnimateVaultSidePanelWithOverlayAsync(
                        HomeViewHistoryOverlayControl,
                        0,
                        GetVaultPanelClosedOffset());
                }
                else
                {
                    await AnimateVaultSidePanelAsync(0, GetVaultPanelClosedOffset());
                }

                // The closing flag is cleared only after the slide, so OnVaultVmPropertyChanged
                // does not animate the history overlay again while it moves.
                if (isHistoryClosing)
                    vaultVm.IsPasswordHistoryClosing = false;
            }
            finally
            {
                _isVaultPanelAnimating = false;
            }

            // Once the drawer is closed, the three content overlays are parked at their closed
            // offsets, ready for the next opening.
            if (this.DataContext is HomeViewModel homeVm)
            {
                homeVm.PasswordVaultTab?.ForceCloseDrawer();
                ResetOverlayX(HomeViewHistoryOverlayControl);
                ResetOverlayX(HomeViewSecuredShareOverlayControl);
                ResetOverlayX(HomeViewEditOverlayControl);
            }
        }

        /// <summary>
        /// Slides the large panel from fromX to toX over 400 ms, creating a transform if the panel
        /// has none. The task completes on the animation's Completed event.
        /// </summary>
        private Task AnimateVaultSidePanelAsync(double fromX, double toX)
        {
            var completion = new TaskCompletionSource<bool>();

            var transform = LargeSidePanelBorder.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                LargeSidePanelBorder.RenderTransform = transform;
            }

            // Easing follows direction. Opening from 420 to 0 has the target below the start and
            // uses EaseIn; closing from 0 to 420 uses EaseOut.
            var animation = new DoubleAnimation
            {
                From = fromX,
                To = toX,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new QuinticEase { EasingMode = toX < fromX ? EasingMode.EaseIn : EasingMode.EaseOut }
            };

            animation.Completed += (_, _) => completion.TrySetResult(true);
            transform.BeginAnimation(TranslateTransform.XProperty, animation);

            return completion.Task;
        }

        /// <summary>
        /// Runs matching 400 ms animations on the outer panel and one overlay from the same start,
        /// so the two move as one piece. If either element has no TranslateTransform, only the
        /// outer panel is moved.
        /// </summary>
        private Task AnimateVaultSidePanelWithOverlayAsync(
            FrameworkElement overlay,
            double fromX,
            double toX)
        {
            var completion = new TaskCompletionSource<bool>();

            var outerTransform = LargeSidePanelBorder.RenderTransform as TranslateTransform;
            var overlayTransform = overlay?.RenderTransform as TranslateTransform;

            if (outerTransform == null || overlayTransform == null)
                return AnimateVaultSidePanelAsync(fromX, toX);

            var easingMode = toX < fromX ? EasingMode.EaseIn : EasingMode.EaseOut;

            // Both transforms are stopped and set to fromX first, so neither jumps from an old
            // position when its animation begins.
            outerTransform.BeginAnimation(TranslateTransform.XProperty, null);
            overlayTransform.BeginAnimation(TranslateTransform.XProperty, null);

            outerTransform.X = fromX;
            overlayTransform.X = fromX;

            var outerAnimation = new DoubleAnimation
            {
                From = fromX,
                To = toX,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new QuinticEase { EasingMode = easingMode }
            };

            var overlayAnimation = new DoubleAnimation
            {
                From = fromX,
                To = toX,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new QuinticEase { EasingMode = easingMode }
            };

            // Only the outer animation completes the task; both animations share the same duration
            // and easing.
            outerAnimation.Completed += (_, _) => completion.TrySetResult(true);

            outerTransform.BeginAnimation(TranslateTransform.XProperty, outerAnimation);
            overlayTransform.BeginAnimation(TranslateTransform.XProperty, overlayAnimation);

            return completion.Task;
        }

        /// <summary>
        /// Asks for more log entries when a downward scroll leaves 240 units or less below the
        /// viewport. Upward scrolls and scrolls with no vertical change are ignored.
        /// </summary>
        private void ActivityLogScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e == null || e.VerticalChange <= 0)
                return;

            if (sender is not ScrollViewer scrollViewer || this.DataContext is not HomeViewModel homeVm)
                return;

            // Worked example: with an extent of 2000, an offset of 1300 and a viewport of 500, the
            // remaining space is 200, so more entries are requested.
            double remaining = scrollViewer.ExtentHeight - (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight);
            if (remaining <= 240)
                homeVm.LoadMoreActivityLogsIfNeeded();
        }

        /// <summary>
        /// Toggles the popup that belongs to the clicked button. A button with no matching popup
        /// does nothing.
        /// </summary>
        private void ActivityLogCalendarButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement clickedButton)
                return;

            var popup = ResolveActivityLogPopupForButton(clickedButton);
            if (popup == null)
                return;

            // The desired state is read before both popups are closed. At most one popup is then
            // open, and a second click on an open popup leaves it closed.
            bool openPopup = !popup.IsOpen;
            CloseAllActivityLogCalendarPopups();
            popup.IsOpen = openPopup;
            SyncAllActivityLogCalendarSelections();
        }

        /// <summary>
        /// Resyncs both calendars when a popup closes, so a half-made pick shows the view-model
        /// state next time.
        /// </summary>
        private void ActivityLogCalendarPopup_Closed(object sender, EventArgs e)
        {
            SyncAllActivityLogCalendarSelections();
        }

        /// <summary>
        /// Passes a user-picked day to the view model.
        /// </summary>
        private async void ActivityLogRangeCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by SyncActivityLogCalendarSelection come back through this
            // handler and are ignored here.
            if (_isSyncingActivityLogCalendars)
                return;

            if (this.DataContext is not HomeViewModel homeVm)
                return;

            if (sender is not Calendar calendar)
                return;

            // Takes the last date added by this change, with the time part removed.
            DateTime selectedDate = e.AddedItems
                .OfType<DateTime?>()
                .Where(date => date.HasValue)
                .Select(date => date.Value.Date)
                .LastOrDefault();

            // LastOrDefault returns default when no date was added, for example when the change
            // only removed dates; there is then nothing to pass on.
            if (selectedDate == default)
                return;

            await homeVm.SelectActivityLogDateAsync(selectedDate);

            // Once the view model holds a full range, the popups close; otherwise the popup stays
            // open. Both calendars are resynced in either case.
            if (homeVm.HasActivityLogDateFilter)
                CloseAllActivityLogCalendarPopups();

            SyncAllActivityLogCalendarSelections();
        }

        /// <summary>
        /// Sets up a calendar each time it loads.
        /// </summary>
        private void ActivityLogRangeCalendar_Loaded(object sender, RoutedEventArgs e)
        {
            var calendar = sender as Calendar;
            if (calendar != null)
            {
                // Removing before adding keeps a single DisplayDateChanged subscription when
                // Loaded fires more than once.
                calendar.DisplayDateChanged -= ActivityLogRangeCalendar_DisplayDateChanged;
                calendar.DisplayDateChanged += ActivityLogRangeCalendar_DisplayDateChanged;
            }

            // Blackouts are rebuilt on every load, so "tomorrow" follows the current date.
            ConfigureActivityLogCalendarAvailability(calendar);
            SyncActivityLogCalendarSelection(calendar);
        }

        /// <summary>
        /// Showing another month presents different dates on the day buttons, so the range
        /// highlight is recomputed.
        /// </summary>
        private void ActivityLogRangeCalendar_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            UpdateActivityLogCalendarRangeAppearance(sender as Calendar);
        }

        /// <summary>
        /// Clears the date filter in the view model, then resyncs both calendars.
        /// </summary>
        private void ActivityLogDateFilterClear_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not HomeViewModel homeVm)
                return;

            homeVm.ClearActivityLogDateFilter();
            SyncAllActivityLogCalendarSelections();
        }

        /// <summary>
        /// Syncs both calendars, so the primary and secondary calendars always show the same
        /// selection.
        /// </summary>
        private void SyncAllActivityLogCalendarSelections()
        {
            SyncActivityLogCalendarSelection(ActivityLogRangeCalendarPrimary);
            SyncActivityLogCalendarSelection(ActivityLogRangeCalendarSecondary);
        }

        /// <summary>
        /// Maps each calendar button to its own popup by reference.
        /// </summary>
        private Popup ResolveActivityLogPopupForButton(FrameworkElement clickedButton)
        {
            if (ReferenceEquals(clickedButton, ActivityLogCalendarButtonPrimary))
                return ActivityLogCalendarPopupPrimary;

            if (ReferenceEquals(clickedButton, ActivityLogCalendarButtonSecondary))
                return ActivityLogCalendarPopupSecondary;

            return null;
        }

        /// <summary>
        /// Each popup is null-checked separately, so one missing popup does not stop the other from
        /// closing.
        /// </summary>
        private void CloseAllActivityLogCalendarPopups()
        {
            if (ActivityLogCalendarPopupPrimary != null)
                ActivityLogCalendarPopupPrimary.IsOpen = false;
            if (ActivityLogCalendarPopupSecondary != null)
                ActivityLogCalendarPopupSecondary.IsOpen = false;
        }

        /// <summary>
        /// Rebuilds a calendar's selection from the view model. A confirmed range selects every day
        /// from start to end; a pending start selects that one day; otherwise the selection stays
        /// empty. The calendar then shows the start's month, and the range highlight is recomputed.
        /// </summary>
        private void SyncActivityLogCalendarSelection(Calendar calendar)
        {
            var homeVm = this.DataContext as HomeViewModel;
            if (calendar == null || homeVm == null)
                return;

            _isSyncingActivityLogCalendars = true;
            try
            {
                calendar.SelectedDates.Clear();

                if (homeVm.HasActivityLogDateFilter)
                {
                    // Relies on HasActivityLogDateFilter meaning both dates have values.
                    DateTime startDate = homeVm.ActivityLogFilterStartDate!.Value.Date;
                    DateTime endDate = homeVm.ActivityLogFilterEndDate!.Value.Date;
                    // Inclusive loop: a range from the 3rd to the 5th adds three dates. An end
                    // before the start adds none.
                    for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
                        calendar.SelectedDates.Add(date);
                    calendar.DisplayDate = startDate;
                }
                else if (homeVm.ActivityLogPendingStartDate.HasValue)
                {
                    DateTime pendingStartDate = homeVm.ActivityLogPendingStartDate.Value.Date;
                    calendar.SelectedDate = pendingStartDate;
                    calendar.DisplayDate = pendingStartDate;
                }
                UpdateActivityLogCalendarRangeAppearance(calendar);
            }
            finally
            {
                _isSyncingActivityLogCalendars = false;
            }
        }

        /// <summary>
        /// Activity-log filters never include future dates.
        /// </summary>
        private void ConfigureActivityLogCalendarAvailability(Calendar calendar)
        {
            if (calendar == null)
                return;

            DateTime today = DateTime.Today;

            calendar.BlackoutDates.Clear();
            // Blacks out from tomorrow to the last representable day, so no future date can be
            // picked.
            calendar.BlackoutDates.Add(new CalendarDateRange(today.AddDays(1), DateTime.MaxValue.Date));
        }

        /// <summary>
        /// Flags each visible day button as a range boundary or as interior, for the highlight
        /// behavior.
        /// </summary>
        private void UpdateActivityLogCalendarRangeAppearance(Calendar calendar)
        {
            var homeVm = this.DataContext as HomeViewModel;
            if (calendar == null || homeVm == null)
                return;

            // Posted at Loaded priority so the day buttons for the shown month exist before they
            // are searched.
            calendar.Dispatcher.BeginInvoke(new Action(() =>
            {
                DateTime? start = homeVm.ActivityLogFilterStartDate?.Date;
                DateTime? end = homeVm.ActivityLogFilterEndDate?.Date;
                DateTime? pendingStart = homeVm.ActivityLogPendingStartDate?.Date;

                foreach (CalendarDayButton dayButton in FindVisualChildren<CalendarDayButton>(calendar))
                {
                    // Each day button carries its date as its DataContext. A button without a date
                    // has both flags cleared.
                    DateTime? date = dayButton.DataContext as DateTime?;
                    bool isBoundary = false;
                    bool isInterior = false;

                    if (date.HasValue)
                    {
                        DateTime day = date.Value.Date;

                        if (start.HasValue && end.HasValue)
                        {
                            // Worked example: for a range from the 3rd to the 5th, the 3rd and the
                            // 5th are boundaries and the 4th is interior. A one-day range marks
                            // that day as a boundary and nothing as interior.
                            isBoundary = day == start.Value || day == end.Value;
                            isInterior = day > start.Value && day < end.Value;
                        }
                        else if (pendingStart.HasValue)
                        {
                            // No range confirmed yet: mark the picked start date as a boundary.
                            isBoundary = day == pendingStart.Value;
                        }
                    }

                    CalendarRangeHighlightBehavior.SetIsRangeBoundary(dayButton, isBoundary);
                    CalendarRangeHighlightBehavior.SetIsRangeInterior(dayButton, isInterior);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search that yields a match before its descendants and keeps searching inside
        /// matches. It is lazy, so the tree is walked only as the caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                yield break;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                    yield return match;

                // Recursion goes as deep as the visual tree.
                foreach (T descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Uses the same 240-unit threshold as the activity log, here for the vault's detail
        /// history list.
        /// </summary>
        private void VaultDetailHistoryScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e == null || e.VerticalChange <= 0)
                return;

            if (sender is not ScrollViewer scrollViewer || this.DataContext is not HomeViewModel homeVm || homeVm.PasswordVaultTab == null)
                return;

            double remaining = scrollViewer.ExtentHeight - (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight);
            if (remaining <= 240)
                homeVm.PasswordVaultTab.LoadMoreDetailHistoryIfNeeded();
        }

        /// <summary>
        /// Slides the large panel out and only then closes it in the view model, so its content
        /// stays visible while it moves. A call during another panel animation is dropped, and
        /// without the panel the close happens at once.
        /// </summary>
        private async Task CloseLargeSidePanelAsync(HomeViewModel homeVm)
        {
            if (homeVm == null || _isVaultPanelAnimating)
                return;

            if (LargeSidePanelBorder == null)
            {
                homeVm.CloseSidePanel();
                return;
            }

            _isVaultPanelAnimating = true;
            try
            {
                await AnimateVaultSidePanelAsync(0, GetVaultPanelClosedOffset());
            }
            finally
            {
                _isVaultPanelAnimating = false;
            }

            // Runs after the finally block, so the view model is not closed if the slide throws.
            homeVm.CloseSidePanel();
        }

        /// <summary>
        /// Returns the X at which the large panel is fully hidden. An explicit Width is preferred,
        /// then the laid-out ActualWidth, then 420.
        /// </summary>
        private double GetVaultPanelClosedOffset()
        {
            if (LargeSidePanelBorder != null)
            {
                // An unset Width is NaN and is skipped. A panel with Width 480 closes at X = 480;
                // an auto-width panel measured at 450 closes at 450.
                if (!double.IsNaN(LargeSidePanelBorder.Width) && LargeSidePanelBorder.Width > 0)
                    return LargeSidePanelBorder.Width;
                if (LargeSidePanelBorder.ActualWidth > 0)
                    return LargeSidePanelBorder.ActualWidth;
            }

            return 420;
        }

        /// <summary>
        /// Returns the starting element itself when it already matches, otherwise the nearest
        /// matching parent, or null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T typed)
                    return typed;
                current = GetParentSafe(current);
            }

            return null;
        }

        /// <summary>
        /// The check includes the starting element, and only FrameworkElement names are compared.
        /// </summary>
        private static bool HasAncestorNamed(DependencyObject current, string name)
        {
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.Name == name)
                    return true;
                current = GetParentSafe(current);
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only Visual and Visual3D, so content elements such as
        /// text runs are walked through their content or logical parent instead.
        /// </summary>
        private static DependencyObject GetParentSafe(DependencyObject current)
        {
            if (current == null)
                return null;

            // Visual parents are used first, so clicks inside templates walk up through the
            // template's visual tree.
            if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(current);

            if (current is FrameworkContentElement fce)
                return fce.Parent;

            if (current is ContentElement ce)
            {
                DependencyObject parent = ContentOperations.GetParent(ce);
                if (parent != null)
                    return parent;

                return (ce as FrameworkContentElement)?.Parent;
            }

            // Any other DependencyObject falls back to its logical parent, which may be null and
            // ends the walk.
            return LogicalTreeHelper.GetParent(current);
        }
    }
}
