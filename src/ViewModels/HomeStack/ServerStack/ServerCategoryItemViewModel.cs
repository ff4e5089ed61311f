/*
 * Backs one category entry in the server list, showing its name with a server count and choosing a
 * brush and icon from keywords in that name. Clicking a category hides every other category in the
 * parent's list and saves the clicked label as the selected category. Each instance also listens
 * to settings changes and makes itself visible again when the saved selection is "all" or matches
 * its own label. Dispose detaches that listener.
 */
using Caliburn.Micro;
using Obdavex.Helpers;
using Obdavex.Properties;
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace Obdavex.ViewModels.HomeStack.ServerStack
{
    /// <summary>
    /// Server kategorisi için ViewModel.
    /// </summary>
    public class ServerCategoryItemViewModel : Screen, IDisposable
    {
        /// <summary>
        /// Required by the main constructor. CategoryClicked iterates its Categories, and the
        /// parameterless constructor leaves it null.
        /// </summary>
        public ServerViewModel ParentViewModel { get; set; }
        private bool _disposed = false;

        /// <summary>
        /// Starts visible. Only CategoryClicked hides categories; the settings handler only ever
        /// shows them.
        /// </summary>
        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                NotifyOfPropertyChange(() => IsVisible);
            }
        }

        private string _categoryName;
        public string CategoryName
        {
            get => _categoryName;
            set
            {
                _categoryName = value;
                NotifyOfPropertyChange(() => CategoryName);
                // Appearance follows the name, so every name change reruns the keyword match.
                UpdateCategoryAppearance();
            }
        }

        private Brush _categoryColor;
        public Brush CategoryColor
        {
            get => _categoryColor;
            set
            {
                _categoryColor = value;
                NotifyOfPropertyChange(() => CategoryColor);
            }
        }

        private string _categoryIcon;
        public string CategoryIcon
        {
            get => _categoryIcon;
            set
            {
                _categoryIcon = value;
                NotifyOfPropertyChange(() => CategoryIcon);
            }
        }

        private int _serverCount;
        public int ServerCount
        {
            get => _serverCount;
            set
            {
                _serverCount = value;
                // Rebuilds the label from the base name, so base "Gaming" with count 12 gives
                // "Gaming (12)"; the stored name therefore always includes the count.
                CategoryName = $"{_baseName} ({_serverCount})";
                NotifyOfPropertyChange(() => ServerCount);
                NotifyOfPropertyChange(() => CategoryName);
                UpdateCategoryAppearance();
            }
        }

        /// <summary>
        /// The name without its count. Only the main constructor sets it, so it stays empty with
        /// the parameterless constructor.
        /// </summary>
        private string _baseName = "";

        public ServerCategoryItemViewModel(string name, int count, ServerViewModel parentViewModel)
        {
            // Must be assigned before ServerCount below, whose setter rebuilds the label from it.
            _baseName = name;
            ParentViewModel = parentViewModel
                ?? throw new ArgumentNullException(nameof(parentViewModel));
            CategoryName = $"{name} ({count})";
            ServerCount = count;

            // The static settings event keeps a reference to this instance until Dispose detaches
            // the handler.
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            UpdateCategoryAppearance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls, or a later finalizer run, do nothing.
            if (_disposed) return;
            Settings.Default.PropertyChanged -=
                Settings_PropertyChanged;
            _disposed = true;
        }

        ~ServerCategoryItemViewModel() { Dispose(false); }

        private void Settings_PropertyChanged(
            object sender, PropertyChangedEventArgs e)
        {
            if (UiDispatcher.DeferIfRequired(() => Settings_PropertyChanged(sender, e)))
                return;

            if (e.PropertyName == nameof(Settings.SelectedCategory))
            {
                string sel = Settings.Default.SelectedCategory;
                // Compares against the label including the count, which is exactly what
                // CategoryClicked saves. A match or "all" makes this category visible; any other
                // value leaves its visibility unchanged.
                if (sel == "all" || sel == CategoryName)
                {
                    IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Kategoriye tıklandı.
        /// </summary>
        public void CategoryClicked()
        {
            // Sets visibility on every sibling before saving, so the clicked category is shown and
            // all others are hidden regardless of what the settings handlers do.
            foreach (var category in ParentViewModel.Categories)
            {
                category.IsVisible = (category == this);
            }
            Settings.Default.SelectedCategory = CategoryName;
            Settings.Default.Save();
        }

        public ServerCategoryItemViewModel() { }
        private void UpdateCategoryAppearance()
        {
            // A blank name keeps the previous brush and icon.
            if (string.IsNullOrWhiteSpace(_categoryName)) return;

            // Lower-casing before the ordinal search makes the match case-insensitive. The first
            // keyword found wins, so "Fastest Gaming (3)" gets the fastest look. A name with no
            // keyword gets gray and the ad blocker icon.
            string cat = _categoryName.ToLower();

            if (cat.IndexOf("fastest", StringComparison.Ordinal) >= 0)
            {
                CategoryColor = (SolidColorBrush)
                    new BrushConverter().ConvertFrom("#272727");
                CategoryIcon = "/Resources/Images/fastest.png";
            }
            else if (cat.IndexOf("streaming", StringComparison.Ordinal) >= 0)
            {
                CategoryColor = (SolidColorBrush)
                    new BrushConverter().ConvertFrom("#B41313");
                CategoryIcon = "/Resources/Images/streaming.png";
            }
            else if (cat.IndexOf("gaming", StringComparison.Ordinal) >= 0)
            {
                CategoryColor = (SolidColorBrush)
                    new BrushConverter().ConvertFrom("#48023B");
                CategoryIcon = "/Resources/Images/gaming.png";
            }
            else if (cat.IndexOf("ad blocker", StringComparison.Ordinal) >= 0)
            {
                CategoryColor = (SolidColorBrush)
                    new BrushConverter().ConvertFrom("#7D5812");
                CategoryIcon = "/Resources/Images/adblocker.png";
            }
            else
            {
                CategoryColor = Brushes.Gray;
                CategoryIcon = "/Resources/Images/adblocker.png";
            }
        }
    }
}
