using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Stealth.ProxyTracker;

/// <summary>
/// Извлекает внешний IP из ответа сервиса: голый адрес либо строки
/// «REMOTE_ADDR = ...» и «HTTP_X_FORWARDED_FOR = ...».
/// X-Forwarded-For учитывается, только если REMOTE_ADDR — доверенный прокси.
/// </summary>
public sealed class ExternalIpExtractor
{
    private const string RemoteAddrName = "REMOTE_ADDR";
    private const string ForwardedForName = "HTTP_X_FORWARDED_FOR";

    private readonly List<(IPAddress Network, int PrefixLength)> _trusted;

    /// <summary>
    /// Диапазоны (IP или CIDR) доверенных прокси.
    /// null — доверенных нет, X-Forwarded-For не учитывается.
    /// </summary>
    public ExternalIpExtractor(IEnumerable<string> trustedProxies = null)
    {
        // Entries are parsed eagerly, so an invalid range throws from the constructor rather than
        // during extraction.
        _trusted = (trustedProxies ?? Enumerable.Empty<string>()).Select(ParseTrusted).ToList();
    }

    public bool TryExtract(string response, out string ip)
    {
        ip = string.Empty;

        if (string.IsNullOrWhiteSpace(response))
            return false;

        // A body that is only an address wins; the REMOTE_ADDR lines are read only when it is not.
        if (TryParseIp(response.Trim(), out IPAddress bare))
        {
            ip = bare.ToString();
            return true;
        }

        // Without a parsable REMOTE_ADDR the response is rejected, even if X-Forwarded-For is
        // present.
        string remote = FindValue(response, RemoteAddrName);
        if (remote is null || !TryParseIp(remote, out IPAddress remoteAddress))
            return false;

        IPAddress client = remoteAddress;

        // Если REMOTE_ADDR — доверенный прокси, клиент берётся из X-Forwarded-For.
        if (IsTrusted(client))
        {
            string header = FindValue(response, ForwardedForName);
            // An unparsable header, or a chain made only of trusted proxies, leaves the
            // REMOTE_ADDR value in place.
            if (header is not null && TryResolveForwarded(header, out IPAddress forwarded))
                client = forwarded;
        }

        ip = client.ToString();
        return true;
    }

    // Клиент — крайний справа адрес, не являющийся доверенным прокси.
    // Ошибка разбора любого адреса отбрасывает весь заголовок.
    private bool TryResolveForwarded(string header, out IPAddress client)
    {
        client = null;
        List<IPAddress> chain = new List<IPAddress>();

        foreach (string raw in header.Split(','))
        {
            if (!TryParseForwardedEntry(raw.Trim(), out IPAddress address))
                return false;

            chain.Add(address);
        }

        for (int i = chain.Count - 1; i >= 0; i--)
        {
            if (IsTrusted(chain[i]))
                continue;

            client = chain[i];
            return true;
        }

        return false;
    }

    // Отбрасывает порт и скобки IPv6-литерала; двоеточия голого IPv6-адреса не трогаются.
    private static bool TryParseForwardedEntry(string entry, out IPAddress address)
    {
        // "[2001:db8::1]:8080" gives the text between the brackets; a missing ']' fails the entry.
        if (entry.StartsWith('['))
        {
            int end = entry.IndexOf(']');
            if (end <= 0)
            {
                address = null;
                return false;
            }

            return TryParseIp(entry.Substring(1, end - 1), out address);
        }

        int colon = entry.IndexOf(':');
        if (colon > 0 && entry.IndexOf(':', colon + 1) < 0 && entry.Contains('.'))
            entry = entry.Substring(0, colon);

        return TryParseIp(entry, out address);
    }

    // Ищет значение «NAME = value», где имя стоит в начале строки или после '>'.
    private static string FindValue(string text, string name)
    {
        // The name is inserted into the pattern unescaped. The value stops at a line break or '<',
        // so HTML-wrapped output ends at the next tag.
        Match match = Regex.Match(
            text,
            @"(?:^|>)[ \t]*" + name + @"[ \t]*=[ \t]*(?<v>[^\r\n<]*)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        return match.Success ? match.Groups["v"].Value.Trim() : null;
    }

    private bool IsTrusted(IPAddress address)
    {
        return _trusted.Any(t => InNetwork(address, t.Network, t.PrefixLength));
    }

    private static bool InNetwork(IPAddress address, IPAddress network, int prefixLength)
    {
        if (address.AddressFamily != network.AddressFamily)
            return false;

        byte[] a = address.GetAddressBytes();
        byte[] n = network.GetAddressBytes();

        // Whole bytes are compared first, then the top bits of the next byte. For prefix 20 that
        // is 2 full bytes, then mask 0xF0 on the third.
        int fullBytes = prefixLength / 8;
        for (int i = 0; i < fullBytes; i++)
        {
            if (a[i] != n[i])
                return false;
        }

        int remainderBits = prefixLength % 8;
        // Prefix 32 or 128 returns here, before indexing past the last byte.
        if (remainderBits == 0)
            return true;

        int mask = (0xFF << (8 - remainderBits)) & 0xFF;

        return (a[fullBytes] & mask) == (n[fullBytes] & mask);
    }

    private static (IPAddress, int) ParseTrusted(string entry)
    {
        // A null entry becomes empty text and throws as not an IP address.
        string value = entry?.Trim() ?? string.Empty;
        string address = value;
        string prefix = null;

        int slash = value.IndexOf('/');
        if (slash >= 0)
        {
            address = value.Substring(0, slash);
            prefix = value.Substring(slash + 1);
        }

        if (!TryParseIp(address, out IPAddress network))
            throw new ArgumentException($"Доверенный прокси «{entry}» не является IP-адресом или CIDR.", nameof(entry));

        int maxPrefix = network.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        // A bare address without "/n" is treated as a single host (/32 or /128).
        int length = maxPrefix;

        if (prefix is not null && (!int.TryParse(prefix, out length) || length < 0 || length > maxPrefix))
            throw new ArgumentException($"Некорректная длина префикса в «{entry}».", nameof(entry));

        return (network, length);
    }

    private static bool TryParseIp(string text, out IPAddress address)
    {
        address = null;

        // Zone ids such as "fe80::1%eth0" and embedded whitespace are rejected.
        if (text.Length == 0 || text.Contains('%') || text.Any(char.IsWhiteSpace))
            return false;

        // Голое целое «167772161» IPAddress.Parse раскладывает в 10.0.0.1 —
        // для IPv4 требуются все четыре октета.
        if (!text.Contains(':') && text.Split('.').Length != 4)
            return false;

        if (!IPAddress.TryParse(text, out IPAddress parsed))
            return false;

        address = parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed;

        return true;
    }
}
