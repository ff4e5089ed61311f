/*
 * Describes one VPN server for data binding, raising change notifications through Caliburn.Micro's
 * PropertyChangedBase. Setting IpType parses its comma-separated tags into Categories and the
 * IsFast, IsGaming, IsStreaming and IsAdblock flags, so those derived members change only through
 * that setter. The plan flags default to supporting both plans, and IsPremiumOnly is computed from
 * them.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace Obdavex.Model
{
    public class ServerInfo : PropertyChangedBase
    {
        private string _ipType;
        private bool _isFavorite;

        public string BundleName { get; set; }
        public string IpName { get; set; }

        public string IpType
        {
            get => _ipType;
            set
            {
                _ipType = value;
                NotifyOfPropertyChange(() => IpType);
                UpdateCategories();
            }
        }

        public string Ip { get; set; }
        public string IpID { get; set; }
        public string Type { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string ServerCity { get; set; }
        public string config { get; set; }
        public string vpn_server_id { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }

        // Plan support flags
        public bool SupportsFreePlan { get; set; } = true;
        public bool SupportsPremiumPlan { get; set; } = true;
        /// <summary>
        /// This is true only when the free flag is set to false while premium stays true; it raises
        /// no change notification of its own.
        /// </summary>
        public bool IsPremiumOnly => SupportsPremiumPlan && !SupportsFreePlan;

        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                _isFavorite = value;
                NotifyOfPropertyChange(() => IsFavorite);
            }
        }

        /// <summary>
        /// The same list instance is kept for the object's lifetime, because UpdateCategories
        /// clears and refills it in place.
        /// </summary>
        public List<string> Categories { get; private set; } = new List<string>();
        public bool IsFast { get; private set; }
        public bool IsGaming { get; private set; }
        public bool IsStreaming { get; private set; }
        public bool IsAdblock { get; private set; }
        public bool IsFree { get; private set; }

        private void UpdateCategories()
        {
            // Resetting first ensures tags absent from the new value do not stay set; a blank
            // IpType leaves everything cleared and returns before any notification is raised.
            Categories.Clear();
            IsFast = false;
            IsGaming = false;
            IsStreaming = false;
            IsAdblock = false;

            if (string.IsNullOrWhiteSpace(_ipType))
                return;

            var raw = _ipType.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in raw)
            {
                // For example, "Is_Fast, is_gaming" yields the categories "is_fast" and
                // "is_gaming" and sets IsFast and IsGaming; unknown tags are kept in Categories
                // but set no flag.
                var t = s.Trim().ToLower();
                Categories.Add(t);
                switch (t)
                {
                    case "is_fast": IsFast = true; break;
                    case "is_gaming": IsGaming = true; break;
                    case "is_streaming": IsStreaming = true; break;
                    case "is_adblock": IsAdblock = true; break;
                }
            }
            NotifyOfPropertyChange(() => IsFast);
            NotifyOfPropertyChange(() => IsGaming);
            NotifyOfPropertyChange(() => IsStreaming);
            NotifyOfPropertyChange(() => IsAdblock);
            NotifyOfPropertyChange(() => Categories);
        }
    }
}
