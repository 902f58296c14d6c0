using Shared.Models;
using Stealth.Entities;
using Stealth.Models;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;

namespace Stealth.ProxyTracker;

/// <summary>
/// Отслеживает внешние IP-адреса прокси зарегистрированных профилей: периодически опрашивает их,
/// записывает результат в прокси и сообщает о нём через <see cref="Updated"/> и <see cref="Failed"/>.
/// </summary>
/// <remarks>
/// Трекер подписывается на PropertyChanged профиля: замена прокси запускает новый опрос,
/// переход профиля в Released или Error снимает регистрацию. Опросы ограничены <see cref="MaxParallelism"/>.
/// </remarks>
internal class ProxyIpTracker : IAsyncDisposable
{
	/// <summary>Максимум одновременных опросов.</summary>
	private const int MaxParallelism = 5;

	private readonly ConcurrentDictionary<string, Registration> _registrations = new();
	private readonly IExternalIpResolver _resolver;
	private readonly LocalIPGenerator _localIpGen;
	private readonly TimeSpan _interval;
	private readonly object _sync = new();
	private readonly Action? _saveProfiles;
	private readonly Action<Action> _uiInvoker;
	private CancellationTokenSource? _cts;
	private Task? _loop;

	/// <param name="resolver">Определяет внешний IP-адрес через прокси.</param>
	/// <param name="localIpGen">Назначает локальный IP-адрес при регистрации профиля.</param>
	/// <param name="interval">Интервал периодического опроса; по умолчанию 5 мин.</param>
	/// <param name="saveProfiles">Необязательное сохранение профилей после назначения нового локального IP-адреса.</param>
	/// <param name="uiInvoker">Выполняет изменения свойств прокси в UI-потоке; по умолчанию — прямой вызов.</param>
	public ProxyIpTracker(IExternalIpResolver resolver, LocalIPGenerator localIpGen, TimeSpan? interval = null, Action? saveProfiles = null, Action<Action>? uiInvoker = null)
	{
		_resolver = resolver;
		_localIpGen = localIpGen;
		_interval = interval ?? TimeSpan.FromMinutes(5);
		_saveProfiles = saveProfiles;
		_uiInvoker = uiInvoker ?? (action => action());
	}

	/// <summary>Вызывается после того, как внешний IP-адрес профиля определён и записан в прокси.</summary>
	public event Action<Profile>? Updated;
	/// <summary>Вызывается, когда внешний IP-адрес профиля определить не удалось.</summary>
	public event Action<Profile, Exception>? Failed;

	/// <summary>Ключ профиля — имя папки из <see cref="Profile.ProfilePath"/>.</summary>
	public static string GetKey(Profile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		// Without TrimEnd, a path ending in a separator such as "C:\p\abc\" would yield an empty
		// key instead of "abc".
		return Path.GetFileName(profile.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
	}

	/// <summary>
	/// Регистрирует профиль: назначает локальный IP-адрес через <see cref="LocalIPGenerator.Assign"/>
	/// (и сохраняет профили, если он был пуст) и подписывается на PropertyChanged профиля.
	/// Повторная регистрация того же объекта ничего не меняет; другой объект по тому же ключу заменяет прежнюю регистрацию.
	/// </summary>
	public Profile Register(Profile profile)
	{
		var key = GetKey(profile);

		// Локального IP не было — после назначения профили нужно сохранить.
		var localIpMissing = string.IsNullOrWhiteSpace(profile.LocalIp);
		_localIpGen.Assign(profile);
		if (localIpMissing)
			Raise(() => _saveProfiles?.Invoke(), "SaveProfiles");

		lock (_sync)
		{
			if (_registrations.TryGetValue(key, out var existing))
			{
				// Другой объект профиля по тому же ключу — прежний отписывается.
				if (ReferenceEquals(existing.Profile, profile))
					return profile;
				// The old object stays subscribed until here. After this, its notifications no
				// longer reach the tracker.
				Detach(existing);
			}

			var registration = new Registration(key, profile);
			// The exact delegate is kept in Handler so Detach can unsubscribe it later. The lambda
			// is bound to this registration, not to the key.
			PropertyChangedEventHandler handler = (_, e) => OnProfilePropertyChanged(registration, e);
			registration.Handler = handler;
			profile.PropertyChanged += handler;
			_registrations[key] = registration;
		}

		return profile;
	}

	/// <summary>Отсоединить профиль.</summary>
	public void Unregister(string profileId)
	{
		lock (_sync)
		{
			if (_registrations.TryRemove(profileId, out var registration))
				Detach(registration);
		}
	}

	/// <summary>Получить Profile по Id.</summary>
	public Profile? Get(string profileId) => _registrations.TryGetValue(profileId, out var reg) ? reg.Profile : null;

	/// <summary>
	/// Обработчик PropertyChanged профиля: смена Proxy — новый опрос, смена ProfileState — возможное снятие регистрации.
	/// </summary>
	private void OnProfilePropertyChanged(Registration registration, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(Profile.Proxy))
		{
			OnProxyReplaced(registration);
			return;
		}

		if (e.PropertyName == nameof(Profile.ProfileState))
			OnProfileStateChanged(registration);
	}

	private void OnProxyReplaced(Registration registration)
	{
		var proxy = registration.Profile.Proxy;
		// LastProxy starts as the proxy at registration time. A PropertyChanged for Proxy with the
		// same object does not trigger a new lookup.
		if (ReferenceEquals(registration.LastProxy, proxy))
			return; // оповещение без замены объекта прокси

		registration.LastProxy = proxy;
		if (proxy is null)
			return; // прокси отключен — опрашивать нечего

		// Сброс IP-адреса и новый опрос выполняются в фоне, не блокируя обработчик PropertyChanged.
		_ = ProxyChangedInBackgroundAsync(registration.Key);
	}

	/// <summary>Фоновый вызов <see cref="ProxyChangedAsync"/> с записью ошибок в журнал.</summary>
	private async Task ProxyChangedInBackgroundAsync(string key)
	{
		try
		{
			await ProxyChangedAsync(key).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			Log.Write("ProxyIpTracker: background refresh after proxy change failed", ex);
		}
	}

	/// <summary>
	/// Профиль перешёл в Released или Error — регистрация снимается, если она всё ещё текущая для своего ключа.
	/// </summary>
	private void OnProfileStateChanged(Registration registration)
	{
		var state = registration.Profile.ProfileState;
		if (state is not (ProfileState.Released or ProfileState.Error))
			return;

		lock (_sync)
		{
			// A registration that was already replaced for this key must not remove its successor.
			if (_registrations.TryGetValue(registration.Key, out var current) && ReferenceEquals(current, registration))
			{
				_registrations.TryRemove(registration.Key, out _);
				Detach(registration);
			}
		}
	}

	private static void Detach(Registration registration)
	{
		if (registration.Handler is not null)
		{
			registration.Profile.PropertyChanged -= registration.Handler;
			registration.Handler = null;
		}
	}

	/// <summary>
	/// Немедленно опрашивает внешний IP-адрес зарегистрированного профиля. Опросы одного профиля идут по очереди
	/// через <see cref="Registration.Gate"/>; результат применяется, только если регистрация и прокси не сменились.
	/// </summary>
	public async Task RefreshAsync(string profileId, CancellationToken ct = default)
	{
		// These checks skip profiles without a proxy without waiting on Gate. They are repeated
		// after the wait because the proxy or the registration may change meanwhile.
		if (!_registrations.TryGetValue(profileId, out var registration))
			return;
		if (registration.Profile.Proxy is null)
			return;

		// If ct is cancelled here, WaitAsync throws before the gate is taken, so the finally block
		// never releases a permit it does not hold.
		await registration.Gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			if (registration.Profile.Proxy is not { } proxy || !IsCurrent(registration))
				return;

			await ResolveAndApplyAsync(proxy, registration.Profile, () => IsActual(registration, proxy), ct).ConfigureAwait(false);
		}
		finally
		{
			registration.Gate.Release();
		}
	}

	/// <summary>
	/// Определяет внешний IP-адрес любого профиля — без регистрации и без <see cref="Registration.Gate"/>;
	/// результат записывается в прокси профиля без дополнительных проверок.
	/// </summary>
	public async Task<bool> ResolveExternalIpAsync(Profile profile, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(profile);
		if (profile.Proxy is not { } proxy)
			return false;
		return await ResolveAndApplyAsync(proxy, profile, null, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Определяет внешний IP-адрес через <see cref="IExternalIpResolver.ResolveAsync"/> и записывает его в прокси через <see cref="_uiInvoker"/>.
	/// При ошибке она записывается в <see cref="Shared.Models.Proxy.LastError"/>, прежний IP-адрес остаётся.
	/// Если <paramref name="canApply"/> возвращает false, результат отбрасывается.
	/// </summary>
	/// <returns>true, если IP-адрес получен и записан (и вызвано <see cref="Updated"/>).</returns>
	private async Task<bool> ResolveAndApplyAsync(Proxy proxy, Profile profile, Func<bool>? canApply, CancellationToken ct)
	{
		string externalIp;
		try
		{
			externalIp = await _resolver.ResolveAsync(proxy, ct).ConfigureAwait(false);
			// The lookup may take long. If the proxy object or the registration was replaced
			// meanwhile, the old proxy's address is dropped rather than written.
			if (canApply is not null && !canApply())
				return false;

			_uiInvoker(() =>
			{
				proxy.ExternalIp = externalIp;
				proxy.LastError = null;
				proxy.LastCheckedUtc = DateTime.UtcNow;
			});

			// A local copy makes the null check and the invocation see the same set of handlers.
			var updated = Updated;
			if (updated is not null)
				Raise(() => updated(profile), "Updated");
			return true;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Опрос отменён — прокси не меняется.
			throw;
		}
		catch (Exception ex)
		{
			// A failure for a proxy that is no longer current is also dropped, so it does not
			// overwrite the new proxy's state.
			if (canApply is not null && !canApply())
				return false;

			_uiInvoker(() =>
			{
				proxy.LastError = ex.Message;
				proxy.LastCheckedUtc = DateTime.UtcNow;
			});

			var failed = Failed;
			if (failed is not null)
				Raise(() => failed(profile, ex), "Failed");
			return false;
		}
	}

	/// <summary>
	/// Прокси профиля сменился: прежний <see cref="Shared.Models.Proxy.ExternalIp"/> сбрасывается
	/// и сразу выполняется новый опрос через <see cref="RefreshAsync"/>.
	/// </summary>
	public Task ProxyChangedAsync(string profileId, CancellationToken ct = default)
	{
		if (_registrations.TryGetValue(profileId, out var registration) &&
			registration.Profile.Proxy is { } proxy)
		{
			// Свойства прокси меняются через _uiInvoker.
			_uiInvoker(() => proxy.ExternalIp = null);
		}
		return RefreshAsync(profileId, ct);
	}

	/// <summary>Запустить цикл периодического опроса в фоне.</summary>
	public void Start()
	{
		// StopAsync resets _loop, so Start can be called again after stopping.
		if (_loop is not null)
			return;
		_cts = new CancellationTokenSource();
		var token = _cts.Token;
		_loop = Task.Run(() => LoopAsync(token));
	}

	/// <summary>Остановить цикл и дождаться его окончания.</summary>
	public async Task StopAsync()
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

	private async Task LoopAsync(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			// Keys are snapshotted per round. Profiles registered during a round are picked up in
			// the next one.
			var keys = _registrations.Values
				.Where(r => r.Profile.Proxy is not null)
				.Select(r => r.Key)
				.ToArray();

			// Не более MaxParallelism опросов одновременно.
			using var limit = new SemaphoreSlim(MaxParallelism);
			var tasks = keys.Select(async key =>
			{
				await limit.WaitAsync(ct).ConfigureAwait(false);
				try
				{
					await RefreshAsync(key, ct).ConfigureAwait(false);
				}
				finally
				{
					limit.Release();
				}
			}).ToArray();

			try
			{
				await Task.WhenAll(tasks).ConfigureAwait(false);
				// The interval counts from the end of a round, not from its start.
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
		await StopAsync().ConfigureAwait(false);
		lock (_sync)
		{
			foreach (var registration in _registrations.Values)
				Detach(registration);
			_registrations.Clear();
		}
	}

	/// <summary>Регистрация всё ещё текущая для своего ключа.</summary>
	private bool IsCurrent(Registration registration) =>
		_registrations.TryGetValue(registration.Key, out var live) && ReferenceEquals(live, registration);

	/// <summary>
	/// Регистрация текущая, и прокси профиля — тот же объект <paramref name="proxy"/>, для которого определялся адрес.
	/// </summary>
	private bool IsActual(Registration registration, Proxy proxy) =>
		IsCurrent(registration) && ReferenceEquals(registration.Profile.Proxy, proxy);

	/// <summary>Вызывает обработчик, записывая его исключения в журнал.</summary>
	private static void Raise(Action action, string what)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			Log.Write($"ProxyIpTracker: {what} handler failed", ex);
		}
	}

	private sealed class Registration
	{
		public Registration(string key, Profile profile)
		{
			Key = key;
			Profile = profile;
			// Lets the first Proxy notification with an unchanged object be recognised as a
			// repeat.
			LastProxy = profile.Proxy;
		}

		public string Key { get; }
		public Profile Profile { get; }
		/// <summary>Опросы одного профиля (<see cref="RefreshAsync"/>) выполняются по очереди.</summary>
		public SemaphoreSlim Gate { get; } = new(1, 1);
		/// <summary>Последний известный прокси — чтобы отличать замену объекта от повторного оповещения.</summary>
		public Proxy? LastProxy { get; set; }
		public PropertyChangedEventHandler? Handler { get; set; }
	}
}
