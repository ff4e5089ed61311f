/*
 * Collects a support ticket's category, subject and description, and sends it with the stored
 * username and password through ApiCalls. Each field setter re-raises CanOpenTicket, so the view's
 * enabled state follows the text as it changes. OpenTicket parses the response body, shows a
 * warning when the server reports failure, and on success clears the form and asks the
 * HomeViewModel to show a confirmation overlay. IsBusy is set for the duration of the call and
 * reset in finally on every path.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Interfaces;
using Obdavex.ViewModels.HomeStack.OverLayStack;
using Obdavex.ViewModels.HomeStack.SettingsStack;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class SupportViewModel : Screen, IProfileTabItem
    {
        public string TabHeaderTitle { get; } = "SupportPage";

        public event EventHandler backToAcc;

        /// <summary>
        /// Placeholder value that CanOpenTicket treats like an empty category, so the form starts
        /// unsubmittable.
        /// </summary>
        private string _selectedCategory = "Select a Category";
        private readonly HomeViewModel _homeViewModel;
        private string _subject;
        private string _issueDescription;
        private bool _isBusy = false;

        public SupportViewModel(HomeViewModel homeViewModel)
        {
            _homeViewModel = homeViewModel;
        }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                _selectedCategory = value;
                NotifyOfPropertyChange(() => SelectedCategory);
                NotifyOfPropertyChange(() => CanOpenTicket);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        public string SubjectTextBox
        {
            get => _subject;
            set
            {
                _subject = value;
                NotifyOfPropertyChange(() => SubjectTextBox);
                NotifyOfPropertyChange(() => CanOpenTicket);
            }
        }

        public string IssueDescriptionTextBox
        {
            get => _issueDescription;
            set
            {
                _issueDescription = value;
                NotifyOfPropertyChange(() => IssueDescriptionTextBox);
                NotifyOfPropertyChange(() => CanOpenTicket);
            }
        }

        public bool CanOpenTicket
        {
            get
            {
                // Example: category 'Billing', subject 'Login', and a description of only spaces
                // gives false, because IsNullOrWhiteSpace rejects whitespace-only text.
                return !string.IsNullOrWhiteSpace(SelectedCategory) &&
                       SelectedCategory != "Select a Category" &&
                       !string.IsNullOrWhiteSpace(SubjectTextBox) &&
                       !string.IsNullOrWhiteSpace(IssueDescriptionTextBox);
            }
        }

        public void OpenTicketOperation()
        {
          
            // The returned task is not awaited, so this returns at OpenTicket's first await;
            // exceptions inside OpenTicket are handled by its own catch.
            OpenTicket();
        }

        public async Task OpenTicket()
        {
            try
            {
                // Checked here because OpenTicketOperation calls OpenTicket without checking
                // CanOpenTicket itself.
                if (!CanOpenTicket)
                {
                    MessageBox.Show(
                        "Please fill in all fields before submitting.",
                        "Incomplete Form",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                IsBusy = true;

                ApiResponse apiResponse = await ApiCalls.sendSupportTicketApi(
                    Properties.Settings.Default.Username,
                    Properties.Settings.Default.Password,
                    SelectedCategory,
                    SubjectTextBox,
                    IssueDescriptionTextBox
                );

                // The raw body is read as ApiError only for its Success and Message; if
                // deserialization yields null, the failure branch is skipped and the ticket is
                // treated as accepted.
                ApiError apiResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiError>(apiResponse.Content);

                IsBusy = false;

                if (apiResponseObj != null && !apiResponseObj.Success)
                {
                    MessageBox.Show(
                        apiResponseObj.Message,
                        "Submission Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The form is cleared only once the ticket is accepted, so a failure keeps the
                // entered text.
                ClearForm();
                // The overlay gets the same HomeViewModel so it can manage the overlay it lives
                // in.
                _homeViewModel.ShowOverlay(new SupportTicketDoneViewModel(_homeViewModel));
            }
            catch (Exception)
            {
                // Any exception from the request or the parsing ends here, and finally still
                // resets IsBusy.
                MessageBox.Show(
                    "An unexpected error occurred while submitting your ticket. Please try again later.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void backToAccount()
        {
            backToAcc?.Invoke(this, EventArgs.Empty);
        }

        //Clear the category on submit
        private void ClearForm()
        {
            // Null rather than the placeholder still keeps CanOpenTicket false, through the
            // IsNullOrWhiteSpace check.
            SelectedCategory = null;
            SubjectTextBox = string.Empty;
            IssueDescriptionTextBox = string.Empty;
        }


        public void OnCategoryChanged()
        {
            
        }
    }

    public class SupportTicketModel
    {

        public string Username { get; set; }


        public string Category { get; set; }


        public string Subject { get; set; }


        public string Description { get; set; }


        public DateTime CreatedAt { get; set; }




    }
}
