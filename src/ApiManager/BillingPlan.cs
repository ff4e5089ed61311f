/*
 * Maps a billing plan from the API JSON, with price, business domain and billing cycle as nested
 * objects; the single domain and the domain list come from separate keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Obdavex.ApiManager
{
    public class BillingPlan
    {
        [JsonProperty("uuid")]          public string Uuid { get; set; }
        [JsonProperty("name")]          public string Name { get; set; }
        [JsonProperty("type")]          public string Type { get; set; }
        /// <summary>
        /// Nullable, so a missing or null duration or device limit stays null instead of reading as
        /// zero.
        /// </summary>
        [JsonProperty("duration")]      public int?    Duration { get; set; }
        [JsonProperty("max_no_of_device")] public int?    MaxNoOfDevice { get; set; }
        [JsonProperty("price")]         public BillingPlanPrice Price { get; set; }
        [JsonProperty("business_domain")]  public BusinessDomain BusinessDomain { get; set; }
        [JsonProperty("business_domains")] public List<BusinessDomain> BusinessDomains { get; set; }
        [JsonProperty("billing_cycle")]    public BillingCycle BillingCycle { get; set; }
    }

    public class BillingPlanPrice
    {
        [JsonProperty("uuid")]   public string  Uuid   { get; set; }
        /// <summary>
        /// decimal? keeps a price such as 9.99 exact, and leaves it null when absent.
        /// </summary>
        [JsonProperty("amount")] public decimal? Amount { get; set; }
    }
}
