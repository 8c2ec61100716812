namespace ProxySwitcher.Core;

/// <summary>The root launcher's update status window, opened before components are touched.</summary>
public sealed class UpdateStatusSession : IDisposable
{
    public static Task<UpdateStatusSession> OpenAsync(string portableRoot, QueuedUpdateInspection queue, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ArmAsync(string? portableRoot, StartupUpdateAttempt attempt, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task AbortAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
