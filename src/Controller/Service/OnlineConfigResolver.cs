/*
 * Downloads a server list from a URL with the shared HTTP client and parses it with GetServers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdavex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Obdavex.Controller.Service
{
    public class OnlineConfigResolver
    {
        public static async Task<List<Server>> GetOnline(string url)
        {
            var httpClient = Program.MainController.GetHttpClient();
            var server_json = await httpClient.GetStringAsync(url);
            var servers = server_json.GetServers();
            // Each server's group is set to the source URL.
            foreach (var server in servers) server.group = url;
            return servers.ToList();
        }
    }
}
