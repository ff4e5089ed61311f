/*
 * Maps the device-list response: DeviceApiResult holds the success flag and message, Result wraps
 * the Data list, and each DeviceInfoRaw is one device. No property has a JsonProperty attribute,
 * so Newtonsoft binds each by its own name, ignoring case, which lets PlayerId read "playerid" or
 * "playerId".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Obdavex.ApiManager
{
    public class DeviceApiResult
    {
        public bool            Success { get; set; }
        public string          Message { get; set; }
        public DeviceListResult Result  { get; set; }
    }

    public class DeviceListResult
    {
        public List<DeviceInfoRaw> Data { get; set; }
    }

    /// <summary>Raw device object shape returned by the API.</summary>
    public class DeviceInfoRaw
    {
        /// <summary>
        /// Non-nullable ints like this one read as 0 when the key is absent.
        /// </summary>
        public int    id              { get; set; }
        public string udid            { get; set; }
        public string PlayerId        { get; set; }
        public int    AppId           { get; set; }
        public int    device_type     { get; set; }
        public string vpn_app_version { get; set; }
        public string model           { get; set; }
        public string os_name         { get; set; }
        public string os_version      { get; set; }
        public string os_platform     { get; set; }
        public int    IsRootedPhone   { get; set; }
    }
}
