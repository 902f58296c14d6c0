using Stealth.Entities;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Stealth.ProxyTracker;

/// <summary>
/// Публикует IP-адреса профиля в именованной общей памяти.
/// Писатель один — этот процесс. Размер 36 байт, раскладка не меняется:
/// <code>
///   0      uint32   seqlock (нечётное = идёт запись, чётное = снимок целостен)
///   4      IP       localIp
///   20     IP       proxyExternalIp
/// </code>
/// IP: 16 байт ASCII, дополненные NUL. Пишется не более 15 символов, поэтому хотя бы один NUL остаётся. Пустая строка — все 16 байт NUL.
/// Читатель в другом процессе читает без блокировки и обрезает строку по первому NUL.
/// </summary>
internal sealed class MemoryMappedFileWriter : IDisposable
{
	public const int SeqlockSize = 4;
	public const int IpFieldSize = 16;
	/// <summary>
	/// 4 + 16 + 16 = 36 bytes, which matches the layout in the class summary. The reader depends on
	/// these offsets.
	/// </summary>
	public const int StructSize = SeqlockSize + IpFieldSize + IpFieldSize;
	public const int MaxIpLength = 15; // IPv4; оставляет хотя бы один терминирующий NUL в IP

	private readonly object _sync = new();
	private readonly string _profileId;
	private readonly MemoryMappedFile _mmf;
	private readonly MemoryMappedViewAccessor _view;
	private ProxyIpTracker? _tracker;
	private uint _seq;
	private bool _disposed;

	public MemoryMappedFileWriter(string profileId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
		_profileId = profileId;
		// If a mapping with this name already exists, it is opened rather than created. The reader
		// finds it through the same MappingName.
		_mmf = MemoryMappedFile.CreateOrOpen(MappingName(profileId), StructSize, MemoryMappedFileAccess.ReadWrite);
		try
		{
			_view = _mmf.CreateViewAccessor(0, StructSize, MemoryMappedFileAccess.ReadWrite);
		}
		catch
		{
			// When the constructor throws, Dispose never runs, so the mapping has to be released
			// here.
			_mmf.Dispose();
			throw;
		}
	}

	/// <summary>Имя именованной памяти для этого профиля.</summary>
	public static string MappingName(string profileId) => "Local\\AnticMmf_" + profileId;

	/// <summary>Запись обоих IP, защищённая seqlock, для читателя в другом процессе.</summary>
	public void Write(string? externalIp, string? localIp)
	{
		lock (_sync)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			// _seq goes up by two on each Write, so an even value always means a finished
			// snapshot. Example: 0 → 1 (writing) → 2 (done). Wrap past uint.MaxValue keeps the
			// parity because 2^32 is even.
			_seq++;                   // нечётное = идёт запись
			_view.Write(0, _seq);
			// Keeps the odd counter store ahead of the field writes. A reader that sees an even
			// value before and after reading knows no write overlapped.
			Interlocked.MemoryBarrier();

			WriteIpField(_view, SeqlockSize, localIp);
			WriteIpField(_view, SeqlockSize + IpFieldSize, externalIp);

			// Keeps the field writes ahead of the even counter store.
			Interlocked.MemoryBarrier();
			_seq++;                   // чётное = снимок целостен
			_view.Write(0, _seq);
		}
	}

	/// <summary>
	/// Подписывает писателя на обновления трекера (прежняя подписка снимается).
	/// Обновления других профилей отбрасываются.
	/// </summary>
	public void Attach(ProxyIpTracker tracker)
	{
		ArgumentNullException.ThrowIfNull(tracker);
		lock (_sync)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (_tracker is not null)
				_tracker.Updated -= OnUpdated;
			_tracker = tracker;
			tracker.Updated += OnUpdated;
		}
	}

	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed)
				return;
			_disposed = true;

			if (_tracker is not null)
			{
				_tracker.Updated -= OnUpdated;
				_tracker = null;
			}

			_view.Dispose();
			_mmf.Dispose();
		}
	}

	private void OnUpdated(Profile profile)
	{
		// One tracker raises Updated for every profile, so each writer filters on its own key.
		if (ProxyIpTracker.GetKey(profile) != _profileId)
			return;
		try
		{
			Write(profile.Proxy?.ExternalIp, profile.LocalIp);
		}
		catch (ObjectDisposedException)
		{
		}
	}

	private static void WriteIpField(MemoryMappedViewAccessor view, long offset, string? ip)
	{
		var field = new byte[IpFieldSize];
		if (!string.IsNullOrEmpty(ip))
		{
			var bytes = Encoding.ASCII.GetBytes(ip);
			// Copies at most 15 bytes, so the 16th byte stays NUL for the reader's terminator
			// search.
			Array.Copy(bytes, field, Math.Min(bytes.Length, MaxIpLength));
		}
		view.WriteArray(offset, field, 0, field.Length);
	}
}
