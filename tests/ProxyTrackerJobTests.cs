using Newtonsoft.Json;
using Shared.Enums;
using Shared.Models;
using Stealth.Entities;
using Stealth.Models;
using Stealth.ProxyTracker;
using Stealth.Helpers;
using Xunit;

namespace Tests;

public class ProxyTrackerJobTests
{
    static Proxy HttpProxy(int port) => new() { Host = "127.0.0.1", Port = port, ProxyProtocol = ProxyProtocol.HTTP };

    [Fact]
    public async Task RegisteredProfile_GetsItsProxysExternalIp_AndFollowsItsChanges()
    {
        await using var echo = await Helpers.StartEchoSite();
        // Each forward proxy reaches the echo site from its own loopback address, and that address
        // comes back as the external IP.
        using var proxyA = new ForwardProxy("127.0.0.2");
        using var proxyB = new ForwardProxy("127.0.0.3");
        int saves = 0;
        // The save callback counts saves, and the echo site is the only lookup URL.
        var proxyMod = new ProxyMod(() => saves++, _ => { }, new[] { echo.Urls.First() + "/" });
        var tracker = proxyMod.Tracker;
        var profile = new Profile { ProfilePath = Path.Combine(Helpers.TempFolder(), "p1"), Proxy = HttpProxy(proxyA.Port) };

        tracker.Register(profile);
        // Registering gives the profile a 192.168.1.x local address and saves exactly once.
        Assert.StartsWith("192.168.1.", profile.LocalIp);
        Assert.Equal(1, saves);

        var key = ProxyIpTracker.GetKey(profile);
        var updated = new List<Profile>();
        tracker.Updated += updated.Add;
        // The first lookup is awaited directly so the assertions below see its result.
        await tracker.RefreshAsync(key);
        Assert.Equal("127.0.0.2", profile.Proxy.ExternalIp);
        Assert.Null(profile.Proxy.LastError);
        Assert.Equal(new[] { profile }, updated);

        var next = new TaskCompletionSource<Profile>();
        tracker.Updated += p => next.TrySetResult(p);
        // Replacing the proxy triggers a new lookup without a call. The 20-second wait bounds the
        // test if no update arrives.
        profile.Proxy = HttpProxy(proxyB.Port);
        await next.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("127.0.0.3", profile.Proxy.ExternalIp);

        // A Released profile is dropped from the tracker.
        profile.ProfileState = ProfileState.Released;
        Assert.Null(tracker.Get(key));
    }

    [Fact]
    public async Task ProxyRefusingConnections_EndsInLastErrorAndFailed_KeepingTheOldIp()
    {
        await using var echo = await Helpers.StartEchoSite();
        var proxyMod = new ProxyMod(() => { }, _ => { }, new[] { echo.Urls.First() + "/" });
        // Nothing listens on a free port, so the proxy refuses the connection.
        var proxy = HttpProxy(PortFinder.GetFreeTcpPort());
        proxy.ExternalIp = "203.0.113.7";
        var profile = new Profile { ProfilePath = Path.Combine(Helpers.TempFolder(), "p2"), Proxy = proxy };
        var failed = new List<Profile>();
        proxyMod.Tracker.Failed += (p, _) => failed.Add(p);

        proxyMod.Tracker.Register(profile);
        await proxyMod.Tracker.RefreshAsync(ProxyIpTracker.GetKey(profile));

        Assert.Equal(new[] { profile }, failed);
        Assert.NotNull(proxy.LastError);
        // A failed lookup keeps the last known IP.
        Assert.Equal("203.0.113.7", proxy.ExternalIp);
    }

    [Fact]
    public async Task CheckProxy_WritesAndSavesTheExternalIpOrTheError()
    {
        await using var echo = await Helpers.StartEchoSite();
        using var forward = new ForwardProxy("127.0.0.4");
        var good = HttpProxy(forward.Port);
        var refusing = HttpProxy(PortFinder.GetFreeTcpPort());
        var saved = new List<string>();
        // Each save snapshots both proxies as JSON, so the last snapshot shows what had been
        // written before that save.
        var proxyMod = new ProxyMod(() => saved.Add(JsonConvert.SerializeObject(new[] { good, refusing })), _ => { }, new[] { echo.Urls.First() + "/" });

        await proxyMod.CheckProxy(good);
        await proxyMod.CheckProxy(refusing);

        Assert.Equal(("127.0.0.4", null), (good.ExternalIp, good.LastError));
        Assert.Null(refusing.ExternalIp);
        Assert.NotNull(refusing.LastError);
        Assert.NotNull(refusing.LastCheckedUtc);
        // The results are in the last save, made after they were written.
        Assert.Equal(JsonConvert.SerializeObject(new[] { good, refusing }), saved.Last());
    }
}
