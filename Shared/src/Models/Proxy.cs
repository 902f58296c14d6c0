using Shared.Enums;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Shared.Models
{
    /// <summary>
    /// Proxy of a profile. Two proxies are equal when Host and Port are equal.
    /// </summary>
    public class Proxy : INotifyPropertyChanged
    {
        string externalIp;
        string lastError;
        DateTime? lastCheckedUtc;

        public string Host { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Pwd { get; set; }
        public ProxyProtocol ProxyProtocol { get; set; }
        public string ExternalIp { get => externalIp; set => Set(ref externalIp, value); }
        public string LastError { get => lastError; set => Set(ref lastError, value); }
        public DateTime? LastCheckedUtc { get => lastCheckedUtc; set => Set(ref lastCheckedUtc, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override bool Equals(object obj) => obj is Proxy p && p.Host == Host && p.Port == Port;

        public override int GetHashCode() => HashCode.Combine(Host, Port);

        public override string ToString() => $"{ProxyProtocol} {Host}:{Port}";
    }
}
