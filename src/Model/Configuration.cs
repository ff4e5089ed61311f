using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Obdavex.Model
{
    /// <summary>
    /// The Shadowsocks configuration: servers, the chosen one, the local proxy port and the
    /// enable/global flags. Kept as JSON in the app's config folder.
    /// </summary>
    public class Configuration
    {
        private static readonly string configFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdavex", "Config", "gui-config.json");

        public List<Server> configs = new List<Server>();
        public int index;
        public bool enabled;
        public bool global;
        public int localPort = 1080;
        public bool portableMode;

        public static Configuration Load()
        {
            Configuration config = null;
            try
            {
                config = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(configFile));
            }
            catch
            {
                // Missing or unreadable file: start from the defaults
            }
            config ??= new Configuration();
            // Callers replace configs[0], so there is always one server
            if (config.configs.Count == 0) config.configs.Add(new Server());
            if (config.index < 0 || config.index >= config.configs.Count) config.index = 0;
            return config;
        }

        public static void Save(Configuration config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            File.WriteAllText(configFile, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public static void CheckLocalPort(int port)
        {
            if (port <= 0 || port > 65535)
                throw new ArgumentException("Port out of range: " + port);
        }
    }
}
