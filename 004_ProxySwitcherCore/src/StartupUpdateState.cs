namespace ProxySwitcher.Core;

public sealed class StartupUpdateState
{
    public StartupUpdatePhase Phase { get; init; }
    public QueuedUpdateInspection? Queue { get; init; }
    public ZipPreparationProgress? Progress { get; init; }
}
