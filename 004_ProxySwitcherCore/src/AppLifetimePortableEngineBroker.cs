namespace ProxySwitcher.Core;

/// <summary>GUI side of the elevated broker: owns the pipe server and the broker process for the app's lifetime.</summary>
public sealed class AppLifetimePortableEngineBroker : IAsyncDisposable
{
    public AppLifetimePortableEngineBroker(string brokerPath, DiagnosticLog? diagnostics) => throw new NotImplementedException();
    public event Action? StateChanged;
    public AppLifetimeBrokerState State => throw new NotImplementedException();
    public bool IsReady => throw new NotImplementedException();
    public bool HasBeenReady => throw new NotImplementedException();
    public bool IsExitConfirmed => throw new NotImplementedException();
    /// <summary>The broker's last reported phase, shown by PortableBrokerStatusText.</summary>
    public string? SessionPhase => throw new NotImplementedException();
    /// <summary>The broker's last error (its exit code when it ended), or null.</summary>
    public int? SessionError => throw new NotImplementedException();
    public bool CanRetryDeclinedElevation => throw new NotImplementedException();
    public bool IsEngineRunning => throw new NotImplementedException();
    /// <summary>Launches the broker elevated and completes the hello/ready exchange.</summary>
    public Task<bool> StartAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> TryRetryDeclinedElevationAsync() => throw new NotImplementedException();
    public Task StartEngineAsync(string configurationJson, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task StopEngineAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ConfigureGuardAsync(AppSettings? guardedSettingsOrNullToDisable, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> CleanupLegacyInstallationAsync() => throw new NotImplementedException();
    /// <summary>Asks the broker to stop its engine and exit; true once its exit is confirmed.</summary>
    public Task<bool> ShutdownAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
