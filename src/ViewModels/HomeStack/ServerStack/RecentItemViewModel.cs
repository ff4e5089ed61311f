/*
 * Builds a display row for a recently used server by copying its country, city and identifier from
 * the server record at construction. Each setter raises a change notification on every assignment,
 * even when the value is unchanged.
 */
using Caliburn.Micro;
using Obdavex.Model;
using Obdavex.Properties;

namespace Obdavex.ViewModels.HomeStack.ServerStack
{
    public class RecentItemViewModel : Screen
    {

        private string _countryCode;
        public string CountryCode
        {
            get => _countryCode;
            set
            {
                _countryCode = value;
                NotifyOfPropertyChange(() => CountryCode);
            }
        }

        private string _countryName;
        public string CountryName
        {
            get => _countryName;
            set
            {
                _countryName = value;
                NotifyOfPropertyChange(() => CountryName);
            }
        }

        private string _serverCity;
        public string ServerCity
        {
            get => _serverCity;
            set
            {
                _serverCity = value;
                NotifyOfPropertyChange(() => ServerCity);
            }
        }

        /// <summary>
        /// Holds the server's IpID, not its address.
        /// </summary>
        private string _serverIpID;
        public string ServerIpID
        {
            get => _serverIpID;
            set
            {
                _serverIpID = value;
                NotifyOfPropertyChange(() => ServerIpID);
            }
        }

        /// <summary>
        /// There is no null check, so a null server throws NullReferenceException on the first
        /// line.
        /// </summary>
        public RecentItemViewModel(ServerInfo server)
        {
            CountryCode = server.CountryCode;
            CountryName = server.CountryName;
            ServerCity = server.ServerCity;
            ServerIpID = server.IpID;
        }
        public void ItemClicked()
        {
        }

    }
}
