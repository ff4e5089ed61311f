/*
 * Code-behind for a two-factor setup overlay that copies the secret shown in SecretKeyTextBox to
 * the clipboard, retrying when the clipboard is busy. It reports the outcome through the view
 * model's ErrorMessage and SuccessMessage. After a successful copy, the button shows a check icon
 * until a 1.6-second DispatcherTimer restores it. The verification code box accepts only digits,
 * whether typed or pasted, as checked by VerificationCodeRegex. Its border colour and cursor
 * follow focus and hover.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class TwoFaSetupOverlayView : UserControl
    {
        /// <summary>
        /// Matches one or more ASCII digits only: "123" passes, while "12a" and an empty string
        /// fail.
        /// </summary>
        private static readonly Regex VerificationCodeRegex = new Regex("^[0-9]+$");
        /// <summary>
        /// A single timer is restarted on each copy, so repeated clicks extend the check-icon
        /// period instead of stacking resets.
        /// </summary>
        private readonly DispatcherTimer _copyFeedbackTimer;

        public TwoFaSetupOverlayView()
        {
            InitializeComponent();

            _copyFeedbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.6)
            };
            // The reset stops the timer, so it ticks once per copy.
            _copyFeedbackTimer.Tick += (_, _) => ResetSecretCopyFeedback();
        }

        private async void CopySecretBtn_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as TwoFaSetupOverlayViewModel;

            var secretKey = SecretKeyTextBox?.Text;
            // A missing text box or blank text gives an error and makes no clipboard attempt.
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                if (vm != null)
                    vm.ErrorMessage = "The authentication setup code is not available yet.";
                return;
            }

            // Setting the clipboard throws COMException while another process holds it open. Up to
            // five attempts are made, with waits of 75, 150, 225 and 300 ms after the first four
            // failures.
            const int maxAttempts = 5;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    Clipboard.SetText(secretKey, TextDataFormat.UnicodeText);
                    if (vm != null)
                    {
                        vm.ErrorMessage = string.Empty;
                        vm.SuccessMessage = "Authentication setup code copied.";
                    }
                    ShowSecretCopiedFeedback();
                    return;
                }
                catch (System.Runtime.InteropServices.COMException) when (attempt < maxAttempts - 1)
                {
                    await System.Threading.Tasks.Task.Delay(75 * (attempt + 1));
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Leaving the loop after the last failure reaches the error message below.
                    break;
                }
            }

            if (vm != null)
                vm.ErrorMessage = "Could not copy the setup code. Please try again.";
        }

        private void ShowSecretCopiedFeedback()
        {
            // Stopping first restarts the countdown, so the check icon stays for a full 1.6 s
            // after the latest copy.
            _copyFeedbackTimer.Stop();

            CopySecretIcon.Kind = MahApps.Metro.IconPacks.PackIconLucideKind.Check;
            CopySecretIcon.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#C9C9C9"));
            CopySecretButton.ToolTip = "Copied";

            _copyFeedbackTimer.Start();
        }

        private void ResetSecretCopyFeedback()
        {
            _copyFeedbackTimer.Stop();

            CopySecretIcon.Kind = MahApps.Metro.IconPacks.PackIconLucideKind.Copy;
            CopySecretIcon.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#727272"));
            CopySecretButton.ToolTip = "Copy setup code";
        }

        private void VerificationCodeFieldBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VerificationCodeTextBox.Focus();
            // The ?? 0 covers a null Text, placing the caret at the start.
            VerificationCodeTextBox.CaretIndex = VerificationCodeTextBox.Text?.Length ?? 0;
        }

        private void VerificationCodeTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            VerificationCodeTextBox.Cursor = Cursors.IBeam;
            VerificationCodeTextBox.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#202020"));
        }

        private void VerificationCodeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            VerificationCodeTextBox.Cursor = Cursors.Hand;
            VerificationCodeTextBox.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#4D4D4D"));
        }

        private void VerificationCodeFieldBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering never overrides the darker border shown while the box is focused.
            if (VerificationCodeTextBox.IsFocused)
                return;

            VerificationCodeTextBox.Cursor = Cursors.Hand;
            VerificationCodeTextBox.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#727272"));
        }

        private void VerificationCodeFieldBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            if (VerificationCodeTextBox.IsFocused)
                return;

            VerificationCodeTextBox.Cursor = Cursors.Hand;
            VerificationCodeTextBox.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#4D4D4D"));
        }

        private void VerificationCodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled blocks the input, so any typed text that is not entirely
            // digits is dropped.
            e.Handled = !VerificationCodeRegex.IsMatch(e.Text);
        }

        private void VerificationCodeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no text format are cancelled outright.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // The whole pasted string must be digits, so "123 456" is rejected entirely rather
            // than filtered.
            if (e.DataObject.GetData(DataFormats.Text) is not string pastedText
                || string.IsNullOrWhiteSpace(pastedText)
                || !VerificationCodeRegex.IsMatch(pastedText))
            {
                e.CancelCommand();
            }
        }
    }
}
