using System.Net;
using System.Net.Sockets;

namespace Stealth.Helpers
{
    class PortFinder
    {
        static readonly object _lock = new();
        /// <summary>
        /// Get free tcp port
        /// </summary>
        /// <returns></returns>
        public static int GetFreeTcpPort()
        {
            lock (_lock)
            {
                using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 makes the OS pick a free loopback port. The socket closes on return, so
                // another process could take the port before it is used.
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }
    }
}
