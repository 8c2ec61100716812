namespace ProxySwitcher.Core;

public sealed record ProxyEndpoint(string Host, int Port, ProxyProtocol Protocol, bool UseTls)
{
    public static ProxyEndpoint Create(string host, int port, ProxyProtocol protocol, bool useTls) => throw new NotImplementedException();
}
