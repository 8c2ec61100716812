namespace ProxySwitcher.Core;

public sealed class UpdateMonitor : IUpdateMonitor, IDisposable
{
    public UpdateMonitor(Version currentVersion, UpdateConfiguration configuration) => throw new NotImplementedException();
    public UpdateObservation Observation => throw new NotImplementedException();
    public bool IsBusy => throw new NotImplementedException();
    public event Action? Changed;
    public Task CheckAsync() => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public Task<VerifiedUpdatePackage?> DownloadAsync(UpdatePackageCache cache, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
