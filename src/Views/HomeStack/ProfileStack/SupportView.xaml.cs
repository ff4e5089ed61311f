/*
 * Code-behind that plays an animated loader image frame by frame. The constructor decodes every
 * frame of a bundled GIF once. A dispatcher timer then swaps the displayed frame every 80
 * milliseconds. If decoding fails, the exception is ignored and no animation runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class SupportView : UserControl
    {
        private DispatcherTimer? _gifTimer;
        private List<BitmapFrame>? _gifFrames;
        private int _currentFrame = 0;

        public SupportView()
        {
            InitializeComponent();
            LoadGifFrames();
        }

        private void LoadGifFrames()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Resources/Images/loader.gif");
                var decoder = BitmapDecoder.Create(
                    uri,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad
                );
                _gifFrames = new List<BitmapFrame>(decoder.Frames);

                _gifTimer = new DispatcherTimer();
                _gifTimer.Interval = TimeSpan.FromMilliseconds(80);
                _gifTimer.Tick += GifTimer_Tick;
                _gifTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the image source can be set directly here.
        /// </summary>
        private void GifTimer_Tick(object? sender, EventArgs e)
        {
            if (_gifFrames == null || _gifFrames.Count == 0) return;
            // This wraps around the frame count: with 4 frames, index 3 becomes (3+1)%4 = 0, and
            // the first tick shows index 1.
            _currentFrame = (_currentFrame + 1) % _gifFrames.Count;
            LoaderAnimation.Source = _gifFrames[_currentFrame];
        }
    }
}
