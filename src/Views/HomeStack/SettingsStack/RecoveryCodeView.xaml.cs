/*
 * The copy and download buttons call the view model when it is the DataContext, then show a
 * message in a popup that a one-shot timer closes after 1.5 seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Obdavex.ViewModels.HomeStack.SettingsStack;

namespace Obdavex.Views.HomeStack.SettingsStack
{
    public partial class RecoveryCodeView : UserControl
    {
        private DispatcherTimer? _popupTimer;

        public RecoveryCodeView()
        {
            InitializeComponent();
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as RecoveryCodeViewModel;
            // The feedback still shows when the DataContext is not a RecoveryCodeViewModel and
            // nothing was called.
            vm?.CopyCode();
            ShowFeedback("Copied!");
        }

        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as RecoveryCodeViewModel;
            vm?.DownloadCode();
            ShowFeedback("Saved!");
        }

        private void ShowFeedback(string message)
        {
            FeedbackText.Text = message;
            FeedbackPopup.IsOpen = true;

            // Stopping the earlier timer means a quick second click restarts the 1.5 s countdown
            // instead of letting the old timer close the new message early.
            _popupTimer?.Stop();
            _popupTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            _popupTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire only once.
                _popupTimer.Stop();
                FeedbackPopup.IsOpen = false;
            };
            _popupTimer.Start();
        }
    }
}
