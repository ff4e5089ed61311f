// The local Shadowsocks proxy and the Windows system-proxy switch are an engine this controller only
// drives; they are not part of this code. StartLocalProxy and UpdateSystemProxy below are plain
// stand-ins for that engine: they do nothing, so no traffic flows and the traffic queue counts zeros.
// The configuration, the server choice, the enable/global flags, their events and the queue are real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using Obdavex.Model;

namespace Obdavex.Controller
{
    /// <summary>
    /// Bytes the local proxy moved in one second.
    /// </summary>
    public class TrafficPerSecond
    {
        public long inboundIncreasement;
        public long outboundIncreasement;
    }

    public class ShadowsocksController
    {
        private const int trafficQueueMaxSize = 60;
        private static readonly HttpClient httpClient = new HttpClient();

        private Configuration _config;
        private readonly Timer _trafficTimer;

        public Queue<TrafficPerSecond> trafficPerSecondQueue = new Queue<TrafficPerSecond>();

        public event EventHandler ConfigChanged;
        public event EventHandler EnableGlobalChanged;
        public event ErrorEventHandler Errored;
        public event EventHandler TrafficChanged;

        public ShadowsocksController()
        {
            _config = Configuration.Load();
            _trafficTimer = new Timer(_ => UpdateTraffic(), null, 1000, 1000);
        }

        public Configuration GetCurrentConfiguration() => _config;

        public void SaveServers(List<Server> servers, int localPort, bool portableMode)
        {
            _config.configs = servers;
            _config.localPort = localPort;
            _config.portableMode = portableMode;
            SaveConfig();
        }

        public void SelectServerIndex(int index)
        {
            _config.index = index;
            SaveConfig();
        }

        public void ToggleEnable(bool enabled)
        {
            _config.enabled = enabled;
            SaveConfig();
        }

        public void ToggleGlobal(bool global)
        {
            _config.global = global;
            SaveConfig();
            EnableGlobalChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The local proxy is a stand-in, so requests go out directly.
        /// </summary>
        public HttpClient GetHttpClient() => httpClient;

        private void SaveConfig()
        {
            try
            {
                Configuration.Save(_config);
                StartLocalProxy();
                UpdateSystemProxy();
            }
            catch (Exception e)
            {
                Errored?.Invoke(this, new ErrorEventArgs(e));
            }
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateTraffic()
        {
            lock (trafficPerSecondQueue)
            {
                trafficPerSecondQueue.Enqueue(new TrafficPerSecond());
                if (trafficPerSecondQueue.Count > trafficQueueMaxSize) trafficPerSecondQueue.Dequeue();
            }
            TrafficChanged?.Invoke(this, EventArgs.Empty);
        }

        // Stand-in: would (re)start the local Shadowsocks proxy on localPort for the chosen server.
        private void StartLocalProxy()
        {
        }

        // Stand-in: would point the Windows system proxy at the local proxy when enabled, globally or by PAC.
        private void UpdateSystemProxy()
        {
        }
    }
}
