using System.Collections.Concurrent;
using System.Diagnostics;
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

// One collection: the tests set the process-wide exit-IP and geo addresses.
[Collection("session")]
public sealed class SessionTests
{
    /// <summary>
    /// The proxy endpoint each test uses is passed to ConfigureProxy; these settings only fill the
    /// remaining arguments of ConnectAsync.
    /// </summary>
    private static readonly AppSettings Settings = new() { ProxyProtocol = ProxyProtocol.Http, ProxyUseTls = false, ProxyHost = "127.0.0.1", ProxyPort = 1 };

    [Fact]
    public async Task ConnectConfirmsTheProxyAndExitIpAndStopEndsTheEngine()
    {
        // The answer is the caller's own address, so an exit IP seen through a local proxy is
        // always 127.0.0.1.
        using var echo = new LocalAnswer(c => c.Request.RemoteEndPoint.Address.ToString());
        using var proxy = Peer.Tinyproxy("user", "right");
        Environment.SetEnvironmentVariable("PROXYSWITCHER_EXIT_IP_URL", echo.Url);
        // Both passwords still leave the engine running; only the gateway state and the exit-IP
        // outcome differ.
        foreach (var (password, gateway, exitIp) in new[] { ("right", "authorized", ProxyExitIpStatus.Determined), ("wrong", "blocked", ProxyExitIpStatus.Failed) })
        {
            await using var session = new SessionController(SingBoxStandIn.EnginePath, null, null);
            var seen = new List<ProxyExitIpStatus>();
            // Each change is recorded in order, so the list proves Determining is reported before
            // the final result.
            session.ExitIpChanged += () => seen.Add(session.ExitIp.Status);
            session.ConfigureProxy(ProxyEndpoint.Create("127.0.0.1", proxy.Port, ProxyProtocol.Http, false));
            await session.ConnectAsync(Settings, "user", password, CancellationToken.None);
            Assert.True(session.IsRunning);
            Assert.Equal(gateway, session.GatewayState);
            Assert.Equal([ProxyExitIpStatus.Determining, exitIp], seen);
            Assert.Equal(password == "right" ? "127.0.0.1" : null, session.ExitIp.Address);
            // The process is fetched while the session still exposes its id, so its exit can be
            // checked after StopAsync.
            var engine = Process.GetProcessById(session.EngineProcessId!.Value);
            await session.StopAsync();
            Assert.True(engine.HasExited);
            Assert.False(session.IsRunning);
            Assert.Equal(ProxyExitIpStatus.NotDetermined, session.ExitIp.Status);
        }
    }

    [Fact]
    public async Task AnEngineThatExitsIsReported()
    {
        using var proxy = Peer.Tinyproxy("user", "right");
        // Nothing listens on a free port, so the exit-IP lookup fails; this test only needs the
        // engine to run.
        Environment.SetEnvironmentVariable("PROXYSWITCHER_EXIT_IP_URL", "http://127.0.0.1:" + Peer.FreePort() + "/");
        await using var session = new SessionController(SingBoxStandIn.EnginePath, null, null);
        // The engine's exit is reported from another thread while the test reads the lines.
        var lines = new ConcurrentQueue<string>();
        session.StatusChanged += lines.Enqueue;
        session.ConfigureProxy(ProxyEndpoint.Create("127.0.0.1", proxy.Port, ProxyProtocol.Http, false));
        await session.ConnectAsync(Settings, "user", "right", CancellationToken.None);
        Assert.True(session.IsRunning);
        Process.GetProcessById(session.EngineProcessId!.Value).Kill();
        // Polls for about 10 seconds at most, since the report arrives from another thread.
        await Until(() => lines.Any(s => s.StartsWith("Ядро остановилось")));
        Assert.False(session.IsRunning);

        // An engine that ends at once fails the connect with its own status line.
        await using var broken = new SessionController("/bin/false", null, null);
        var statuses = new List<string>();
        broken.StatusChanged += statuses.Add;
        broken.ConfigureProxy(ProxyEndpoint.Create("127.0.0.1", proxy.Port, ProxyProtocol.Http, false));
        await Assert.ThrowsAsync<UserVisibleException>(() => broken.ConnectAsync(Settings, "user", "right", CancellationToken.None));
        // /bin/false ends at once with code 1, the code the status line must quote.
        Assert.StartsWith("Не удалось запустить ядро: оно завершилось при запуске (код 1)", statuses[^1]);
        Assert.False(broken.IsRunning);
    }

    [Fact]
    public async Task CheckReportsProxyLoginAndReachability()
    {
        using var echo = new LocalAnswer(c => c.Request.RemoteEndPoint.Address.ToString());
        using var http = Peer.Tinyproxy("user", "right");
        using var socks = Peer.Microsocks("user", "right");
        Environment.SetEnvironmentVariable("PROXYSWITCHER_EXIT_IP_URL", echo.Url);
        // {0} is filled with each case's port by string.Format.
        const string passed = "Проверка пройдена: прокси 127.0.0.1:{0} отвечает, логин и пароль приняты. Адрес выхода: 127.0.0.1.";
        const string refused = "Прокси 127.0.0.1:{0} отвечает, но отклонил логин или пароль.";
        var cases = new (ProxyProtocol Protocol, int Port, string Password, string Expected)[]
        {
            (ProxyProtocol.Http, http.Port, "right", passed), (ProxyProtocol.Http, http.Port, "wrong", refused),
            (ProxyProtocol.Socks5, socks.Port, "right", passed), (ProxyProtocol.Socks5, socks.Port, "wrong", refused),
            // microsocks speaks no TLS, so an HTTPS proxy's handshake fails there.
            (ProxyProtocol.Https, socks.Port, "right", "Проверка не удалась: TLS-соединение с прокси 127.0.0.1:{0} не установлено"),
            (ProxyProtocol.Http, Peer.FreePort(), "right", "Проверка не удалась: прокси 127.0.0.1:{0} недоступен"),
        };
        foreach (var (protocol, port, password, expected) in cases)
        {
            await using var session = new SessionController(SingBoxStandIn.EnginePath, null, null);
            var statuses = new List<string>();
            session.StatusChanged += statuses.Add;
            // TLS to the proxy is requested only in the HTTPS case.
            session.ConfigureProxy(ProxyEndpoint.Create("127.0.0.1", port, protocol, protocol == ProxyProtocol.Https));
            await session.CheckAsync("user", password, CancellationToken.None);
            // Only the start of the last status line is compared, so earlier lines and trailing
            // detail may vary.
            Assert.StartsWith(string.Format(expected, port), statuses[^1]);
            Assert.False(session.IsRunning);
        }
    }

    [Fact]
    public async Task ConnectionsKeepClosedOnesAndTotals()
    {
        // Connection b has an empty host and no processPath, which the closed row's expectations
        // rely on.
        const string first = """
            {"uploadTotal":300,"downloadTotal":4000,"connections":[
              {"id":"a","metadata":{"network":"tcp","destinationIP":"10.0.0.1","destinationPort":"443","host":"example.com","processPath":"C:\\Apps\\chrome.exe"},
               "upload":100,"download":2000,"start":"2026-01-02T03:04:05.5Z","chains":["nl"],"rule":"process_name=[chrome.exe] => route(nl)"},
              {"id":"b","metadata":{"network":"udp","destinationIP":"::1","destinationPort":"53","host":""},
               "upload":200,"download":2000,"start":"2026-01-02T03:04:06Z","chains":["direct","select"],"rule":"final"}]}
            """;
        const string second = """
            {"uploadTotal":900,"downloadTotal":9000,"connections":[
              {"id":"a","metadata":{"network":"tcp","destinationIP":"10.0.0.1","destinationPort":"443","host":"example.com","processPath":"C:\\Apps\\chrome.exe"},
               "upload":700,"download":7000,"start":"2026-01-02T03:04:05.5Z","chains":["nl"],"rule":"process_name=[chrome.exe] => route(nl)"}]}
            """;
        // The lambda reads this variable on every request, so reassigning it changes what the next
        // refresh receives.
        var answer = first;
        // Only the bearer token s3 gets the JSON; the last step of the test relies on this.
        using var api = new LocalAnswer(c => c.Request.Headers["Authorization"] != "Bearer s3" ? null : answer);
        var monitor = new ConnectionMonitor();
        monitor.Attach(api.Url[7..].TrimEnd('/'), "s3");
        await monitor.RefreshAsync(CancellationToken.None);
        Assert.Equal(2, monitor.Snapshot().Count);
        // The second answer drops b and raises a's counters; b must remain listed, now as closed.
        answer = second;
        await monitor.RefreshAsync(CancellationToken.None);
        Assert.True(monitor.IsAvailable);
        // Totals are uploadTotal and downloadTotal from the answer, not a sum of the rows: 700 is
        // listed against 900.
        Assert.Equal((900, 9000), (monitor.UploadedBytes, monitor.DownloadedBytes));
        var rows = monitor.Snapshot();
        var open = rows[0];
        Assert.Equal(("chrome.exe", @"C:\Apps\chrome.exe", "example.com:443", "nl", "TCP · открыто"), (open.Process, open.ProcessPath, open.Target, open.Route, open.State));
        // The ".5" fraction of the start time becomes 500 ms.
        Assert.Equal((700, 7000, new DateTime(2026, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc)), (open.SentBytes, open.ReceivedBytes, open.StartedUtc));
        Assert.Null(open.ClosedUtc);
        var closed = rows[1];
        // With an empty host the target is the IP, and IPv6 is bracketed before the port:
        // "[::1]:53".
        Assert.Equal(("", null, "[::1]:53", "direct", "UDP · закрыто", "final"), (closed.Process, closed.ProcessPath, closed.Target, closed.Route, closed.State, closed.Detail));
        Assert.NotNull(closed.ClosedUtc);

        monitor.Attach(api.Url[7..].TrimEnd('/'), "not-the-secret");
        await monitor.RefreshAsync(CancellationToken.None);
        Assert.False(monitor.IsAvailable);
    }

    [Fact]
    public async Task ClientCountryComesFromTheGeoAnswer()
    {
        // "nl\n" is expected to come back as "NL", an unknown code gives null, and so does an
        // empty answer.
        foreach (var (body, expected) in new[] { ("nl\n", "NL"), ("ZZ", null), (null, null) })
        {
            using var geo = new LocalAnswer(_ => body);
            Environment.SetEnvironmentVariable("PROXYSWITCHER_GEO_URL", geo.Url);
            using var service = new GeoCountryService();
            Assert.Equal(expected, (await service.GetClientCountryAsync(CancellationToken.None))?.Code);
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        // Runs at most 100 rounds 100 ms apart; the final assert fails the test if the condition
        // never held.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
