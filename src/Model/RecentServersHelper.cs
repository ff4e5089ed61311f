/*
 * Keeps a separate most-recent-first list of up to eight server identifiers for each user, and
 * stores all the lists as one JSON dictionary in the application settings. The static constructor
 * loads that dictionary once. Add, Remove, Clear and Contains return early while no user is set,
 * so SetCurrentUser has to be called first. Changes are written back by serializing the whole
 * dictionary and saving the settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdavex.Model
{
    public static class RecentServersHelper
    {
        private const int MaxRecentServers = 8;
        /// <summary>
        /// Maps a normalized username to that user's recent list; LoadAll makes sure it is never
        /// null.
        /// </summary>
        private static Dictionary<string, List<string>> _userRecents;
        /// <summary>
        /// Holds the trimmed, lower-cased username, and stays null until SetCurrentUser succeeds.
        /// </summary>
        private static string _currentUsername;

        static RecentServersHelper()
        {
            LoadAll();
        }

        public static IReadOnlyList<string> RecentServers
        {
            get
            {
                if (_currentUsername == null || !_userRecents.ContainsKey(_currentUsername))
                    return Array.Empty<string>();
                return _userRecents[_currentUsername].AsReadOnly();
            }
        }

        public static void SetCurrentUser(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username cannot be empty.", nameof(username));
            // Normalizing the name means " Bob " and "bob" share one list.
            _currentUsername = username.Trim().ToLowerInvariant();
            if (!_userRecents.ContainsKey(_currentUsername))
                _userRecents[_currentUsername] = new List<string>();
            SaveAll();
        }

        private static void LoadAll()
        {
            var json = Properties.Settings.Default.RecentServers;
            if (string.IsNullOrWhiteSpace(json))
            {
                _userRecents = new Dictionary<string, List<string>>();
                return;
            }
            try
            {
                // A JSON literal null deserializes to null, so this falls back to an empty
                // dictionary; malformed JSON is caught below and also yields an empty one.
                _userRecents = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json)
                               ?? new Dictionary<string, List<string>>();
            }
            catch
            {
                _userRecents = new Dictionary<string, List<string>>();
            }
        }

        private static void SaveAll()
        {
            Properties.Settings.Default.RecentServers = JsonConvert.SerializeObject(_userRecents);
            Properties.Settings.Default.Save();
        }

        public static void Add(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId) || _currentUsername == null)
                return;
            // The indexer finds the entry because SetCurrentUser and ClearAll both create the
            // current user's entry.
            var userList = _userRecents[_currentUsername];
            // Removing any case-insensitive match first moves an existing ID to the front instead
            // of duplicating it. For example, adding a new ID to a full list of eight makes nine,
            // and the oldest entry at index 8 is trimmed.
            userList.RemoveAll(s => s.Equals(serverId, StringComparison.OrdinalIgnoreCase));
            userList.Insert(0, serverId);
            if (userList.Count > MaxRecentServers)
                userList.RemoveRange(MaxRecentServers, userList.Count - MaxRecentServers);
            SaveAll();
        }

        public static void Remove(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId) || _currentUsername == null)
                return;
            var userList = _userRecents[_currentUsername];
            // Settings are saved only when at least one entry was actually removed.
            if (userList.RemoveAll(s => s.Equals(serverId, StringComparison.OrdinalIgnoreCase)) > 0)
                SaveAll();
        }

        public static void Clear()
        {
            if (_currentUsername == null)
                return;
            _userRecents[_currentUsername].Clear();
            SaveAll();
        }

        public static void ClearAll()
        {
            // Drops every user's list but recreates an empty entry for the current user, so later
            // calls can still index it.
            _userRecents = new Dictionary<string, List<string>>();
            if (_currentUsername != null)
                _userRecents[_currentUsername] = new List<string>();
            // An empty setting makes the next LoadAll start with an empty dictionary.
            Properties.Settings.Default.RecentServers = string.Empty;
            Properties.Settings.Default.Save();
        }

        public static bool Contains(string serverId)
        {
            if (_currentUsername == null)
                return false;
            return _userRecents[_currentUsername].Any(s => s.Equals(serverId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
