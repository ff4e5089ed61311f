/*
 * Represents one row of the subscription list and implements change notification directly instead
 * of through a framework base class. Each setter raises PropertyChanged only when the value
 * actually changes.
 */
namespace Obdavex.ViewModels.HomeStack.ProfileStack
{
    public class SubscriptionItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _planName;
        public string PlanName
        {
            get => _planName;
            set { if (_planName != value) { _planName = value; OnPropertyChanged(nameof(PlanName)); } }
        }

        private string _planStatus;
        public string PlanStatus
        {
            get => _planStatus;
            set { if (_planStatus != value) { _planStatus = value; OnPropertyChanged(nameof(PlanStatus)); } }
        }

        private string _planPrice;
        public string PlanPrice
        {
            get => _planPrice;
            set { if (_planPrice != value) { _planPrice = value; OnPropertyChanged(nameof(PlanPrice)); } }
        }

        /// <summary>
        /// Set from whether the session counts the plan as active.
        /// </summary>
        private bool _activeStatus;
        public bool ActiveStatus
        {
            get => _activeStatus;
            set { if (_activeStatus != value) { _activeStatus = value; OnPropertyChanged(nameof(ActiveStatus)); } }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would fill in the name automatically when called from a property, but
        /// the setters here pass nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
