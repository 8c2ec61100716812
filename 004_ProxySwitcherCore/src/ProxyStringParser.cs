namespace ProxySwitcher.Core;

public sealed record ParsedProxy(string Host, int Port, ProxyProtocol Protocol, bool UseTls, string Username, string Password);

public static class ProxyStringParser
{
    public static bool TryParse(string raw, out ParsedProxy? parsed, out string message) => throw new NotImplementedException();
}
