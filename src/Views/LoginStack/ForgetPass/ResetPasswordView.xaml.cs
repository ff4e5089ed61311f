/*
 * Code-behind for a reset-password form with email, token, new-password and confirm-password
 * fields, each with an in-field label, plus a looping loader image. The constructor loads the
 * loader's frames and starts a timer that steps through them. Focus and text-change handlers hide
 * a field's label while the field is focused or has content, and bring it back when the field is
 * empty and unfocused. Each password field pairs a masked and a plain control, and a flag per
 * field records which one is showing, so the handlers read the right one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Obdavex.Views.LoginStack.ForgetPass
{
	public partial class ResetPasswordView : UserControl
	{
		/// <summary>
		/// Set by the toggle handlers and read by the lost-focus handlers to choose between the
		/// masked and the plain control.
		/// </summary>
		private bool _isNewPassVisible;
		private bool _isConfirmPassVisible;

		/// <summary>
		/// The timer and the frame list are set together in LoadGifFrames and read on each tick.
		/// </summary>
		private DispatcherTimer? _gifTimer;
		private List<BitmapFrame>? _gifFrames;
		private int _currentFrame;

		/// <summary>
		/// Canvas.Top of a label at rest, the target of FloatDown's animation.
		/// </summary>
		private const double LabelResting = 17;
		private const double LabelFloated = 4;
		private static readonly System.Windows.Duration AnimDur =
			new Duration(TimeSpan.FromMilliseconds(150));

		private static readonly SolidColorBrush LabelPurple =
			new SolidColorBrush(Color.FromRgb(0x6C, 0x4F, 0xD4));
		private static readonly SolidColorBrush LabelGrey =
			new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x99));

		public ResetPasswordView()
		{
			InitializeComponent();
			LoadGifFrames();
		}

		/// <summary>
		/// Decodes every frame of the resource up front and shows frame 0 right away, so the loader
		/// has an image before the first tick.
		/// </summary>
		private void LoadGifFrames()
		{
			try
			{
				var uri = new Uri("pack://application:,,,/Resources/round-loader.gif");
				var decoder = BitmapDecoder.Create(uri,
					BitmapCreateOptions.PreservePixelFormat,
					BitmapCacheOption.OnLoad);

				_gifFrames = new List<BitmapFrame>(decoder.Frames);

				if (_gifFrames.Count > 0)
					LoaderAnimation.Source = _gifFrames[0];

				// Ticks run on the UI thread, so the tick can set LoaderAnimation.Source directly.
				_gifTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
				_gifTimer.Tick += (s, e) =>
				{
					if (_gifFrames == null || _gifFrames.Count == 0) return;
					// Wraps by modulo. With 12 frames, index 11 becomes (11 + 1) % 12 = 0, so a
					// full cycle takes 12 × 80 ms = 960 ms.
					_currentFrame = (_currentFrame + 1) % _gifFrames.Count;
					LoaderAnimation.Source = _gifFrames[_currentFrame];
				};
				_gifTimer.Start();
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Only collapses the label. The other two arguments do not change the result.
		/// </summary>
		private static void FloatUp(TextBlock label, bool focused, bool animate = true)
		{
			label.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Resets size and colour before animating, so a label always returns to the same resting
		/// look. The animation runs from Canvas.Top's current value to 17 over 150 ms.
		/// </summary>
		private static void FloatDown(TextBlock label)
		{
			label.Visibility = Visibility.Visible;
			label.FontSize = 13;
			label.Foreground = LabelGrey;
			var anim = new DoubleAnimation(LabelResting, AnimDur)
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
			};
			label.BeginAnimation(Canvas.TopProperty, anim);
		}

		private void Email_GotFocus(object sender, RoutedEventArgs e) => FloatUp(EmailLabel, true);
		private void Email_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(EmailText.Text)) FloatDown(EmailLabel);
			else FloatUp(EmailLabel, false, false);
		}
		private void Email_TextChanged(object sender, TextChangedEventArgs e)
		{
			// An empty field that still has focus keeps its label hidden. The label returns only
			// when the field is empty and unfocused, for example when it is cleared from code.
			if (string.IsNullOrEmpty(EmailText.Text))
			{ if (!EmailText.IsKeyboardFocusWithin) FloatDown(EmailLabel); }
			else { FloatUp(EmailLabel, EmailText.IsKeyboardFocusWithin, false); }
		}

		private void Token_GotFocus(object sender, RoutedEventArgs e) => FloatUp(TokenLabel, true);
		private void Token_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(TokenText.Text)) FloatDown(TokenLabel);
			else FloatUp(TokenLabel, false, false);
		}
		private void Token_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (string.IsNullOrEmpty(TokenText.Text))
			{ if (!TokenText.IsKeyboardFocusWithin) FloatDown(TokenLabel); }
			else { FloatUp(TokenLabel, TokenText.IsKeyboardFocusWithin, false); }
		}

		private void NewPass_GotFocus(object sender, RoutedEventArgs e) => FloatUp(NewPassLabel, true);
		private void NewPass_LostFocus(object sender, RoutedEventArgs e)
		{
			// Checks whichever control is currently shown, because only that one holds the
			// up-to-date value.
			bool empty = _isNewPassVisible ? string.IsNullOrEmpty(NewPassVisible.Text)
											   : string.IsNullOrEmpty(NewPassMasked.Password);
			if (empty) FloatDown(NewPassLabel); else FloatUp(NewPassLabel, false, false);
		}
		private void NewPassVisible_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (string.IsNullOrEmpty(NewPassVisible.Text))
			{ if (!NewPassVisible.IsKeyboardFocusWithin) FloatDown(NewPassLabel); }
			else { FloatUp(NewPassLabel, NewPassVisible.IsKeyboardFocusWithin, false); }
		}

		private void ToggleNewPass_Click(object sender, RoutedEventArgs e)
		{
			// The value is copied into the control about to be shown before the visibility swap,
			// so what was typed carries over in both directions.
			_isNewPassVisible = !_isNewPassVisible;
			if (_isNewPassVisible)
			{
				NewPassVisible.Text = NewPassMasked.Password;
				NewPassVisible.Visibility = Visibility.Visible;
				NewPassMasked.Visibility = Visibility.Collapsed;
				ToggleNewPassIcon.Source = new BitmapImage(new Uri("/Resources/Images/eye_on.png", UriKind.Relative));
				ToggleNewPassIcon.Opacity = 0.75;
			}
			else
			{
				NewPassMasked.Password = NewPassVisible.Text;
				NewPassVisible.Visibility = Visibility.Collapsed;
				NewPassMasked.Visibility = Visibility.Visible;
				ToggleNewPassIcon.Source = new BitmapImage(new Uri("/Resources/Images/eye_off.png", UriKind.Relative));
				ToggleNewPassIcon.Opacity = 0.55;
			}
		}

		private void ConfirmPass_GotFocus(object sender, RoutedEventArgs e) => FloatUp(ConfirmPassLabel, true);
		private void ConfirmPass_LostFocus(object sender, RoutedEventArgs e)
		{
			bool empty = _isConfirmPassVisible ? string.IsNullOrEmpty(ConfirmPassVisible.Text)
											  : string.IsNullOrEmpty(ConfirmPassMasked.Password);
			if (empty) FloatDown(ConfirmPassLabel); else FloatUp(ConfirmPassLabel, false, false);
		}
		private void ConfirmPassVisible_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (string.IsNullOrEmpty(ConfirmPassVisible.Text))
			{ if (!ConfirmPassVisible.IsKeyboardFocusWithin) FloatDown(ConfirmPassLabel); }
			else { FloatUp(ConfirmPassLabel, ConfirmPassVisible.IsKeyboardFocusWithin, false); }
		}

		/// <summary>
		/// Works the same way as ToggleNewPass_Click, but for the confirm pair and its own flag.
		/// </summary>
		private void ToggleConfirmPass_Click(object sender, RoutedEventArgs e)
		{
			_isConfirmPassVisible = !_isConfirmPassVisible;
			if (_isConfirmPassVisible)
			{
				ConfirmPassVisible.Text = ConfirmPassMasked.Password;
				ConfirmPassVisible.Visibility = Visibility.Visible;
				ConfirmPassMasked.Visibility = Visibility.Collapsed;
				ToggleConfirmPassIcon.Source = new BitmapImage(new Uri("/Resources/Images/eye_on.png", UriKind.Relative));
				ToggleConfirmPassIcon.Opacity = 0.75;
			}
			else
			{
				// Copies the plain text back into the masked control so that hiding the password
				// keeps the latest edit.
				ConfirmPassMasked.Password = ConfirmPassVisible.Text;
				ConfirmPassVisible.Visibility = Visibility.Collapsed;
				ConfirmPassMasked.Visibility = Visibility.Visible;
				ToggleConfirmPassIcon.Source = new BitmapImage(new Uri("/Resources/Images/eye_off.png", UriKind.Relative));
				ToggleConfirmPassIcon.Opacity = 0.55;
			}
		}
	}
}
