using System.Net;
using System.Net.Sockets;

namespace Tests;

static class Helpers
{
    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
