/*
 * Backs a thank-you overlay whose only action asks the supplied home view model to hide the
 * current overlay.
 */
using Obdavex.ApiManager;
using Caliburn.Micro;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class ThanksViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;

        public ThanksViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        /// <summary>
        /// Closes the success overlay.
        /// </summary>
        public void CloseOverlay()
        {
            _homeViewModel.HideOverlay();
        }
    }
}
