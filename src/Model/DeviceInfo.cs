namespace Obdavex.Model
{
    /// <summary>One signed-in device as a list row shows it: ApiManager.DeviceInfoRaw with PascalCase names.</summary>
    public class DeviceInfo
    {
        public int Id { get; set; }
        public string DeviceType { get; set; }
        public string Model { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string VpnAppVersion { get; set; }
    }
}
