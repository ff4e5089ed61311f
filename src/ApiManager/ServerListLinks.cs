/*
 * Same four links as BillingHistoryLinks, for server lists. A key missing or null in the response
 * leaves its property null.
 */
using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    /// <summary>Pagination links embedded in paginated server-list responses.</summary>
    public class ServerListLinks
    {
        [JsonProperty("first")] public string First { get; set; }
        [JsonProperty("last")]  public string Last  { get; set; }
        [JsonProperty("prev")]  public string Prev  { get; set; }
        [JsonProperty("next")]  public string Next  { get; set; }
    }
}
