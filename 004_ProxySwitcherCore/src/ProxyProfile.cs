namespace ProxySwitcher.Core;

public sealed class ProxyProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string? CountryCode { get; set; }
    public ProxyProtocol Protocol { get; set; } = ProxyProtocol.Https;
    public bool UseTls { get; set; } = true;
    public bool RouteViaVpn { get; set; }
    public AppSettings Settings { get; set; } = new();
    public Guid RulesProfileId { get; set; }
    public bool HasSavedPassword { get; set; }

    public static ProxyProfile CreateDefault(string name) => throw new NotImplementedException();
}
