using Shared.Enums;
using Shared.Models;
using Stealth.Entities;
using Stealth.ProxyTracker;
using Stealth.Helpers;
using Xunit;

namespace Tests;

public class ProxyTrackerRuleTests
{
    [Fact]
    public void Extractor_ReadsBareAddressesAndRemoteAddr_TrustingForwardedForOnlyBehindTrustedProxies()
    {
        var trusting = new ExternalIpExtractor(new[] { "10.0.0.0/8" });
        string ip;

        Assert.True(trusting.TryExtract(" 198.51.100.1\n", out ip));
        Assert.Equal("198.51.100.1", ip);
        Assert.True(trusting.TryExtract("<p>REMOTE_ADDR = 198.51.100.2</p>", out ip));
        Assert.Equal("198.51.100.2", ip);
        // Behind a trusted proxy, the rightmost untrusted address of the chain wins.
        Assert.True(trusting.TryExtract("REMOTE_ADDR = 10.1.1.1\nHTTP_X_FORWARDED_FOR = 203.0.113.5, [2001:db8::1]:8080, 10.2.2.2", out ip));
        Assert.Equal("2001:db8::1", ip);
        Assert.True(trusting.TryExtract("REMOTE_ADDR = 10.1.1.1\nHTTP_X_FORWARDED_FOR = 203.0.113.5:443", out ip));
        // A port on an IPv4 entry is stripped too.
        Assert.Equal("203.0.113.5", ip);
        // An untrusted REMOTE_ADDR is the client, whatever the header says.
        Assert.True(new ExternalIpExtractor().TryExtract("REMOTE_ADDR = 10.1.1.1\nHTTP_X_FORWARDED_FOR = 203.0.113.5", out ip));
        Assert.Equal("10.1.1.1", ip);
        // A bare integer is not an address.
        Assert.False(trusting.TryExtract("167772161", out _));
        // A prefix longer than 32 bits is rejected for IPv4.
        Assert.Throws<ArgumentException>(() => new ExternalIpExtractor(new[] { "10.0.0.0/33" }));
    }

    sealed class FakeProbe : ISiteLatencyProbe
    {
        public Dictionary<string, TimeSpan?> Latencies { get; } = new();

        /// <summary>
        /// The indexer throws for a URL with no entry, so every ranked URL must be set first.
        /// </summary>
        public Task<TimeSpan?> ProbeAsync(string url, CancellationToken ct) => Task.FromResult(Latencies[url]);
    }

    [Fact]
    public async Task Ranker_PutsFasterSitesFirstAndUnavailableLast_ReportingAllUnavailableOncePerRound()
    {
        var probe = new FakeProbe();
        var reported = new List<string>();
        var ranker = new ExternalIpSiteRanker(new[] { "a", "b", "c" }, probe, reported.Add);
        probe.Latencies["a"] = null;
        probe.Latencies["b"] = TimeSpan.FromMilliseconds(300);
        probe.Latencies["c"] = TimeSpan.FromMilliseconds(100);

        await ranker.RankOnceAsync();
        // A null latency counts as unavailable and sorts after every measured one.
        Assert.Equal(new[] { "c", "b", "a" }, ranker.GetOrderedUrls());
        Assert.Empty(reported);

        probe.Latencies["b"] = probe.Latencies["c"] = null;
        await ranker.RankOnceAsync();
        // The message key is reported, not the text, and only once for the round.
        Assert.Equal(new[] { ExternalIpSiteRanker.AllUnavailableMessageKey }, reported);
    }

    [Fact]
    public async Task Resolver_TakesTheEarlierUrlOfABatch_AndFallsThroughToTheNextBatch()
    {
        var resolver = new HttpExternalIpResolver(fallbackUrls: new[] { "x" });
        // "slow" answers after 100 ms and "fast" at once. Any other URL fails.
        Task<string> Fetch(string url, CancellationToken ct) => url switch
        {
            "slow" => Task.Delay(100, ct).ContinueWith(_ => "198.51.100.1"),
            "fast" => Task.FromResult("198.51.100.2"),
            _ => Task.FromException<string>(new HttpRequestException(url))
        };

        // "slow" wins although "fast" finishes first, so list order decides, not completion order.
        Assert.Equal("198.51.100.1", await resolver.ResolveOrderedAsync(new[] { "slow", "fast" }, Fetch, default));
        Assert.Equal("198.51.100.2", await resolver.ResolveOrderedAsync(new[] { "bad1", "bad2", "fast" }, Fetch, default));
        // When every URL fails, the error wraps a fetch failure as its inner exception.
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveOrderedAsync(new[] { "bad1" }, Fetch, default));
        Assert.IsType<HttpRequestException>(failed.InnerException);
    }

    [Fact]
    public async Task Resolver_RefusesAnUnsupportedProtocolBeforeAnyRequest()
    {
        // The fallback URL has nothing listening, so a request would end in a connection error.
        // Getting NotSupportedException shows the protocol is checked first.
        var resolver = new HttpExternalIpResolver(fallbackUrls: new[] { "http://127.0.0.1:" + PortFinder.GetFreeTcpPort() + "/" });
        var proxy = new Proxy { Host = "127.0.0.1", Port = 1080, ProxyProtocol = ProxyProtocol.SOCKS4 };
        await Assert.ThrowsAsync<NotSupportedException>(() => resolver.ResolveAsync(proxy, default));
    }

    [Fact]
    public void LocalIpGenerator_KeepsAssignedAddresses_AndRegeneratesIntoAFreeOctet()
    {
        var generator = new LocalIPGenerator("10.9.8.");
        var kept = new Profile { LocalIp = "10.9.8.77" };
        // An address already assigned is returned unchanged.
        Assert.Equal("10.9.8.77", generator.Assign(kept));
        Assert.StartsWith("10.9.8.", generator.Assign(new Profile()));

        // Every octet from 10 to 250 but 200 is taken by the others or by the profile itself.
        var others = Enumerable.Range(10, 241).Where(o => o != 200 && o != 77).Select(o => new Profile { LocalIp = "10.9.8." + o }).ToList();
        Assert.Equal("10.9.8.200", generator.Regenerate(kept, others.Append(kept)));

        others.Add(new Profile { LocalIp = "10.9.8.77" });
        // With no octet from 10 to 250 free, Regenerate throws instead of reusing a taken one.
        Assert.Throws<InvalidOperationException>(() => generator.Regenerate(kept, others));
    }
}
