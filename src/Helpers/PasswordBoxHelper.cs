using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Helpers
{
    /// <summary>
    /// Attached behavior that bridges <see cref="PasswordBox"/> (which exposes its value
    /// through a non-bindable <c>SecureString</c>) into a bindable dependency property of
    /// type <see cref="string"/>, so it can be used as a normal 2-way binding source.
    /// </summary>
    public static class PasswordBoxHelper
    {
        // Sentinel value meaning "nothing was ever set".
        private const string _unset = "\u0001";

        /// <summary>
        /// The sentinel default differs from every real value, including "". So the first binding
        /// write, even of an empty password, still raises OnBoundPasswordChanged, which is where
        /// the PasswordChanged handler gets attached.
        /// </summary>
        public static readonly DependencyProperty BoundPasswordProperty =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof(string),
                typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(_unset, OnBoundPasswordChanged));

        public static string GetBoundPassword(DependencyObject d)
        {
            string value = (string)d.GetValue(BoundPasswordProperty);
            // Callers never see the sentinel; an untouched box reads as empty.
            return value == _unset ? string.Empty : value;
        }

        public static void SetBoundPassword(DependencyObject d, string value)
        {
            string current = (string)d.GetValue(BoundPasswordProperty);
            string incoming = value ?? string.Empty;

            // Avoid a redundant write while the ViewModel is merely echoing back what the
            // user just typed, but always allow a genuine change (including clearing).
            if (current != _unset && current == incoming)
                return;

            d.SetValue(BoundPasswordProperty, incoming);
        }

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PasswordBox passwordBox)
                return;

            // Remove-then-add keeps exactly one subscription, however many times the bound value
            // changes.
            passwordBox.PasswordChanged -= PasswordChanged;
            passwordBox.PasswordChanged += PasswordChanged;

            string newValue = (string)e.NewValue;
            if (newValue == _unset)
                return;

            // Setting Password raises PasswordChanged, which calls SetBoundPassword with the value
            // just stored. The equality check there ends that round trip.
            passwordBox.Password = newValue ?? string.Empty;
            SetIsPasswordEmpty(d, passwordBox.Password.Length == 0);
        }

        // Whether the PasswordBox is currently empty, e.g. for hint-label visibility.
        public static readonly DependencyProperty IsPasswordEmptyProperty =
            DependencyProperty.RegisterAttached(
                "IsPasswordEmpty",
                typeof(bool),
                typeof(PasswordBoxHelper),
                new PropertyMetadata(true));

        public static bool GetIsPasswordEmpty(DependencyObject d) => (bool)d.GetValue(IsPasswordEmptyProperty);
        public static void SetIsPasswordEmpty(DependencyObject d, bool value) => d.SetValue(IsPasswordEmptyProperty, value);

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not PasswordBox passwordBox)
                return;

            SetBoundPassword(passwordBox, passwordBox.Password);
            SetIsPasswordEmpty(passwordBox, passwordBox.Password.Length == 0);

            // Keep the caret at the end of the typed value.
            passwordBox.GetType().GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
        }
    }
}
