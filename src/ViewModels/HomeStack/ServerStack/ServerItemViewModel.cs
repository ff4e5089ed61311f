/*
 * Builds a list row for one server: it exposes the server's fields, saves favorite toggles through
 * a helper and decides whether the current user may pick the server. Clicking an unlocked row
 * stores it as the selected server in settings.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using Obdavex.Model;
using Obdavex.Properties;
using System;
using System.Net.NetworkInformation;
using System.Windows;

namespace Obdavex.ViewModels.HomeStack.ServerStack
{
    /// <summary>
    /// Tek bir sunucu öğesini temsil eder.
    /// </summary>
    public class ServerItemViewModel : Screen
    {
        public ServerInfo Server { get; }

        public string CountryName => Server.CountryName;
        public string ServerCity => Server.ServerCity;
        public string CountryCode => Server.CountryCode;
        public string Ip => Server.Ip;
        public string IpID => Server.IpID;

        private bool _isFavorite;
        private bool _isNotSameCountry;
        private bool isFree = false;
        
        /// <summary>
        /// A row is locked when the user has no active VPN subscription, or when the row is marked
        /// free and the server is premium-only. For example, a free-plan user sees premium-only
        /// servers as locked.
        /// </summary>
        public bool IsLockedForCurrentUser =>
            !AuthSession.HasActiveVpnSubscription() ||
            (IsFree && Server.IsPremiumOnly);

        private static bool IsCurrentUserFreePlan()
        {
            return AuthSession.IsVpnFreePlan();
        }

        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                // The early return avoids adding or removing the favorite again when the value has
                // not changed.
                if (_isFavorite == value) return;
                _isFavorite = value;
                NotifyOfPropertyChange(() => IsFavorite);
                // Each real change is written through the helper straight away, so favorites need
                // no separate save.
                if (_isFavorite)
                    FavoriteServerHelper.AddFavorite(Server);
                else
                    FavoriteServerHelper.RemoveFavorite(Server);
            }
        }

        public bool IsFree
        {
            get => isFree;
            set
            {
                if (isFree == value) return;
                isFree = value;
                NotifyOfPropertyChange(() => IsFree);
                // The lock state depends on IsFree, so the view is told that it may have changed
                // as well.
                NotifyOfPropertyChange(() => IsLockedForCurrentUser);
            }
        }


        public bool IsNotSameCountry
        {
            get => _isNotSameCountry;
            set
            {
                if (_isNotSameCountry == value) return;
                _isNotSameCountry = value;
                NotifyOfPropertyChange(() => IsNotSameCountry);
            }
        }

        public ServerItemViewModel(ServerInfo server, bool isSameCountry)
        {
            Server = server
                ?? throw new ArgumentNullException(nameof(server));
            // Assigns the field rather than the property, so loading the current state does not
            // call the favorite helper.
            _isFavorite = FavoriteServerHelper.IsFavorite(server);
            IsNotSameCountry = !isSameCountry;
            // IsFree is only ever set to true here, based on the plan at construction time.
            if (IsCurrentUserFreePlan()) IsFree = true;
        }

        public void ToggleFavorite(RoutedEventArgs e)
        {
            // Marks the routed event as handled so it stops bubbling and enclosing elements do not
            // handle the same click.
            e.Handled = true;
            IsFavorite = !IsFavorite;
        }

        public void ItemClicked()
        {
            // A locked row ignores clicks and leaves the saved selection unchanged.
            if (IsLockedForCurrentUser) return;

            Settings.Default.SelectedServer = Server;
            Settings.Default.Save();
        }
    }
}
