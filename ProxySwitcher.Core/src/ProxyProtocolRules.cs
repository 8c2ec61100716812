namespace ProxySwitcher.Core;

public static class ProxyProtocolRules
{
    /// <summary>
    /// Refuses the protocol/TLS pairs the protocol texts rule out: HTTPS is HTTP CONNECT inside TLS, HTTP is
    /// CONNECT without TLS. SOCKS4/SOCKS5 may run with or without TLS, as the server supports.
    /// </summary>
    public static void Validate(ProxyProtocol protocol, bool useTls)
    {
        switch (protocol)
        {
            case ProxyProtocol.Https when !useTls:
                throw new ArgumentException("HTTPS-прокси всегда работает через TLS. Для подключения без TLS выберите HTTP.");
            case ProxyProtocol.Http when useTls:
                throw new ArgumentException("HTTP-прокси работает без TLS. Для TLS выберите HTTPS.");
            case ProxyProtocol.Https or ProxyProtocol.Http or ProxyProtocol.Socks5 or ProxyProtocol.Socks4:
                return;
            default:
                throw new ArgumentException("Неизвестный протокол прокси.");
        }
    }
}
