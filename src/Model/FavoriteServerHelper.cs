/*
 * Holds favourite server ids per user in a static dictionary loaded once from the settings, and
 * SetCurrentUser picks whose list the other calls use. Until SetCurrentUser has been called,
 * IsFavorite returns false and adding or removing does nothing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Obdavex.Model
{
    /// <summary>
    /// Keeps each user's favourite server ids in one JSON setting keyed by the normalized
    /// username, the way RecentServersHelper keeps recent servers. Every change writes the
    /// FavoriteServers setting, whose change notice makes the server list rebuild.
    /// </summary>
    public static class FavoriteServerHelper
    {
        private static Dictionary<string, List<string>> _userFavorites;
        private static string _currentUsername;

        static FavoriteServerHelper()
        {
            try
            {
                _userFavorites = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(Properties.Settings.Default.FavoriteServers ?? string.Empty);
            }
            catch
            {
                _userFavorites = null;
            }
            // Both malformed JSON and a null result end in an empty dictionary, so later lookups
            // never meet a null map.
            _userFavorites ??= new Dictionary<string, List<string>>();
        }

        public static void SetCurrentUser(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username cannot be empty.", nameof(username));
            // Trimming and lower-casing make " Alice " and "alice" share one list; a newly created
            // empty list is only persisted by the next save.
            _currentUsername = username.Trim().ToLowerInvariant();
            if (!_userFavorites.ContainsKey(_currentUsername))
                _userFavorites[_currentUsername] = new List<string>();
        }

        public static bool IsFavorite(ServerInfo server)
        {
            if (server?.IpID == null || _currentUsername == null)
                return false;
            // Ids match without regard to case, so "AB12" counts as a favourite when "ab12" is
            // stored.
            return _userFavorites[_currentUsername].Exists(s => s.Equals(server.IpID, StringComparison.OrdinalIgnoreCase));
        }

        public static void AddFavorite(ServerInfo server)
        {
            // Checking IsFavorite first keeps each id in the list at most once.
            if (string.IsNullOrWhiteSpace(server?.IpID) || _currentUsername == null || IsFavorite(server))
                return;
            _userFavorites[_currentUsername].Add(server.IpID);
            SaveAll();
        }

        public static void RemoveFavorite(ServerInfo server)
        {
            if (server?.IpID == null || _currentUsername == null)
                return;
            // RemoveAll drops every case variant of the id, and the setting is written only when
            // something was removed.
            if (_userFavorites[_currentUsername].RemoveAll(s => s.Equals(server.IpID, StringComparison.OrdinalIgnoreCase)) > 0)
                SaveAll();
        }

        private static void SaveAll()
        {
            // Each save serializes the whole dictionary, with every user's list.
            Properties.Settings.Default.FavoriteServers = JsonConvert.SerializeObject(_userFavorites);
            Properties.Settings.Default.Save();
        }
    }
}
