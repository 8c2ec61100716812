namespace ProxySwitcher.Core;

public enum ProxyProtocol
{
    Https,
    Http,
    Socks5,
    Socks4,
}
