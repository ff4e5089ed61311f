/*
 * Slides a sheet up from 420 units below its resting place when the view loads, and slides it back
 * down when the bound InternetStatusViewModel raises CloseRequested. ForceClose is called only
 * after the slide-out finishes. DataContextChanged moves the CloseRequested subscription from the
 * old view model to the new one. While a slide is running, _isAnimating makes close requests
 * return without doing anything.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Obdavex.ViewModels.HomeStack.OverLayStack;

namespace Obdavex.Views.HomeStack.OverLayStack
{
    public partial class InternetStatusView : UserControl
    {
        private bool _isAnimating;

        public InternetStatusView()
        {
            InitializeComponent();
            DataContextChanged += InternetStatusView_DataContextChanged;
        }

        private async void InternetStatusView_Loaded(object sender, RoutedEventArgs e)
        {
            // Places the sheet off-screen at the same offset the slide-in animation starts from.
            SheetTransform.Y = 420;
            await AnimateSheetAsync(420, 0);
        }

        private void InternetStatusView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is InternetStatusViewModel oldViewModel)
            {
                oldViewModel.CloseRequested -= HandleCloseRequestedAsync;
            }

            if (e.NewValue is InternetStatusViewModel newViewModel)
            {
                newViewModel.CloseRequested += HandleCloseRequestedAsync;
            }
        }

        private async Task HandleCloseRequestedAsync()
        {
            if (_isAnimating)
            {
                return;
            }

            // The view model is told to close only after the sheet has fully left the screen.
            await AnimateSheetAsync(0, 420);

            if (DataContext is InternetStatusViewModel viewModel)
            {
                viewModel.ForceClose();
            }
        }

        /// <summary>
        /// Returns a task that the animation's Completed event finishes through a
        /// TaskCompletionSource, and clears _isAnimating at that point. The move takes 400 ms with
        /// cubic easing. Moving up (420 to 0) uses EaseOut, and moving down (0 to 420) uses EaseIn.
        /// </summary>
        private Task AnimateSheetAsync(double fromY, double toY)
        {
            _isAnimating = true;

            var completion = new TaskCompletionSource<bool>();
            var animation = new DoubleAnimation
            {
                From = fromY,
                To = toY,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new CubicEase
                {
                    EasingMode = toY < fromY ? EasingMode.EaseOut : EasingMode.EaseIn
                }
            };

            animation.Completed += (s, e) =>
            {
                _isAnimating = false;
                completion.TrySetResult(true);
            };

            SheetTransform.BeginAnimation(TranslateTransform.YProperty, animation);
            return completion.Task;
        }
    }
}
