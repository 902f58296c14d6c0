namespace Stealth.ProxyTracker;

/// <summary>
/// Порядок, в котором опрашиваются сайты определения внешнего IP-адреса.
/// </summary>
internal interface IExternalIpSiteOrderProvider
{
    IReadOnlyList<string> GetOrderedUrls();
}
