using System.Net;
using IpApiClient.Client;
using IpApiStandIn;
using Stealth.Helpers;
using Xunit;

// Some tests point HttpClient.DefaultProxy at a stand-in, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class IpClientTests
{
    [Fact]
    public async Task GetIpInfo_ReachesTheStandInThroughTheProxySetting()
    {
        // Port 0 lets the OS choose a free port, so the real address is read back from
        // server.Urls.
        await using var server = IpApiServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        var oldProxy = HttpClient.DefaultProxy;
        // The client must pick up the proxy when it is built, so the proxy is set before the
        // client is created.
        HttpClient.DefaultProxy = new WebProxy(server.Urls.First());
        try
        {
            using var client = new IpClient();
            var listed = client.GetIpInfo("8.8.8.8");
            Assert.True(listed.Success);
            Assert.Equal(("success", "United States", "Ashburn"), (listed.Data.Status, listed.Data.Country, listed.Data.City));

            var privateIp = client.GetIpInfo("10.0.0.1");
            Assert.Equal(("fail", "private range"), (privateIp.Data.Status, privateIp.Data.Message));
        }
        finally
        {
            // DefaultProxy is process-wide, so it is put back even when an assertion fails.
            HttpClient.DefaultProxy = oldProxy;
        }
    }

    [Fact]
    public void GetIpInfo_WithNothingListening_ReturnsAnError()
    {
        var oldProxy = HttpClient.DefaultProxy;
        // Nothing listens on a free port, so every request through the proxy fails, and the client
        // should return a failed result with null Data rather than throw.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + PortFinder.GetFreeTcpPort());
        try
        {
            using var client = new IpClient();
            var result = client.GetIpInfo("8.8.8.8");
            Assert.False(result.Success);
            Assert.Null(result.Data);
        }
        finally
        {
            HttpClient.DefaultProxy = oldProxy;
        }
    }
}
