using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdavex.Model
{
    /// <summary>
    /// A Shadowsocks server entry, kept in Configuration.configs under its JSON field names.
    /// </summary>
    public class Server
    {
        public string server;
        public int server_port;
        public string password;
        public string method;
        public string plugin;
        public string plugin_opts;
        public string plugin_args;
        public string remarks;
        public int timeout;
        public string group;
    }

    public static class ServerExtensions
    {
        /// <summary>
        /// Reads servers from an online config: either a JSON array of servers or an object whose
        /// "servers" field holds that array.
        /// </summary>
        public static List<Server> GetServers(this string json)
        {
            var token = JToken.Parse(json);
            if (token is JObject obj) token = obj["servers"];
            return token?.ToObject<List<Server>>() ?? new List<Server>();
        }
    }
}
