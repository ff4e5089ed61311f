using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    /// <summary>
    /// One server entry; Port and Priority stay null when the API omits them.
    /// </summary>
    public class ServerApiItem
    {
        [JsonProperty("uuid")]     public string Uuid { get; set; }
        [JsonProperty("name")]     public string Name { get; set; }
        [JsonProperty("ip")]       public string Ip   { get; set; }
        [JsonProperty("port")]     public int?   Port { get; set; }
        [JsonProperty("transmission_protocol")] public string TransmissionProtocol { get; set; }
        [JsonProperty("status")]   public string Status   { get; set; }
        [JsonProperty("priority")] public int?   Priority { get; set; }

        /// <summary>Category tags, as "is_fast, is_gaming, ..."; null when the server has none.</summary>
        [JsonProperty("ip_type")]  public string IpType { get; set; }

        /// <summary>
        /// Base64 JSON of a Shadowsocks server (server_ip, server_port, password, method); null for
        /// other protocols.
        /// </summary>
        [JsonProperty("config")]   public string Config { get; set; }

        /// <summary>
        /// Country, location and protocol are nested objects and are null when absent.
        /// </summary>
        [JsonProperty("country")]  public ServerCountry Country { get; set; }

        /// <summary>Nested location – contains uuid and name.</summary>
        [JsonProperty("location")] public ServerLocation Location { get; set; }

        [JsonProperty("business_domain_protocol")]
        public BusinessDomainProtocol BusinessDomainProtocol { get; set; }

        /// <summary>
        /// Both lists are null, not empty, when the key is missing, so callers must check before
        /// iterating.
        /// </summary>
        [JsonProperty("subscription_models")]
        public List<NameSlug> SubscriptionModels { get; set; }

        [JsonProperty("platforms")]
        public List<NameSlug> Platforms { get; set; }
    }

    public class ServerLocation
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }
}
