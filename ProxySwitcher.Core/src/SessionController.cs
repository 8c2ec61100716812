using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace ProxySwitcher.Core;

/// <summary>
/// One proxy session: runs sing-box (through the elevated broker when there is one, else as a child
/// process), confirms the proxy, reads connections from clash_api and reports in the app's language.
/// </summary>
public sealed class SessionController : IAsyncDisposable
{
    /// <summary>Answers the caller's address as plain text.</summary>
    internal const string DefaultExitIpUrl = "https://api.ipify.org";
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);

    private readonly string _enginePath;
    private readonly DiagnosticLog? _diagnostics;
    private readonly AppLifetimePortableEngineBroker? _broker;
    private readonly object _gate = new();
    private ProxyEndpoint? _endpoint;
    private Process? _engine;
    private bool _brokerEngine;
    private string? _configDirectory;
    private string? _lastEngineLine;
    // Set once the engine answered; an exit after that is reported as unexpected.
    private bool _established;
    private CancellationTokenSource? _watch;
    private Task? _watchTask;
    private string? _gatewayState;
    private string? _phaseName;
    private ProxyExitIpObservation _exitIp = new(ProxyExitIpStatus.NotDetermined, null);
    private string? _engineExit;
    private UpdateObservation? _lastUpdate;
    private DateTime? _applicationFailureUtc;

    public SessionController(string enginePath, DiagnosticLog? diagnostics, AppLifetimePortableEngineBroker? broker)
    {
        _enginePath = enginePath;
        _diagnostics = diagnostics;
        _broker = broker;
    }

    public event Action<string>? StatusChanged;
    public event Action? ExitIpChanged;

    /// <summary>Whether the session's engine is alive; false as soon as it has exited.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate)
                return _brokerEngine ? _broker!.IsEngineRunning : _engine is { } engine && !HasExited(engine);
        }
    }

    /// <summary>"authorized" once the proxy took the session's credentials, "blocked" when it refused them or could not be reached.</summary>
    public string? GatewayState { get { lock (_gate) return _gatewayState; } }
    /// <summary>"starting", "checking", "connected" or "blocked" while a session runs.</summary>
    public string? PhaseName { get { lock (_gate) return _phaseName; } }
    /// <summary>The address the proxy's far side shows to the internet.</summary>
    public ProxyExitIpObservation ExitIp { get { lock (_gate) return _exitIp; } }
    public ConnectionMonitor Connections { get; } = new();
    /// <summary>The own engine process's id while there is one (tests watch it go).</summary>
    internal int? EngineProcessId { get { lock (_gate) return _engine?.Id; } }

    /// <summary>The exit-IP (and check) address: <c>PROXYSWITCHER_EXIT_IP_URL</c> over the built-in default.</summary>
    internal static string ExitIpUrl => Environment.GetEnvironmentVariable("PROXYSWITCHER_EXIT_IP_URL") is { Length: > 0 } url ? url : DefaultExitIpUrl;

    public void ConfigureProxy(ProxyEndpoint endpoint)
    {
        lock (_gate) _endpoint = endpoint;
    }

    /// <summary>Reaches the test address through the proxy and says whether the proxy, its TLS and the login worked.</summary>
    public async Task CheckAsync(string username, string password, CancellationToken cancellationToken)
    {
        var endpoint = Endpoint();
        RegisterSecret(password);
        Status($"Проверяем прокси {endpoint}…");
        var probe = await ProbeAsync(endpoint, username, password, cancellationToken);
        var tls = endpoint.TlsToProxy ? ", TLS установлен" : "";
        var login = username.Length == 0 && password.Length == 0 ? "без авторизации" : "логин и пароль приняты";
        Status(probe.Outcome switch
        {
            ProbeOutcome.Ok => $"Проверка пройдена: прокси {endpoint} отвечает{tls}, {login}." + (probe.Address is null ? "" : " Адрес выхода: " + probe.Address + "."),
            ProbeOutcome.TargetFailed => $"Проверка не удалась: прокси {endpoint} отвечает{tls}, {login}, но проверочный адрес не ответил ({probe.Reason}).",
            ProbeOutcome.LoginRefused => $"Прокси {endpoint} отвечает{tls}, но отклонил логин или пароль. Проверьте реквизиты.",
            ProbeOutcome.TlsFailed => $"Проверка не удалась: TLS-соединение с прокси {endpoint} не установлено ({probe.Reason}). Проверьте, включён ли TLS на сервере.",
            _ => $"Проверка не удалась: прокси {endpoint} недоступен ({probe.Reason}). Проверьте адрес, порт и протокол.",
        });
    }

    /// <summary>Starts the engine with the session's configuration, waits for clash_api, then confirms the proxy.</summary>
    public async Task ConnectAsync(AppSettings settings, string username, string password, CancellationToken cancellationToken)
    {
        var endpoint = Endpoint();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        RegisterSecret(password);
        RegisterSecret(secret);
        var controller = "127.0.0.1:" + FreePort();
        var configuration = ConfigBuilder.Build(settings, endpoint, username, password, controller, secret);
        lock (_gate)
        {
            _engine?.Dispose();
            _engine = null;
            _engineExit = null;
            _lastEngineLine = null;
            (_gatewayState, _phaseName) = (null, "starting");
        }
        Status("Запускаем ядро…");
        try
        {
            if (_broker is not null)
            {
                // Marked first, so a start that fails half way still gets the broker's stop.
                lock (_gate) _brokerEngine = true;
                await _broker.StartEngineAsync(configuration, cancellationToken);
            }
            else
                StartOwnEngine(configuration);
            await WaitForClashApiAsync(controller, secret, cancellationToken);
        }
        catch (Exception error)
        {
            _diagnostics?.Exception("session.start", error);
            try
            {
                await StopAsync();
            }
            catch (Exception stopError)
            {
                _diagnostics?.Exception("session.start_cleanup", stopError);
            }
            if (error is not OperationCanceledException)
                Status(error is UserVisibleException ? error.Message : "Не удалось запустить ядро: " + error.Message);
            throw;
        }

        Connections.Attach(controller, secret);
        var watch = new CancellationTokenSource();
        lock (_gate)
        {
            _established = true;
            _phaseName = "checking";
            _watch = watch;
            _watchTask = WatchAsync(watch.Token);
        }
        SetExitIp(new(ProxyExitIpStatus.Determining, null));
        Status($"Ядро запущено. Проверяем прокси {endpoint}…");
        Probe probe;
        try
        {
            probe = await ProbeAsync(endpoint, username, password, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect leaves nothing running, as a cancel during the start does: the
            // window then reports the action as cancelled and puts the offline guard back.
            try
            {
                await StopAsync();
            }
            catch (Exception stopError)
            {
                _diagnostics?.Exception("session.cancel_cleanup", stopError);
            }
            throw;
        }
        if (!IsRunning)
            return;
        var authorized = probe.Outcome is ProbeOutcome.Ok or ProbeOutcome.TargetFailed;
        lock (_gate)
            (_gatewayState, _phaseName) = authorized ? ("authorized", "connected") : ("blocked", "blocked");
        SetExitIp(probe.Address is null ? new(ProxyExitIpStatus.Failed, null) : new(ProxyExitIpStatus.Determined, probe.Address));
        WriteState();
        Status(probe.Outcome switch
        {
            ProbeOutcome.Ok or ProbeOutcome.TargetFailed when probe.Address is not null =>
                $"Подключено через прокси {endpoint}. Выбранные приложения и сайты идут через прокси.",
            ProbeOutcome.Ok or ProbeOutcome.TargetFailed =>
                $"Подключено через прокси {endpoint}, но адрес выхода определить не удалось ({probe.Reason}).",
            ProbeOutcome.LoginRefused =>
                $"Прокси {endpoint} отклонил логин или пароль. Доступ выбранных приложений через прокси остановлен; проверьте реквизиты и подключитесь снова.",
            ProbeOutcome.TlsFailed =>
                $"Прокси {endpoint}: TLS-соединение не установлено ({probe.Reason}). Доступ выбранных приложений через прокси остановлен.",
            _ => $"Прокси {endpoint} недоступен ({probe.Reason}). Доступ выбранных приложений через прокси остановлен.",
        });
    }

    /// <summary>Stops the engine and waits until it is gone; throws when that cannot be confirmed.</summary>
    public async Task StopAsync()
    {
        Process? engine;
        bool viaBroker;
        CancellationTokenSource? watch;
        Task? watchTask;
        lock (_gate)
        {
            _established = false;
            (engine, viaBroker, watch, watchTask) = (_engine, _brokerEngine, _watch, _watchTask);
            (_watch, _watchTask) = (null, null);
        }
        watch?.Cancel();
        if (watchTask is not null)
            await watchTask;
        watch?.Dispose();
        using (var timeout = new CancellationTokenSource(StopTimeout))
        {
            // A broker that is no longer ready took its engine with it (its host kills the engine
            // when the pipe closes), and it could not answer a stop anyway.
            if (viaBroker && _broker!.IsReady)
                await _broker.StopEngineAsync(timeout.Token);
            if (engine is not null && !HasExited(engine))
            {
                try
                {
                    engine.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // It exited between the check and the kill.
                }
                await engine.WaitForExitAsync(timeout.Token);
            }
        }
        lock (_gate)
        {
            _brokerEngine = false;
            _engine = null;
            (_gatewayState, _phaseName) = (null, null);
        }
        engine?.Dispose();
        EndSession();
        _diagnostics?.Write("session.stopped", "Ядро остановлено.");
        WriteState();
    }

    public void ClearExitIp() => SetExitIp(new(ProxyExitIpStatus.NotDetermined, null));

    /// <summary>Records the update channel's state in the log and the state snapshot.</summary>
    public void ObserveUpdate(UpdateObservation observation)
    {
        lock (_gate) _lastUpdate = observation;
        _diagnostics?.Write("session.update", $"Обновления: {observation.Status}, этап {observation.Stage}, код {observation.FailureCode}"
                                              + (observation.HttpStatus is { } http ? $", HTTP {http}" : "") + ".");
        WriteState();
    }

    /// <summary>Records an application failure with the session's state, for the log and the state snapshot.</summary>
    public void ReportApplicationFailure()
    {
        lock (_gate) _applicationFailureUtc = DateTime.UtcNow;
        _diagnostics?.Write("session.app_failure", "Сбой приложения; состояние сеанса записано в снимок. Ядро запущено: " + (IsRunning ? "да" : "нет") + ".");
        WriteState();
    }

    public async ValueTask DisposeAsync()
    {
        bool active;
        lock (_gate) active = _engine is not null || _brokerEngine || _watch is not null;
        if (active)
            await StopAsync();
    }

    private ProxyEndpoint Endpoint()
    {
        ProxyEndpoint endpoint;
        lock (_gate) endpoint = _endpoint ?? throw new InvalidOperationException("Прокси не задан: вызовите ConfigureProxy.");
        // sing-box and HttpClient speak SOCKS only in the clear: a ticked TLS box is refused rather than silently dropped.
        if (endpoint.UseTls && endpoint.Protocol is ProxyProtocol.Socks5 or ProxyProtocol.Socks4)
        {
            const string message = "TLS до SOCKS-прокси ядро не поддерживает, запрос отклонён: снимите флажок TLS или выберите HTTPS.";
            Status(message);
            throw new UserVisibleException(message);
        }
        return endpoint;
    }

    private void StartOwnEngine(string configuration)
    {
        // The configuration holds the proxy password, so it lives in the session's own folder and
        // goes when the session ends.
        var directory = Directory.CreateTempSubdirectory("ProxySwitcher-session-").FullName;
        var file = Path.Combine(directory, "config.json");
        File.WriteAllText(file, configuration);
        lock (_gate) _configDirectory = directory;
        var start = RuntimePaths.EngineStartInfo(_enginePath, "run", file);
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += OnEngineOutput;
        process.ErrorDataReceived += OnEngineOutput;
        process.Exited += (_, _) => OnOwnEngineExited(process);
        try
        {
            process.Start();
        }
        catch (Win32Exception error)
        {
            process.Dispose();
            throw new UserVisibleException($"Не удалось запустить ядро ({error.Message}): {_enginePath}");
        }
        lock (_gate) _engine = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private void OnEngineOutput(object sender, DataReceivedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Data))
            lock (_gate) _lastEngineLine = e.Data.Trim();
    }

    private void OnOwnEngineExited(Process process)
    {
        lock (_gate)
        {
            if (_engine != process || !_established)
                return;
            _established = false;
        }
        EngineLost("код " + process.ExitCode);
    }

    private void EngineLost(string detail)
    {
        string? lastLine;
        lock (_gate)
        {
            _watch?.Cancel();
            _brokerEngine = false;
            (_gatewayState, _phaseName) = (null, null);
            _engineExit = detail;
            lastLine = _lastEngineLine;
        }
        EndSession();
        _diagnostics?.Write("session.engine_exited", "Ядро завершилось само: " + detail + (lastLine is null ? "" : "; последняя строка: " + lastLine));
        WriteState();
        Status($"Ядро остановилось ({detail}). Выбранные приложения могут подключаться напрямую; нажмите «Подключить», чтобы продолжить.");
    }

    private void EndSession()
    {
        Connections.Detach();
        string? directory;
        lock (_gate) (directory, _configDirectory) = (_configDirectory, null);
        if (directory is not null)
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _diagnostics?.Exception("session.cleanup", error);
            }
        }
        SetExitIp(new(ProxyExitIpStatus.NotDetermined, null));
    }

    /// <summary>While the session runs: notices a broker engine that stopped and reads clash_api every second.</summary>
    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            do
            {
                if (_broker is not null && !_broker.IsEngineRunning)
                {
                    lock (_gate)
                    {
                        if (!_established)
                            return;
                        _established = false;
                    }
                    EngineLost("брокер сообщил об остановке");
                    return;
                }
                await Connections.RefreshAsync(cancellationToken);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            } while (true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task WaitForClashApiAsync(string controller, string secret, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            string? exited = null;
            lock (_gate)
            {
                if (_brokerEngine ? !_broker!.IsEngineRunning : _engine is null || HasExited(_engine))
                    exited = _brokerEngine ? "брокер сообщил об остановке" : _engine is { } engine ? "код " + engine.ExitCode : "нет процесса";
            }
            if (exited is not null)
            {
                await Task.Delay(100, cancellationToken); // lets the last output line arrive
                string? lastLine;
                lock (_gate) lastLine = _lastEngineLine;
                throw new UserVisibleException($"Не удалось запустить ядро: оно завершилось при запуске ({exited})" + (lastLine is null ? "." : ": " + lastLine));
            }
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{controller}/version");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                using var response = await http.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                    return;
            }
            catch (Exception error) when (error is HttpRequestException
                                              || error is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Not listening yet.
            }
            if (elapsed.Elapsed > StartupTimeout)
                throw new UserVisibleException($"Не удалось запустить ядро: оно не ответило за {StartupTimeout.TotalSeconds:0} секунд. Проверьте журнал и подключитесь снова.");
            await Task.Delay(200, cancellationToken);
        }
    }

    private enum ProbeOutcome { Ok, TargetFailed, LoginRefused, TlsFailed, Unreachable }

    private sealed record Probe(ProbeOutcome Outcome, string? Address, string Reason);

    /// <summary>One GET of the exit-IP address through the proxy with HttpClient's own proxy support.</summary>
    private static async Task<Probe> ProbeAsync(ProxyEndpoint endpoint, string username, string password, CancellationToken cancellationToken)
    {
        using var handler = new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = new WebProxy(endpoint.ProxyUri)
            {
                Credentials = username.Length == 0 && password.Length == 0 ? null : new NetworkCredential(username, password),
            },
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            using var response = await http.GetAsync(ExitIpUrl, cancellationToken);
            var reason = "HTTP " + (int)response.StatusCode;
            if (IsLoginRefusal(response.StatusCode))
                return new(ProbeOutcome.LoginRefused, null, reason);
            if (!response.IsSuccessStatusCode)
                return new(ProbeOutcome.TargetFailed, null, reason);
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            return IPAddress.TryParse(body, out var address)
                ? new(ProbeOutcome.Ok, address.ToString(), reason)
                : new(ProbeOutcome.TargetFailed, null, "ответ без IP-адреса");
        }
        catch (HttpRequestException error)
        {
            var inner = error.InnerException?.Message ?? error.Message;
            if (error.StatusCode is { } status && IsLoginRefusal(status))
                return new(ProbeOutcome.LoginRefused, null, "HTTP " + (int)status);
            if (error.HttpRequestError == HttpRequestError.SecureConnectionError || error.InnerException is AuthenticationException)
                return new(ProbeOutcome.TlsFailed, null, inner);
            if (error.HttpRequestError == HttpRequestError.ProxyTunnelError)
                // SOCKS servers refuse a login inside the tunnel handshake; other tunnel failures are the target's.
                return new(inner.Contains("authenticat", StringComparison.OrdinalIgnoreCase) ? ProbeOutcome.LoginRefused : ProbeOutcome.TargetFailed, null, inner);
            return new(ProbeOutcome.Unreachable, null, inner);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(ProbeOutcome.Unreachable, null, "нет ответа за 20 секунд");
        }
    }

    // 407 asks for the proxy login; some proxies (tinyproxy) answer a wrong one with 401. The
    // exit-IP address itself never asks for a login, so either is the proxy's refusal.
    private static bool IsLoginRefusal(HttpStatusCode status) =>
        status is HttpStatusCode.ProxyAuthenticationRequired or HttpStatusCode.Unauthorized;

    private void SetExitIp(ProxyExitIpObservation observation)
    {
        lock (_gate)
        {
            if (_exitIp == observation)
                return;
            _exitIp = observation;
        }
        ExitIpChanged?.Invoke();
    }

    private void Status(string text)
    {
        _diagnostics?.Write("session.status", text);
        StatusChanged?.Invoke(text);
    }

    private void RegisterSecret(string secret)
    {
        if (secret.Length > 0)
            _diagnostics?.RegisterSecret(secret);
    }

    private void WriteState()
    {
        if (_diagnostics is null)
            return;
        object state;
        lock (_gate)
            state = new
            {
                UpdatedUtc = DateTime.UtcNow,
                EngineRunning = _brokerEngine ? _broker!.IsEngineRunning : _engine is { } engine && !HasExited(engine),
                ViaBroker = _broker is not null,
                GatewayState = _gatewayState,
                PhaseName = _phaseName,
                ExitIp = _exitIp.Status.ToString(),
                LastEngineExit = _engineExit,
                Update = _lastUpdate is { } update
                    ? new { Status = update.Status.ToString(), Stage = update.Stage.ToString(), FailureCode = update.FailureCode.ToString(), update.HttpStatus }
                    : null,
                ApplicationFailureUtc = _applicationFailureUtc,
            };
        _diagnostics.WriteState(state);
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
