/*
 * Code-behind for a password generator control that exposes a styleable content margin and drives
 * a popup of extra options. The toggle button closes the popup if it is open. Otherwise it asks
 * the bound view model to prepare options and opens the popup only if some are reported. Choosing
 * an option closes the popup again.
 */
using System.Windows;
using System.Windows.Controls;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack
{
    public partial class PasswordGeneratorView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The default margin is 56 left, 10 top, 180 right and 0 bottom, and XAML can override it
        /// per instance.
        /// </summary>
        public static readonly DependencyProperty ContentMarginProperty =
            DependencyProperty.Register(nameof(ContentMargin), typeof(Thickness),
                typeof(PasswordGeneratorView), new PropertyMetadata(new Thickness(56, 10, 180, 0)));

        public Thickness ContentMargin
        {
            get => (Thickness)GetValue(ContentMarginProperty);
            set => SetValue(ContentMarginProperty, value);
        }

        public PasswordGeneratorView()
        {
            InitializeComponent();
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { }

        /// <summary>
        /// This is async void because it is an event handler, and the popup state is set after the
        /// await resumes on the UI thread.
        /// </summary>
        private async void AddOptionsToggle_Click(object sender, RoutedEventArgs e)
        {
            if (AddOptionsPopup == null) return;

            if (AddOptionsPopup.IsOpen)
            {
                AddOptionsPopup.IsOpen = false;
                return;
            }

            // If the DataContext is not the expected view model, the click does nothing and the
            // popup stays closed.
            if (DataContext is not PasswordGeneratorViewModel vm) return;

            bool hasOptions = await vm.PrepareAddOptionsAsync();
            AddOptionsPopup.IsOpen = hasOptions;
        }

        private void AddOption_Click(object sender, RoutedEventArgs e)
        {
            if (AddOptionsPopup != null)
            {
                AddOptionsPopup.IsOpen = false;
            }
        }
    }
}
