namespace ProxySwitcher.Core;

public sealed class ZipPreparationProgress
{
    public ZipPreparationStage Stage { get; init; }
    public long CompletedBytes { get; init; }
    public long TotalBytes { get; init; }
}
