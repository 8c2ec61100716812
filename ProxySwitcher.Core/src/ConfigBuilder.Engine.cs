using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProxySwitcher.Core;

/// <summary>sing-box configurations in the engine's documented format (1.12+: typed DNS servers, rule actions).</summary>
public static partial class ConfigBuilder
{
    /// <summary>Tag of the proxy outbound; clash_api reports it as the route of proxied connections.</summary>
    public const string ProxyTag = "nl";
    public const string DirectTag = "direct";
    private const string DnsTag = "local";
    /// <summary>Telegram Desktop's executable, matched when no Telegram path is set.</summary>
    private const string TelegramExecutable = "Telegram.exe";
    /// <summary>The window's own executable (the ProxySwitcher project's AssemblyName).</summary>
    private const string AppExecutable = "ProxySwitcher.exe";

    /// <summary>The sing-box configuration of a session; <paramref name="clashSecret"/> guards clash_api on <paramref name="clashAddress"/>.</summary>
    public static string Build(AppSettings settings, ProxyEndpoint endpoint, string username, string password, string clashAddress, string clashSecret)
    {
        var domains = new List<string>(settings.Domains);
        var executables = new List<string>(settings.ProxyApplications);
        if (settings.TelegramEnabled)
        {
            domains.AddRange(DomainRules.Telegram);
            executables.Add(TelegramProcess(settings));
        }
        domains = domains.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var rules = CommonRules();
        // The local network never goes through the proxy, whole-PC mode included.
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectTag });
        // The app's own requests go direct: its proxy check talks to the proxy itself, which in
        // whole-PC mode would otherwise be tunnelled through that same proxy (and often refused),
        // and the client's country is the client's, not the proxy's.
        rules.Add(new JsonObject { ["process_name"] = Strings([AppExecutable]), ["outbound"] = DirectTag });
        AddMatchRules(rules, executables, domains, new JsonObject { ["outbound"] = ProxyTag });
        if (settings.ProxyAllPc)
            // An HTTP(S) proxy carries no UDP; refusing it makes programs fall back to TCP instead of leaking direct.
            rules.Add(new JsonObject { ["network"] = "udp", ["action"] = "reject" });

        var dnsRules = new JsonArray();
        if (settings.SuppressIpv6Dns && (settings.ProxyAllPc || domains.Count > 0))
        {
            // An empty NOERROR answer to AAAA keeps the chosen sites on IPv4, which every proxy type carries.
            var aaaa = new JsonObject { ["query_type"] = new JsonArray("AAAA"), ["action"] = "predefined", ["rcode"] = "NOERROR" };
            if (!settings.ProxyAllPc)
                aaaa["domain_suffix"] = Strings(domains);
            dnsRules.Add(aaaa);
        }

        var config = Skeleton(dnsRules, rules, settings.ProxyAllPc ? ProxyTag : DirectTag);
        // sing-box looks processes up only for process rules otherwise; the Connections page names
        // every connection's program (clash_api's processPath), domain-only rule sets included.
        config["route"]!["find_process"] = true;
        config["outbounds"] = new JsonArray(ProxyOutbound(endpoint, username, password), Direct());
        config["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject { ["external_controller"] = clashAddress, ["secret"] = clashSecret },
        };
        return config.ToJsonString(Indented);
    }

    /// <summary>The offline guard's configuration: guarded presets refused, everything else direct.</summary>
    public static string BuildGuard(AppSettings guardedSettings)
    {
        var domains = new List<string>();
        var executables = new List<string>();
        foreach (var id in guardedSettings.GuardedPresets.Distinct(StringComparer.Ordinal))
        {
            var (presetDomains, presetExecutables) = GuardedPreset(id, guardedSettings);
            domains.AddRange(presetDomains);
            executables.AddRange(presetExecutables);
        }
        var rules = CommonRules();
        AddMatchRules(rules, executables.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            domains.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), new JsonObject { ["action"] = "reject" });
        var config = Skeleton(new JsonArray(), rules, DirectTag);
        config["outbounds"] = new JsonArray(Direct());
        return config.ToJsonString(Indented);
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The domains and programs of a library preset, as the Library page lists them.</summary>
    private static (IEnumerable<string> Domains, IEnumerable<string> Executables) GuardedPreset(string id, AppSettings settings) => id switch
    {
        "Instagram" => (DomainRules.Instagram, []),
        "ChatGptCodex" => (DomainRules.ChatGptCodex, ServicePresets.ChatGptCodexApplications),
        "Claude" => (DomainRules.Claude, ServicePresets.ClaudeApplications),
        "Gemini" => (DomainRules.Gemini, ServicePresets.GeminiApplications),
        "Antigravity" => (DomainRules.Antigravity, ServicePresets.AntigravityApplications),
        "YouTube" => (DomainRules.YouTube, []),
        "Telegram" => (DomainRules.Telegram, [TelegramProcess(settings)]),
        _ => ServicePresets.ProcessApplications.FirstOrDefault(p => p.Id == id) is { } preset
            ? (preset.Domains, preset.Executables)
            : ([], []),
    };

    private static string TelegramProcess(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.TelegramPath) ? TelegramExecutable : settings.TelegramPath;

    /// <summary>Sniffing first (so domain rules see TLS/HTTP/QUIC host names), then DNS into sing-box's resolver.</summary>
    private static List<JsonNode> CommonRules() =>
    [
        new JsonObject { ["action"] = "sniff" },
        new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
    ];

    /// <summary>Adds one rule per kind of match (exe name, full path, domain) carrying <paramref name="target"/>.</summary>
    private static void AddMatchRules(List<JsonNode> rules, List<string> executables, List<string> domains, JsonObject target)
    {
        // A full path (drive letter or folder) matches process_path; a bare exe name matches process_name.
        var paths = executables.Where(e => e.Contains('\\') || e.Contains('/') || e.Contains(':')).ToList();
        var names = executables.Except(paths).ToList();
        foreach (var (field, values) in new[] { ("process_name", names), ("process_path", paths), ("domain_suffix", domains) })
        {
            if (values.Count == 0)
                continue;
            var rule = new JsonObject { [field] = Strings(values) };
            foreach (var (key, value) in target)
                rule[key] = value?.DeepClone();
            rules.Add(rule);
        }
    }

    private static JsonObject Skeleton(JsonArray dnsRules, List<JsonNode> rules, string final) => new()
    {
        ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
        ["dns"] = new JsonObject
        {
            ["servers"] = new JsonArray(new JsonObject { ["type"] = "local", ["tag"] = DnsTag }),
            ["rules"] = dnsRules,
            ["final"] = DnsTag,
        },
        ["inbounds"] = new JsonArray(new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            // IPv4 only: as the window says, IPv6 stays outside the application.
            ["address"] = new JsonArray("172.19.0.1/30"),
            ["auto_route"] = true,
            ["strict_route"] = true,
            ["stack"] = "mixed",
        }),
        ["route"] = new JsonObject
        {
            ["rules"] = new JsonArray(rules.ToArray()),
            ["final"] = final,
            // The engine's own connections (to the proxy, DNS) leave by the physical interface, not back into the tun.
            ["auto_detect_interface"] = true,
            ["default_domain_resolver"] = DnsTag,
        },
    };

    private static JsonObject ProxyOutbound(ProxyEndpoint endpoint, string username, string password)
    {
        var outbound = new JsonObject
        {
            ["type"] = endpoint.Protocol is ProxyProtocol.Socks5 or ProxyProtocol.Socks4 ? "socks" : "http",
            ["tag"] = ProxyTag,
            ["server"] = endpoint.Host,
            ["server_port"] = endpoint.Port,
        };
        if (endpoint.Protocol is ProxyProtocol.Socks5 or ProxyProtocol.Socks4)
            outbound["version"] = endpoint.Protocol == ProxyProtocol.Socks5 ? "5" : "4";
        if (!string.IsNullOrEmpty(username))
            outbound["username"] = username;
        // SOCKS4 carries a user id only, no password.
        if (!string.IsNullOrEmpty(password) && endpoint.Protocol != ProxyProtocol.Socks4)
            outbound["password"] = password;
        if (endpoint.Protocol == ProxyProtocol.Https || endpoint.Protocol == ProxyProtocol.Http && endpoint.UseTls)
            outbound["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = endpoint.Host };
        return outbound;
    }

    private static JsonObject Direct() => new() { ["type"] = "direct", ["tag"] = DirectTag };

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
}
