/*
 * Which tunnel is in use; None is 0, the default value.
 */
namespace Obdavex.Controller
{
    public enum VPNType
    {
        None,
        Shadowsocks,
        WireGuard
    }
}
