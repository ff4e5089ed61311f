using System;

namespace Obdavex.Model
{
    [Serializable]
    public class SysproxyConfig
    {
        // Whether we've already saved the real user settings
        public bool UserSettingsRecorded;

        public string Flags;

        public string ProxyServer;
        public string BypassList;
        public string PacUrl;     // PAC script URL
        /// <summary>
        /// Defaults mean nothing is recorded yet, Flags is "1", and the string fields are empty,
        /// never null.
        /// </summary>
        public SysproxyConfig()
        {
            UserSettingsRecorded = false;
            Flags = "1";
            ProxyServer = "";
            BypassList = "";
            PacUrl = "";
        }

    }
}
