/*
 * Maps login response keys to properties through the attributes. ValidityDate and ExpiredAt are
 * kept as raw strings, not parsed as dates, and UserType and UserStatus are kept as plain integer
 * codes.
 */
using Newtonsoft.Json;

namespace Obdavex.ApiManager
{
    public class LoginResult
    {
        [JsonProperty("fullname")]
        public string FullName { get; set; }

        [JsonProperty("validity_date")]
        public string ValidityDate { get; set; }

        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; }

        [JsonProperty("user_type")]
        public int UserType { get; set; }

        [JsonProperty("user_status")]
        public int UserStatus { get; set; }

        [JsonProperty("purchasedProductId")]
        public string PurchasedProductId { get; set; }
    }
}
