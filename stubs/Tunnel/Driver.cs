// Stands in for the WireGuard Tunnel library's Driver: the adapter is a kernel device, not here.
// Plain stand-in: an adapter with no peers, so no traffic is counted.
namespace Tunnel
{
    public class Driver
    {
        public class Adapter
        {
            public Interface GetConfiguration() => new Interface();
        }

        public class Interface
        {
            public Peer[] Peers = new Peer[0];
        }

        public class Peer
        {
            public ulong RxBytes;
            public ulong TxBytes;
        }
    }
}
