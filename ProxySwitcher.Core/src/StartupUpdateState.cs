namespace ProxySwitcher.Core;

/// <summary>One report of <see cref="StartupUpdateFlow"/> to its host.</summary>
public sealed class StartupUpdateState
{
    public StartupUpdatePhase Phase { get; init; }
    /// <summary>The inspected queue, once known.</summary>
    public QueuedUpdateInspection? Queue { get; init; }
    /// <summary>Set only on progress reports while the queued files are re-checked.</summary>
    public ZipPreparationProgress? Progress { get; init; }
}
