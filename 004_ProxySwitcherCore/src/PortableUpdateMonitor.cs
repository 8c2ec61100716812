namespace ProxySwitcher.Core;

public sealed class PortableUpdateMonitor : IUpdateMonitor, IPortableUpdateMonitor, IDisposable
{
    public PortableUpdateMonitor(Version currentVersion, UpdateConfiguration configuration, string portableRoot, string? installedReleaseSha256) => throw new NotImplementedException();
    public UpdateObservation Observation => throw new NotImplementedException();
    public bool IsBusy => throw new NotImplementedException();
    public event Action? Changed;
    public Task CheckAsync() => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public Task<bool> RestoreReadyAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> QueueAsync(PortableUserUpdateTransaction transaction, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
