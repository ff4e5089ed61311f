// Stands in for the WireGuard Tunnel library's Service: installing a tunnel as a Windows service and
// opening its driver adapter need the OS service manager and the WireGuard driver, which are not here.
// Plain stand-in: Add marks the config as up, Remove as down, GetAdapter answers only for one that is up.
using System;
using System.Collections.Generic;

namespace Tunnel
{
    public static class Service
    {
        private static readonly HashSet<string> running = new HashSet<string>();

        public static void Add(string configFile, bool ephemeral)
        {
            lock (running) running.Add(configFile);
        }

        public static void Remove(string configFile, bool waitForStop)
        {
            lock (running) running.Remove(configFile);
        }

        public static Driver.Adapter GetAdapter(string configFile)
        {
            lock (running)
                if (!running.Contains(configFile)) throw new InvalidOperationException("Tunnel service is not running");
            return new Driver.Adapter();
        }
    }
}
