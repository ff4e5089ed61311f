/*
 * Connection states; Disconnected is 0, so default(VPNStatus) means disconnected.
 */
namespace Obdavex.Controller
{
    public enum VPNStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }
}
