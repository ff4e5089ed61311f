/*
 * Supplies the texts for a plan-limit overlay and closes it, either on its own or before opening
 * the plan page.
 */
using Obdavex.ViewModels.HomeStack.SettingsStack;
using Caliburn.Micro;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class UserLimitViewModel
    {
        private readonly HomeViewModel _homeViewModel;

        public UserLimitViewModel(
            HomeViewModel homeViewModel,
            string title,
            string subtitle,
            string usageValue,
            string featureDescription)
        {
            _homeViewModel = homeViewModel;
            // Null arguments fall back to defaults: a null title shows "Upgrade Required", a null
            // usage shows "0 / 0", and a null subtitle or description shows an empty string.
            Title = title ?? "Upgrade Required";
            Subtitle = subtitle ?? string.Empty;
            UsageValue = usageValue ?? "0 / 0";
            FeatureDescription = featureDescription ?? string.Empty;
        }

        public string Title { get; }

        public string Subtitle { get; }

        public string UsageLabel => "Current Usage";

        public string UsageValue { get; }

        public string FeatureTitle => "Premium Feature";

        public string FeatureDescription { get; }

        public string PrimaryButtonText => "Upgrade Now";

        public string SecondaryButtonText => "Maybe Later";

        /// <summary>
        /// Closes the user limit overlay.
        /// </summary>
        public void CloseUserLimitPage()
        {
            _homeViewModel.HideOverlay();
        }

        /// <summary>
        /// Closes the user limit overlay and opens the plan checkout page.
        /// </summary>
        public void OpenPlanPage()
        {
            // The overlay is hidden before OpenPlanPage is called on the same home view model.
            _homeViewModel.HideOverlay();
            _homeViewModel.OpenPlanPage();
        }
    }
}
