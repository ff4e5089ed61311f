/*
 * Backs the confirmation overlay shown after a support request. Its only action asks the home view
 * model it was given to hide the overlay.
 */
using Obdavex.ApiManager;
using Caliburn.Micro;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class SupportTicketDoneViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;

        public SupportTicketDoneViewModel(HomeViewModel homeViewModel)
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
