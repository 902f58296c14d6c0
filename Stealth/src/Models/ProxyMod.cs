using Shared.Models;
using Stealth.Helpers;
using Stealth.ProxyTracker;

namespace Stealth.Models
{
    /// <summary>
    /// Joins the proxy IP tracking parts: the IP sites ranked by latency, the resolver that asks
    /// them through a proxy, the local IP generator and the tracker of running profiles.
    /// </summary>
    public class ProxyMod
    {
        readonly Action saveProfiles;

        /// <param name="saveProfiles">Saves the profiles after a new local IP or a proxy check.</param>
        /// <param name="sendMessage">Shows a message to the user.</param>
        /// <param name="ipSites">The IP sites; by default HttpExternalIpResolver.DefaultFallbackUrls.</param>
        public ProxyMod(Action saveProfiles, Action<string> sendMessage, IEnumerable<string> ipSites = null)
        {
            this.saveProfiles = saveProfiles;
            ipSites ??= HttpExternalIpResolver.DefaultFallbackUrls;
            // Proxy changes run on the thread that built this, the UI thread in the program.
            var context = SynchronizationContext.Current;
            SiteRanker = new ExternalIpSiteRanker(ipSites, onAllUnavailable: key => sendMessage(LocalizeHelper.Get(key)));
            Resolver = new HttpExternalIpResolver(fallbackUrls: ipSites, siteOrderProvider: SiteRanker);
            Tracker = new ProxyIpTracker(Resolver, new LocalIPGenerator(), saveProfiles: saveProfiles,
                uiInvoker: action => { if (context == null) action(); else context.Send(_ => action(), null); });
        }

        internal ExternalIpSiteRanker SiteRanker { get; }
        internal HttpExternalIpResolver Resolver { get; }
        internal ProxyIpTracker Tracker { get; }

        public void Start()
        {
            SiteRanker.Start();
            Tracker.Start();
        }

        public async Task StopAsync()
        {
            // The program waits for this on the UI thread at exit, so nothing may resume there.
            await Tracker.StopAsync().ConfigureAwait(false);
            await SiteRanker.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the proxy's external IP once, writes the result to it and saves the profiles.
        /// </summary>
        public async Task CheckProxy(Proxy proxy)
        {
            try
            {
                proxy.ExternalIp = await Resolver.ResolveAsync(proxy, CancellationToken.None);
                proxy.LastError = null;
            }
            catch (Exception ex)
            {
                proxy.LastError = ex.Message;
            }
            proxy.LastCheckedUtc = DateTime.UtcNow;
            saveProfiles();
        }
    }
}
