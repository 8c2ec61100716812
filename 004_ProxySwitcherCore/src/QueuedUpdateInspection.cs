namespace ProxySwitcher.Core;

public sealed class QueuedUpdateInspection
{
    public QueuedUpdateKind Kind { get; init; }
    public Version? Version { get; init; }
}
