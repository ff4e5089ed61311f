/*
 * Backs the feedback overlay, where the user picks one of three ratings and types a message.
 * Submitting sends the rating and message, along with the saved username and password, to the
 * feedback API. On success the overlay is replaced with a thank-you overlay and the form is
 * cleared. Validation failures and errors appear in message boxes.
 */
using System;
using System.IO.Packaging;
using System.Windows;
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using Obdavex.Properties;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.Views.HomeStack.OverLayStack;
using Obdavex.Views.HomeStack.ProfileStack;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class FeedbackVIewModel : Screen
    {
        /// <summary>
        /// Hosts the overlay and is used both to hide it and to show the thank-you overlay.
        /// </summary>
        private readonly HomeViewModel _homeViewModel;
        /// <summary>
        /// An empty string means no rating has been chosen, and submission rejects it.
        /// </summary>
        private string _selectedExpression = "";
        private string _messageTxt;
        
        /// <summary>
        /// True only while the API call is in flight; the finally block resets it.
        /// </summary>
        public bool IsSubmitting { get; set; } = false;

        public string SelectedExpression
        {
            get => _selectedExpression;
            set
            {
                _selectedExpression = value;
                NotifyOfPropertyChange(() => SelectedExpression);
            }
        }

        public string MessageTxt
        {
            get => _messageTxt;
            set
            {
                _messageTxt = value;
                NotifyOfPropertyChange(() => MessageTxt);
            }
        }
        
        public FeedbackVIewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }


        /// <summary>
        /// Each rating button stores one of three fixed labels, and that label becomes the rating
        /// sent to the API.
        /// </summary>
        public void SetHappy()
        {
            SelectedExpression = "Great";
        }

        public void SetAverage()
        {
            SelectedExpression = "Fair";
        }

        public void SetSad()
        {
            SelectedExpression = "Poor";
        }

        public void CloseOverlay()
        {
            _homeViewModel.HideOverlay();
        }
        
        /// <summary>
        /// Because this is async void, nothing can await it, so the try/catch here is the only
        /// place errors from the call are handled.
        /// </summary>
        public async void SubmitFeedback()
        {
            try 
            {
               var username = Settings.Default.Username;
               var password = Settings.Default.Password;

               // The rating is checked before the message, so when both are missing only the
               // rating prompt appears. A whitespace-only message counts as empty.
               if (string.IsNullOrEmpty(SelectedExpression))
               {
                   MessageBox.Show("Please select an emoji to rate your experience.", "Feedback", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                   return;
               }
               if (string.IsNullOrWhiteSpace(_messageTxt))
               {
                   MessageBox.Show("Please enter your feedback message.", "Feedback", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                   return;
               }
               
               string _emoji;
               // Maps the stored label to the value sent; any unexpected label falls back to Fair.
               switch (SelectedExpression)
               {
                   case "Poor":
                       _emoji = "Poor"; // 😔
                       break;
                   case "Fair":
                       _emoji = "Fair"; // 😐
                       break;
                   case "Great":
                       _emoji = "Great"; // 😊
                       break;
                   default:
                       _emoji = "Fair";
                       break;
               }
               
               // Add loading indicator
               IsSubmitting = true;
               
               // Call API to save customer feedback
               var result = await ApiCalls.SaveCustomerFeedbackAsync(username, password, _emoji, _messageTxt);
               
               // The form is cleared only on success, so a failed attempt keeps the user's input
               // for a retry.
               if (result.IsSuccess)
               {
                    _homeViewModel.ShowOverlay(new ThanksViewModel(_homeViewModel));
                    MessageTxt = "";
                    SelectedExpression = "";
               }
               else
               {
                   MessageBox.Show("Failed to submit feedback: ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
               }
            }
            catch (Exception ex)
            {
                // Shows the message of any exception, including one thrown by the API call; the
                // finally block still clears the submitting flag.
                MessageBox.Show("An error occurred while submitting feedback: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSubmitting = false;
            }
        }
    }
}
