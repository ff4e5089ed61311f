/*
 * Each property binds the lowercase JSON key named in its attribute, and a key that is missing or
 * null in the response leaves the property null.
 */
using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    /// <summary>Pagination links embedded in paginated responses.</summary>
    public class BillingHistoryLinks
    {
        [JsonProperty("first")] public string First { get; set; }
        [JsonProperty("last")]  public string Last  { get; set; }
        [JsonProperty("prev")]  public string Prev  { get; set; }
        [JsonProperty("next")]  public string Next  { get; set; }
    }
}
