/*
 * Copies one device record into getter-only properties in the constructor, so a row never changes
 * after it is built; raw must not be null.
 */
using Obdavex.ApiManager;

namespace Obdavex.Model
{
    /// <summary>One signed-in device as a list row shows it: DeviceInfoRaw with PascalCase names.</summary>
    public class DeviceInfo
    {
        public DeviceInfo(DeviceInfoRaw raw)
        {
            Id = raw.id;
            DeviceType = raw.device_type.ToString();
            Model = raw.model;
            OsName = raw.os_name;
            OsVersion = raw.os_version;
            VpnAppVersion = raw.vpn_app_version;
        }

        public int Id { get; }
        public string DeviceType { get; }
        public string Model { get; }
        public string OsName { get; }
        public string OsVersion { get; }
        public string VpnAppVersion { get; }
    }
}
