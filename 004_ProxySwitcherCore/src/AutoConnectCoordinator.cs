namespace ProxySwitcher.Core;

public sealed class AutoConnectCoordinator : IDisposable
{
    public AutoConnectCoordinator(SavedConnectionProvider provider, INetworkAvailability network, Func<SavedConnectionSnapshot, CancellationToken, Task> connect, Func<bool> canStart) => throw new NotImplementedException();
    /// <summary>Reports each step of the run as a text for the System page.</summary>
    public event Action<string>? Changed;
    public Task RunStartupAsync(bool optedIn, Func<CancellationToken, Task> waitUntilReady) => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
    public Task CancelAndWaitAsync() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
