namespace Shared.Enums
{
    public enum ProxyProtocol
    {
        HTTP,
        SOCKS4,
        SOCKS5
    }
}
