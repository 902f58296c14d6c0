using Shared.Models;

namespace Stealth.ProxyTracker;

/// <summary>
/// Определяет внешний IP-адрес, под которым прокси выходит в сеть.
/// </summary>
internal interface IExternalIpResolver
{
    Task<string> ResolveAsync(Proxy proxy, CancellationToken ct);
}
