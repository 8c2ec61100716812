namespace ProxySwitcher.Core;

/// <summary>
/// Restores an update staged before a restart, and downloads one for staging.
/// </summary>
public interface IPortableUpdateMonitor
{
    UpdateObservation Observation { get; }
    Task<bool> RestoreReadyAsync(CancellationToken cancellationToken);
    Task<bool> QueueAsync(PortableUserUpdateTransaction transaction, CancellationToken cancellationToken);
}
