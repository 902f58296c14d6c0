using System.Diagnostics;
using System.Net.Http;

namespace Stealth.ProxyTracker;

/// <summary>
/// Измеряет задержку ответа сайта определения внешнего IP-адреса.
/// Возвращает null, если сайт недоступен.
/// </summary>
internal interface ISiteLatencyProbe
{
	Task<TimeSpan?> ProbeAsync(string url, CancellationToken ct);
}

/// <summary>
/// Проба по умолчанию: GET без прокси с таймаутом 15 секунд. Задержка считается до получения тела ответа;
/// любой сбой или неуспешный статус — null.
/// </summary>
internal sealed class DefaultSiteLatencyProbe : ISiteLatencyProbe
{
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

	public async Task<TimeSpan?> ProbeAsync(string url, CancellationToken ct)
	{
		// Measures the site directly from this machine, ignoring any system proxy.
		using var handler = new HttpClientHandler { Proxy = null, UseProxy = false };
		using var client = new HttpClient(handler) { Timeout = Timeout };
		// The elapsed time covers connection, headers and the full body.
		var sw = Stopwatch.StartNew();
		try
		{
			using var response = await client.GetAsync(url, ct).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			// Тело ответа читается в тех же рамках таймаута — одних заголовков недостаточно.
			await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
			sw.Stop();
			return sw.Elapsed;
		}
		catch
		{
			// Cancellation via ct also lands here as null. RankOnceAsync notices it when it checks
			// ct before the next site or after the last one.
			return null;
		}
	}
}

/// <summary>
/// Упорядочивает сайты определения внешнего IP-адреса по задержке ответа (<see cref="IExternalIpSiteOrderProvider"/>).
/// До первого замера порядок — исходный; затем доступные сайты идут по возрастанию задержки, недоступные — в конце.
/// Замер повторяется в фоне с интервалом (по умолчанию 10 мин).
/// <br/>
/// Порядок хранится как готовый массив и заменяется целиком под блокировкой, поэтому <see cref="GetOrderedUrls"/> безопасен
/// при параллельных вызовах.
/// </summary>
internal sealed class ExternalIpSiteRanker : IExternalIpSiteOrderProvider, System.IAsyncDisposable
{
	/// <summary>Ключ сообщения, когда недоступны все сайты.</summary>
	public const string AllUnavailableMessageKey = "lang_message_ExternalIpServicesUnavailable";

	private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(10);

	private readonly string[] _sites;
	private readonly ISiteLatencyProbe _probe;
	private readonly Action<string>? _onAllUnavailable;
	private readonly TimeSpan _interval;
	private readonly object _lock = new();
	private IReadOnlyList<string> _orderedUrls;
	private CancellationTokenSource? _cts;
	private Task? _loop;

	/// <param name="sites">URL сайтов; пустые и повторяющиеся отбрасываются.</param>
	/// <param name="probe">Замер задержки; по умолчанию — <see cref="DefaultSiteLatencyProbe"/>.</param>
	/// <param name="onAllUnavailable">Вызывается с <see cref="AllUnavailableMessageKey"/>, если при замере недоступны все сайты.</param>
	/// <param name="interval">Пауза между замерами; по умолчанию 10 мин.</param>
	public ExternalIpSiteRanker(IEnumerable<string> sites, ISiteLatencyProbe? probe = null, Action<string>? onAllUnavailable = null, TimeSpan? interval = null)
	{
		// Comparison is ordinal, so URLs differing only in case are both kept.
		_sites = (sites ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToArray();
		_probe = probe ?? new DefaultSiteLatencyProbe();
		_onAllUnavailable = onAllUnavailable;
		_interval = interval ?? DefaultInterval;
		// The array is shared, not copied. Later rankings replace the reference and never change
		// this array.
		_orderedUrls = _sites; // до первого замера — исходный порядок
	}

	public IReadOnlyList<string> GetOrderedUrls()
	{
		lock (_lock)
		{
			// Callers get a snapshot. A new ranking replaces the reference instead of mutating
			// what was returned.
			return _orderedUrls;
		}
	}

	/// <summary>Запуск фонового цикла замеров.</summary>
	public void Start()
	{
		if (_loop is not null)
			return;
		_cts = new CancellationTokenSource();
		var token = _cts.Token;
		_loop = Task.Run(() => LoopAsync(token));
	}

	/// <summary>Однократный замер и публикация нового порядка; сбой пробы одного сайта считается недоступностью.</summary>
	public async Task RankOnceAsync(CancellationToken ct = default)
	{
		var probes = new List<(string Url, TimeSpan? Latency)>();
		foreach (var url in _sites)
		{
			// Sites are probed one after another. With the default probe, one round can take up to
			// 15 s per site.
			ct.ThrowIfCancellationRequested();
			TimeSpan? latency;
			try
			{
				latency = await _probe.ProbeAsync(url, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				latency = null;
			}
			probes.Add((url, latency));
		}
		ct.ThrowIfCancellationRequested();

		// Доступные — по возрастанию задержки (при равенстве — исходный порядок); недоступные — в конце.
		var ranked = probes.OrderBy(p => p.Latency.HasValue ? 0 : 1).ThenBy(p => p.Latency ?? TimeSpan.Zero).Select(p => p.Url).ToArray();
		lock (_lock)
		{
			_orderedUrls = ranked;
		}

		// An empty site list never triggers the all-unavailable message.
		if (probes.Count > 0 && probes.All(p => !p.Latency.HasValue))
			_onAllUnavailable?.Invoke(AllUnavailableMessageKey);
	}

	private async Task LoopAsync(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			try
			{
				await RankOnceAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch
			{
				// Сбой замера не останавливает цикл — повтор через интервал.
			}

			try
			{
				await Task.Delay(_interval, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	public async ValueTask DisposeAsync()
	{
		_cts?.Cancel();
		if (_loop is not null)
		{
			try
			{
				await _loop.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
		}

		_loop = null;
		_cts?.Dispose();
		_cts = null;
	}
}
