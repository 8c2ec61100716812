namespace ProxySwitcher.Core;

/// <summary>The user's upstream proxy: where it listens and how it is spoken to.</summary>
public sealed record ProxyEndpoint(string Host, int Port, ProxyProtocol Protocol, bool UseTls)
{
    /// <summary>Checks the host and port; throws ArgumentException when either is unusable.</summary>
    public static ProxyEndpoint Create(string host, int port, ProxyProtocol protocol, bool useTls)
    {
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), port, "Порт должен быть от 1 до 65535.");
        return new ProxyEndpoint(ConfigBuilder.ValidateProxyHost(host), port, protocol, useTls);
    }

    /// <summary>The proxy address in the schemes HttpClient's own proxy support understands.</summary>
    internal Uri ProxyUri
    {
        get
        {
            var scheme = Protocol switch
            {
                ProxyProtocol.Https => "https",
                ProxyProtocol.Http => UseTls ? "https" : "http",
                ProxyProtocol.Socks5 => "socks5",
                _ => "socks4",
            };
            return new UriBuilder(scheme, Host, Port).Uri;
        }
    }

    /// <summary>Whether the way to the proxy itself is wrapped in TLS, as the engine's configuration has it (sing-box speaks SOCKS without TLS).</summary>
    internal bool TlsToProxy => ProxyUri.Scheme == "https";

    public override string ToString() => (Host.Contains(':') ? "[" + Host + "]" : Host) + ":" + Port;
}
