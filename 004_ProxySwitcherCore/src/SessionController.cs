namespace ProxySwitcher.Core;

public sealed class SessionController : IAsyncDisposable
{
    public SessionController(string enginePath, DiagnosticLog? diagnostics, AppLifetimePortableEngineBroker? broker) => throw new NotImplementedException();
    public event Action<string>? StatusChanged;
    public event Action? ExitIpChanged;
    public bool IsRunning => throw new NotImplementedException();
    public string? GatewayState => throw new NotImplementedException();
    public string? PhaseName => throw new NotImplementedException();
    public ProxyExitIpObservation ExitIp => throw new NotImplementedException();
    public ConnectionMonitor Connections => throw new NotImplementedException();
    public void ConfigureProxy(ProxyEndpoint endpoint) => throw new NotImplementedException();
    public Task CheckAsync(string username, string password, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ConnectAsync(AppSettings settings, string username, string password, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public void ClearExitIp() => throw new NotImplementedException();
    public void ObserveUpdate(UpdateObservation observation) => throw new NotImplementedException();
    public void ReportApplicationFailure() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
