/*
 * Parses the JSON that ConfigBuilder.Build and BuildGuard produce and checks it. The checks cover
 * routing rules, outbound shapes per protocol, the controller block, DNS AAAA rules, and the order
 * of whole-PC rules. Build and Rules are helpers, and RouteOf reads where a given match sends its
 * traffic.
 */
using System.Text.Json.Nodes;
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public class EngineConfigTests
{
    /// <summary>
    /// Fixed credentials and controller values let the assertions compare exact strings.
    /// </summary>
    private static JsonObject Build(AppSettings settings, ProxyEndpoint endpoint) =>
        JsonNode.Parse(ConfigBuilder.Build(settings, endpoint, "user", "pass", "127.0.0.1:9090", "secret"))!.AsObject();

    private static JsonArray Rules(JsonObject config) => config["route"]!["rules"]!.AsArray();

    // The route (outbound or action) of the rule matching value in field.
    private static string? RouteOf(JsonObject config, string field, string value)
    {
        // RouteOf takes the first rule whose array under field contains value. It returns that
        // rule's outbound, else its action, else null when no rule matches.
        var rule = Rules(config).FirstOrDefault(r => r![field]?.AsArray().Any(v => (string?)v == value) == true);
        return (string?)rule?["outbound"] ?? (string?)rule?["action"];
    }

    [Fact]
    public void Session_RoutesChosenProgramsDomainsAndTelegramThroughTheProxy()
    {
        var settings = new AppSettings { ProxyApplications = ["chrome.exe", @"C:\Games\game.exe"], Domains = ["example.org"],
            TelegramEnabled = true, TelegramPath = @"C:\Apps\Telegram\Telegram.exe" };
        // An Https endpoint with the flag set must become an http outbound with TLS enabled.
        var config = Build(settings, new ProxyEndpoint("proxy.test", 8443, ProxyProtocol.Https, true));
        foreach (var (field, value) in new[] { ("process_name", "chrome.exe"), ("process_path", @"C:\Games\game.exe"),
                     ("process_path", settings.TelegramPath), ("domain_suffix", "example.org") })
            Assert.Equal("nl", RouteOf(config, field, value));
        // In selective mode the final route is direct, so only the listed programs and domains
        // reach the nl outbound.
        Assert.Equal("direct", (string?)config["route"]!["final"]);
        Assert.True((bool)config["inbounds"]![0]!["auto_route"]!);

        var proxyOutbound = config["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == "nl")!;
        Assert.Equal(("http", "proxy.test", 8443, "user", "pass", true),
            ((string?)proxyOutbound["type"], (string?)proxyOutbound["server"], (int)proxyOutbound["server_port"]!, (string?)proxyOutbound["username"], (string?)proxyOutbound["password"], (bool)proxyOutbound["tls"]!["enabled"]!));
        Assert.Equal("{\"external_controller\":\"127.0.0.1:9090\",\"secret\":\"secret\"}", config["experimental"]!["clash_api"]!.ToJsonString());
        Assert.Empty(config["dns"]!["rules"]!.AsArray()); // no AAAA suppression unless asked for

        // SOCKS5 and SOCKS4 both become a socks outbound with the version as a string and no tls
        // key at all.
        foreach (var (protocol, version) in new[] { (ProxyProtocol.Socks5, "5"), (ProxyProtocol.Socks4, "4") })
        {
            var socks = Build(settings, new ProxyEndpoint("proxy.test", 1080, protocol, false))["outbounds"]![0]!;
            Assert.Equal(("socks", version, null), ((string?)socks["type"], (string?)socks["version"], socks["tls"]));
        }
    }

    [Fact]
    public void WholePcAndAaaaSuppression_FollowTheirSwitches()
    {
        var endpoint = new ProxyEndpoint("proxy.test", 3128, ProxyProtocol.Http, false);
        // With SuppressIpv6Dns on in selective mode, the first DNS rule answers AAAA queries with
        // a predefined reply, for the listed domains only.
        var selective = Build(new AppSettings { Domains = ["example.org"], SuppressIpv6Dns = true }, endpoint);
        var aaaa = selective["dns"]!["rules"]![0]!;
        Assert.Equal(("AAAA", "predefined", "example.org"),
            ((string?)aaaa["query_type"]![0], (string?)aaaa["action"], (string?)aaaa["domain_suffix"]![0]));
        // Selective mode has no udp rule.
        Assert.DoesNotContain(Rules(selective), r => (string?)r!["network"] == "udp");

        var wholePc = Build(new AppSettings { ProxyAllPc = true, SuppressIpv6Dns = true }, endpoint);
        Assert.Equal("nl", (string?)wholePc["route"]!["final"]);
        var rules = Rules(wholePc).Select(r => r!.ToJsonString()).ToList();
        // Both indices must be found. The private-address direct rule must come before the udp
        // reject rule; otherwise local UDP would be refused as well.
        var privateDirect = rules.FindIndex(r => r.Contains("\"ip_is_private\":true") && r.Contains("\"outbound\":\"direct\""));
        var udpRefused = rules.FindIndex(r => r.Contains("\"network\":\"udp\"") && r.Contains("\"action\":\"reject\""));
        Assert.InRange(privateDirect, 0, udpRefused - 1);
        // In whole-PC mode the AAAA rule has no domain_suffix, so it matches every name.
        Assert.Null(wholePc["dns"]!["rules"]![0]!["domain_suffix"]); // every AAAA, not only listed domains
    }

    [Fact]
    public void Guard_RefusesGuardedPresets_AndLetsEverythingElseGoDirect()
    {
        // An unknown preset name sits next to Telegram; the build must still succeed and guard
        // Telegram.
        var settings = new AppSettings { GuardedPresets = ["Telegram", "unknown"], TelegramPath = @"D:\Telegram\Telegram.exe" };
        var guard = JsonNode.Parse(ConfigBuilder.BuildGuard(settings))!.AsObject();
        // The guard rejects the Telegram executable taken from TelegramPath and every domain in
        // DomainRules.Telegram.
        Assert.Equal("reject", RouteOf(guard, "process_path", @"D:\Telegram\Telegram.exe"));
        foreach (var domain in DomainRules.Telegram)
            Assert.Equal("reject", RouteOf(guard, "domain_suffix", domain));
        Assert.Equal("direct", (string?)guard["route"]!["final"]);
        // The guard has no proxy outbound and no experimental block, so it can only reject or go
        // direct.
        Assert.Equal(["direct"], guard["outbounds"]!.AsArray().Select(o => (string?)o!["tag"]));
        Assert.Null(guard["experimental"]);
    }
}
