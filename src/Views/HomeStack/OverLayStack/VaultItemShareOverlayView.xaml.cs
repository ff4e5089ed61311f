/*
 * Code-behind for a sharing overlay that layers view-only UI behaviour over its view model. It
 * listens to the view model's PropertyChanged and reacts to two properties: a tab switch resets
 * the share scroll viewer to the top, and the access-logs flag shows or hides the logs card.
 * Closing the card from the view fades it out first and only then tells the view model, so the
 * flag and the view agree once the fade ends; a shared closing flag keeps the property handler
 * from cutting that fade short. The remaining handlers limit the max-views box to digits and make
 * clicks on the password field focus and select its whole value.
 */
using System;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class VaultItemShareOverlayView : UserControl
    {
        /// <summary>
        /// Duration used both for fading the logs card in and for fading it out.
        /// </summary>
        private const int AccessLogsOverlayAnimationMs = 180;
        /// <summary>
        /// Matches one or more ASCII digits and nothing else, so an empty string fails; "42"
        /// passes, while "4a", "-1" and " 7" do not.
        /// </summary>
        private static readonly Regex DigitsOnlyRegex = new Regex("^[0-9]+$");
        /// <summary>
        /// The view model currently subscribed to; it is kept after Unload so that Loaded can
        /// subscribe again.
        /// </summary>
        private VaultItemShareOverlayViewModel? _observedViewModel;
        /// <summary>
        /// True only while a view-started fade-out is running; both the property handler and
        /// BeginCloseAccessLogsOverlay check it.
        /// </summary>
        private bool _isAccessLogsOverlayClosing;

        public VaultItemShareOverlayView()
        {
            InitializeComponent();
            DataContextChanged += VaultItemShareOverlayView_DataContextChanged;
            Unloaded += VaultItemShareOverlayView_Unloaded;
            Loaded += VaultItemShareOverlayView_Loaded;
        }

        /// <summary>
        /// Unloaded detaches the handler but keeps the reference, so it is reattached here;
        /// removing it before adding keeps a single subscription if Loaded fires without an Unload
        /// in between.
        /// </summary>
        private void VaultItemShareOverlayView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_observedViewModel != null)
            {
                _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Moves the subscription from the old view model to the new one; a DataContext of any
        /// other type leaves nothing subscribed.
        /// </summary>
        private void VaultItemShareOverlayView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_observedViewModel != null)
                _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            _observedViewModel = e.NewValue as VaultItemShareOverlayViewModel;

            if (_observedViewModel != null)
                _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void VaultItemShareOverlayView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_observedViewModel != null)
                _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The scroll is queued at Loaded priority, so it runs after layout work already
            // pending for the new tab's content.
            if (string.Equals(e.PropertyName, nameof(VaultItemShareOverlayViewModel.ActiveTab), StringComparison.Ordinal))
            {
                Dispatcher.InvokeAsync(() => ShareTabsScrollViewer.ScrollToTop(), System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            if (!string.Equals(e.PropertyName, nameof(VaultItemShareOverlayViewModel.IsPublicAccessLogsOverlayOpen), StringComparison.Ordinal))
                return;

            // Invoke runs the update synchronously on the UI thread, so it works even if the event
            // is raised from another thread.
            Dispatcher.Invoke(() =>
            {
                if (_observedViewModel?.IsPublicAccessLogsOverlayOpen == true)
                {
                    ShowAccessLogsOverlay();
                    return;
                }

                // If a fade-out started here is still running, its Completed handler finishes the
                // hide; hiding now would cut the animation short.
                if (!_isAccessLogsOverlayClosing)
                    HideAccessLogsOverlayImmediately();
            });
        }

        /// <summary>
        /// Any interrupted close is cancelled, and the card always fades in from fully transparent
        /// to opaque.
        /// </summary>
        private void ShowAccessLogsOverlay()
        {
            _isAccessLogsOverlayClosing = false;
            AccessLogsOverlayCard.Visibility = Visibility.Visible;
            AccessLogsOverlayCard.Opacity = 0;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(AccessLogsOverlayAnimationMs));
            AccessLogsOverlayCard.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        private void HideAccessLogsOverlayImmediately()
        {
            // Clears the running opacity animation; without this the animated value would override
            // the local Opacity set on the next line.
            AccessLogsOverlayCard.BeginAnimation(UIElement.OpacityProperty, null);
            AccessLogsOverlayCard.Opacity = 0;
            AccessLogsOverlayCard.Visibility = Visibility.Collapsed;
            _isAccessLogsOverlayClosing = false;
        }

        /// <summary>
        /// Does nothing without a matching view model, when the overlay is already marked closed,
        /// or while a fade-out is running, so repeated clicks start only one animation.
        /// </summary>
        private void BeginCloseAccessLogsOverlay()
        {
            if (DataContext is not VaultItemShareOverlayViewModel vm ||
                vm.IsPublicAccessLogsOverlayOpen == false ||
                _isAccessLogsOverlayClosing)
                return;

            _isAccessLogsOverlayClosing = true;

            // Starts from the current opacity, so closing halfway through a fade-in (opacity 0.4,
            // say) fades from 0.4 to 0 over 180 ms instead of jumping back to 1.
            var fadeOut = new DoubleAnimation(AccessLogsOverlayCard.Opacity, 0, TimeSpan.FromMilliseconds(AccessLogsOverlayAnimationMs));
            fadeOut.Completed += (_, __) =>
            {
                // The card is hidden and the flag reset before the view model is told; when the
                // view model then reports the change, the card is already collapsed.
                HideAccessLogsOverlayImmediately();
                vm.ClosePublicAccessLogsOverlay();
            };

            AccessLogsOverlayCard.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void AccessLogsOverlayClose_Click(object sender, RoutedEventArgs e)
        {
            BeginCloseAccessLogsOverlay();
            e.Handled = true;
        }

        private void AccessLogsOverlayBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BeginCloseAccessLogsOverlay();
            e.Handled = true;
        }

        /// <summary>
        /// Marks the press handled so it stops bubbling to ancestor MouseLeftButtonDown handlers.
        /// </summary>
        private void AccessLogsOverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Finds PasswordBox's non-public instance Select method by reflection and passes (password
        /// length, 0), which puts the caret after the last character with nothing selected; if the
        /// lookup fails, nothing happens.
        /// </summary>
        private static void MovePasswordCaretToEnd(PasswordBox passwordBox)
        {
            var selectMethod = typeof(PasswordBox).GetMethod(
                "Select",
                BindingFlags.Instance | BindingFlags.NonPublic);
            selectMethod?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
        }

        /// <summary>
        /// Same reflective Select call with (0, password length), which selects the whole password.
        /// </summary>
        private static void SelectAllPassword(PasswordBox passwordBox)
        {
            var selectMethod = typeof(PasswordBox).GetMethod(
                "Select",
                BindingFlags.Instance | BindingFlags.NonPublic);
            selectMethod?.Invoke(passwordBox, new object[] { 0, passwordBox.Password.Length });
        }

        private void PublicMaxViewsTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is accepted only if it is all digits.
            e.Handled = !DigitsOnlyRegex.IsMatch(e.Text);
        }

        private void PublicMaxViewsTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var pastedText = e.DataObject.GetData(typeof(string)) as string;
            // A paste is cancelled when it has no text, is null or whitespace only, or contains
            // any non-digit, so "12 " and "3.5" are rejected.
            if (string.IsNullOrWhiteSpace(pastedText) || !DigitsOnlyRegex.IsMatch(pastedText))
            {
                e.CancelCommand();
            }
        }

        private void PublicPasswordFieldBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs only when no inner element has already handled the press.
            if (!e.Handled)
            {
                FocusAndSelectActivePublicPasswordField();
                UpdatePublicPasswordFieldCursor();
            }
        }

        /// <summary>
        /// Puts focus and the caret at the end of whichever editor is showing, which is the TextBox
        /// when the password is visible and the PasswordBox otherwise.
        /// </summary>
        private void FocusActivePublicPasswordField()
        {
            if (DataContext is VaultItemShareOverlayViewModel vm && vm.IsPublicPasswordVisible)
            {
                PublicPasswordVisibleTextBox.Focus();
                PublicPasswordVisibleTextBox.CaretIndex = PublicPasswordVisibleTextBox.Text?.Length ?? 0;
            }
            else
            {
                PublicPasswordHiddenBox.Focus();
                MovePasswordCaretToEnd(PublicPasswordHiddenBox);
            }
        }

        private void FocusAndSelectActivePublicPasswordField()
        {
            if (DataContext is VaultItemShareOverlayViewModel vm && vm.IsPublicPasswordVisible)
            {
                PublicPasswordVisibleTextBox.Focus();
                PublicPasswordVisibleTextBox.SelectAll();
            }
            else
            {
                PublicPasswordHiddenBox.Focus();
                SelectAllPassword(PublicPasswordHiddenBox);
            }
        }

        /// <summary>
        /// The first click on an unfocused editor is taken over to focus it and select all; once it
        /// has focus, clicks pass through so the caret can be placed normally.
        /// </summary>
        private void PublicPasswordField_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Control control || control.IsKeyboardFocusWithin) return;
            e.Handled = true;
            FocusAndSelectActivePublicPasswordField();
            UpdatePublicPasswordFieldCursor();
        }

        /// <summary>
        /// Clicks on buttons, toggles or popups inside the border pass through untouched, and so do
        /// clicks inside an editor that already has focus; any other press focuses the field,
        /// selects everything and is consumed.
        /// </summary>
        private void PublicPasswordFieldBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject original && IsInsidePublicPasswordActionControl(original))
                return;

            if (e.OriginalSource is DependencyObject source && IsInsidePublicPasswordEditor(source))
            {
                var activeEditor = GetActivePublicPasswordEditor();
                if (activeEditor?.IsKeyboardFocusWithin == true) return;
            }

            FocusAndSelectActivePublicPasswordField();
            UpdatePublicPasswordFieldCursor();
            e.Handled = true;
        }

        private Control? GetActivePublicPasswordEditor()
        {
            return DataContext is VaultItemShareOverlayViewModel vm && vm.IsPublicPasswordVisible
                ? PublicPasswordVisibleTextBox
                : PublicPasswordHiddenBox;
        }

        /// <summary>
        /// Walks from the clicked element up to the root, using the visual parent for Visual and
        /// Visual3D nodes and the logical parent for the rest, such as text elements inside a
        /// control; it stops when a parent is null.
        /// </summary>
        private static bool IsInsidePublicPasswordEditor(DependencyObject source)
        {
            var current = source;
            while (current != null)
            {
                if (current is TextBox or PasswordBox)
                    return true;
                current = current is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Same upward walk, matching Button, ToggleButton or Popup.
        /// </summary>
        private static bool IsInsidePublicPasswordActionControl(DependencyObject source)
        {
            var current = source;
            while (current != null)
            {
                if (current is Button or System.Windows.Controls.Primitives.ToggleButton or System.Windows.Controls.Primitives.Popup)
                    return true;
                current = current is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        private void PublicPasswordField_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdatePublicPasswordFieldCursor();
        }

        private void PublicPasswordField_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdatePublicPasswordFieldCursor();
        }

        /// <summary>
        /// The cursor is an I-beam while keyboard focus is anywhere inside the border and a hand
        /// otherwise.
        /// </summary>
        private void UpdatePublicPasswordFieldCursor()
        {
            PublicPasswordFieldBorder.Cursor = PublicPasswordFieldBorder.IsKeyboardFocusWithin
                ? Cursors.IBeam
                : Cursors.Hand;
        }
    }
}
