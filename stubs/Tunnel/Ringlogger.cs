// Stands in for the WireGuard Tunnel library's Ringlogger, the tunnel service's shared-memory log.
// Plain stand-in: no service writes to it, so reading gives no lines.
using System.Collections.Generic;

namespace Tunnel
{
    public class Ringlogger
    {
        public Ringlogger(string filename, string tag)
        {
        }

        public List<string> Read(ref uint cursor) => new List<string>();
    }
}
