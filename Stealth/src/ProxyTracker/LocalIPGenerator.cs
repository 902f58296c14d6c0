using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Stealth.Entities;

namespace Stealth.ProxyTracker;

/// <summary>
/// Назначает профилям локальные IP-адреса в заданной подсети.
/// </summary>
internal class LocalIPGenerator
{
    /// <summary>
    /// Рабочий диапазон последнего октета.
    /// </summary>
    private const int MinOctet = 10;
    private const int MaxOctet = 250;

    private readonly string _subnetPrefix;
    /// <summary>
    /// Remembers octets handed out by GetOrCreate and Regenerate(string); the Profile-based methods
    /// neither read nor fill it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _assigned = new ConcurrentDictionary<string, byte>();

    public LocalIPGenerator(string subnetPrefix = "192.168.1")
    {
        // Trailing dots are stripped, so "192.168.1." and "192.168.1" give the same addresses. A
        // null prefix throws here.
        _subnetPrefix = subnetPrefix.TrimEnd('.');
    }

    public string GetOrCreate(string profileId)
    {
        // The same id gets the same address until Forget releases it. The lock keeps the free-octet
        // check and the store together, so two ids never get the same octet.
        lock (_assigned)
        {
            byte octet = _assigned.GetOrAdd(profileId, _ => GenerateUniqueOctet());

            return $"{_subnetPrefix}.{octet}";
        }
    }

    public string Regenerate(string profileId)
    {
        lock (_assigned)
        {
            byte octet = GenerateUniqueOctet();
            _assigned[profileId] = octet;

            return $"{_subnetPrefix}.{octet}";
        }
    }

    public void Forget(string profileId)
    {
        _assigned.TryRemove(profileId, out _);
    }

    /// <summary>
    /// Назначает адрес профилю, у которого его ещё нет (<see cref="Profile.LocalIp"/>
    /// оставлен пустым). Уже назначенный — не трогает.
    /// </summary>
    public string Assign(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (!string.IsNullOrWhiteSpace(profile.LocalIp))
            return profile.LocalIp;

        // MaxOctet + 1 because the upper bound of GetInt32 is exclusive, giving 10..250.
        profile.LocalIp = Format(RandomNumberGenerator.GetInt32(MinOctet, MaxOctet + 1));

        return profile.LocalIp;
    }

    /// <summary>
    /// Назначает профилю новый адрес, не занятый другими профилями и отличный от текущего.
    /// </summary>
    public string Regenerate(Profile profile, IEnumerable<Profile> allProfiles)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(allProfiles);

        var busy = new HashSet<int>();
        foreach (Profile other in allProfiles)
        {
            if (!ReferenceEquals(other, profile) && TryGetOctet(other.LocalIp, out int octet))
                busy.Add(octet);
        }

        // The current address is marked busy too, so the result always differs from it.
        if (TryGetOctet(profile.LocalIp, out int current))
            busy.Add(current);

        // There are 241 candidates (10..250). Addresses outside this subnet or range never count
        // as busy.
        int[] free = Enumerable.Range(MinOctet, MaxOctet - MinOctet + 1)
            .Where(o => !busy.Contains(o))
            .ToArray();

        if (free.Length == 0)
            throw new InvalidOperationException($"Нет свободных локальных IP в подсети {_subnetPrefix}");

        profile.LocalIp = Format(free[RandomNumberGenerator.GetInt32(free.Length)]);

        return profile.LocalIp;
    }

    private string Format(int octet) => $"{_subnetPrefix}.{octet}";

    private bool TryGetOctet(string ip, out int octet)
    {
        octet = 0;
        string prefix = _subnetPrefix + ".";

        return !string.IsNullOrWhiteSpace(ip)
            && ip.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(ip.AsSpan(prefix.Length), out octet)
            && octet is >= MinOctet and <= MaxOctet;
    }

    private byte GenerateUniqueOctet()
    {
        // With few free octets left, 256 random tries can miss them all and throw.
        for (int attempt = 0; attempt < 256; attempt++)
        {
            var octet = (byte)RandomNumberGenerator.GetInt32(MinOctet, MaxOctet + 1);

            bool taken = false;
            foreach (byte existing in _assigned.Values)
            {
                if (existing == octet)
                {
                    taken = true;
                    break;
                }
            }

            if (!taken)
                return octet;
        }

        throw new InvalidOperationException("Не удалось сгенерировать уникальный локальный IP.");
    }
}
