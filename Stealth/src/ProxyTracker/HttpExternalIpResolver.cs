using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Shared.Enums;
using Shared.Models;

namespace Stealth.ProxyTracker;

/// <summary>
/// Определяет внешний IP профиля, запрашивая сервисы через его прокси.
/// </summary>
internal class HttpExternalIpResolver : IExternalIpResolver
{
    /// <summary>Таймаут одного запроса.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Кандидатов опрашиваем параллельно — но не больше этого.</summary>
    public const int MaxParallelRequests = 2;

    public static readonly string[] DefaultFallbackUrls =
    {
        "https://ifconfig.me/ip",
        "https://icanhazip.com",
        "https://api.ipify.org"
    };

    private readonly string[] _urls;
    private readonly TimeSpan _timeout;
    private readonly ExternalIpExtractor _extractor;
    private readonly IExternalIpSiteOrderProvider _siteOrderProvider;

    /// <param name="ownUrl">
    /// Собственный адрес, опрашиваемый первым. null — только резервные адреса.
    /// </param>
    public HttpExternalIpResolver(
        string ownUrl = null,
        IEnumerable<string> fallbackUrls = null,
        TimeSpan? timeout = null,
        ExternalIpExtractor extractor = null,
        IExternalIpSiteOrderProvider siteOrderProvider = null)
    {
        // ownUrl goes first. Null or blank entries are dropped; with no URLs left, ResolveAsync
        // throws InvalidOperationException without an inner exception.
        _urls = new[] { ownUrl }
            .Concat(fallbackUrls ?? DefaultFallbackUrls)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .ToArray();

        _timeout = timeout ?? DefaultTimeout;
        _extractor = extractor ?? new ExternalIpExtractor();
        _siteOrderProvider = siteOrderProvider;
    }

    public async Task<string> ResolveAsync(Shared.Models.Proxy proxy, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(proxy);

        // Only HTTP and SOCKS5 are accepted; other protocols throw NotSupportedException before
        // any request is made.
        WebProxy webProxy = CreateWebProxy(proxy);

        using HttpClientHandler handler = new HttpClientHandler
        {
            Proxy = webProxy,
            UseProxy = true
        };

        using HttpClient client = new HttpClient(handler) { Timeout = _timeout };

        // The handler and client are created per call for this proxy and are disposed when the
        // call ends.
        return await ResolveOrderedAsync(GetOrderedUrls(), (url, token) => FetchAsync(client, url, token), ct)
            .ConfigureAwait(false);
    }

    internal IReadOnlyList<string> GetOrderedUrls()
    {
        IReadOnlyList<string> siteUrls = _siteOrderProvider?.GetOrderedUrls();

        // A non-empty list from the site order provider replaces the configured URLs entirely;
        // null or empty falls back to them.
        return siteUrls is { Count: > 0 } ? siteUrls : _urls;
    }

    internal async Task<string> ResolveOrderedAsync(
        IReadOnlyList<string> urls,
        Func<string, CancellationToken, Task<string>> fetch,
        CancellationToken ct)
    {
        Exception last = null;

        // URLs go in batches of MaxParallelRequests. A batch is awaited in full, so one slow URL
        // holds back the next batch for up to the timeout.
        for (int i = 0; i < urls.Count; i += MaxParallelRequests)
        {
            ct.ThrowIfCancellationRequested();

            string[] chunk = urls.Skip(i).Take(MaxParallelRequests).ToArray();
            Task<string>[] tasks = chunk.Select(url => fetch(url, ct)).ToArray();

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
            }

            // Within a batch the earlier URL in the list wins, not the faster one.
            foreach (Task<string> task in tasks)
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result is not null)
                {
                    return task.Result;
                }

                if (task.IsFaulted)
                {
                    Exception inner = task.Exception?.InnerException;
                    if (inner is OperationCanceledException)
                        ct.ThrowIfCancellationRequested();

                    last = inner;
                }
            }
        }

        // last holds the most recent failure, as the inner exception.
        throw new InvalidOperationException("Не удалось определить внешний IP через прокси.", last);
    }

    private async Task<string> FetchAsync(HttpClient client, string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await client.GetAsync(url, ct).ConfigureAwait(false);

        // A non-2xx status throws HttpRequestException, which counts as a failed URL.
        response.EnsureSuccessStatusCode();

        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // A body that yields no address throws, so the next URL is tried.
        return _extractor.TryExtract(body, out string ip)
            ? ip
            : throw new FormatException($"Ответ {url} не является IP-адресом.");
    }

    private static WebProxy CreateWebProxy(Shared.Models.Proxy proxy)
    {
        string scheme = proxy.ProxyProtocol switch
        {
            ProxyProtocol.HTTP => "http",
            ProxyProtocol.SOCKS5 => "socks5",
            _ => throw new NotSupportedException($"Протокол прокси {proxy.ProxyProtocol} не поддерживается.")
        };

        var webProxy = new WebProxy($"{scheme}://{proxy.Host}:{proxy.Port}");

        // Credentials are set only when a login is given.
        if (!string.IsNullOrEmpty(proxy.Login))
            webProxy.Credentials = new NetworkCredential(proxy.Login, proxy.Pwd);

        return webProxy;
    }
}
