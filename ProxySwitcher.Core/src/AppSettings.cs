/*
 * Holds the user's proxy, routing and guard settings with their defaults. ConfigureGuardAsync
 * sends it as JSON, and BrokerSessionHost reads it back to build the offline guard engine's
 * configuration.
 */
namespace ProxySwitcher.Core;

public sealed class AppSettings
{
    public ProxyProtocol ProxyProtocol { get; set; } = ProxyProtocol.Https;
    public bool ProxyUseTls { get; set; } = true;
    public string ProxyHost { get; set; } = "";
    public int ProxyPort { get; set; }
    public bool RouteViaVpn { get; set; }
    public bool TelegramEnabled { get; set; }
    public string TelegramPath { get; set; } = "";
    public List<string> ProxyApplications { get; set; } = new();
    public List<string> Domains { get; set; } = new();
    public bool ProxyAllPc { get; set; }
    public bool SuppressIpv6Dns { get; set; }
    /// <summary>
    /// The presets that the offline guard refuses while no session runs.
    /// </summary>
    public List<string> GuardedPresets { get; set; } = new();
}
