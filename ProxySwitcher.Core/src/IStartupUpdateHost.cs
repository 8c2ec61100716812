namespace ProxySwitcher.Core;

public interface IStartupUpdateHost
{
    /// <summary>
    /// The later steps take the inspection returned here, so inspecting always comes before
    /// preparing, claiming or opening the status.
    /// </summary>
    Task<QueuedUpdateInspection> InspectAsync(CancellationToken token);
    Task PrepareAsync(QueuedUpdateInspection inspection, IProgress<ZipPreparationProgress> progress, CancellationToken token);
    Task OpenStatusAsync(QueuedUpdateInspection inspection, CancellationToken token);
    Task<StartupUpdateClaim> ClaimAsync(QueuedUpdateInspection inspection, bool explicitRetry, CancellationToken token);
    Task<bool> StopComponentAsync(CancellationToken token);
    Task ArmStatusAsync(StartupUpdateAttempt attempt, CancellationToken token);
    Task HandoffAsync(CancellationToken token);
    Task AbortStatusAsync(CancellationToken token);
    void Observe(StartupUpdateState state);
    void CloseForHandoff();
}
