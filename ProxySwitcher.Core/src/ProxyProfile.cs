using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

/// <summary>
/// A saved proxy connection. Its rules live in the bound RuleProfile (RulesProfileId); ProfileStore fills
/// Settings with the proxy fields of this profile plus the lists of that rule set, ready for a connection.
/// </summary>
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

    /// <summary>Whether a protected password is stored for this profile; the store works it out, it is never saved.</summary>
    [JsonIgnore]
    public bool HasSavedPassword { get; set; }

    /// <summary>An empty, unsaved profile with a new id and the app's default protocol (HTTPS with TLS).</summary>
    public static ProxyProfile CreateDefault(string name) => new() { Id = Guid.NewGuid(), Name = name };

    /// <summary>Profile pickers show the name.</summary>
    public override string ToString() => Name;
}
