namespace ProxySwitcher.Core;

/// <summary>Progress of re-checking a queued release: bytes hashed so far of all listed files.</summary>
public sealed class ZipPreparationProgress
{
    public ZipPreparationStage Stage { get; init; }
    public long CompletedBytes { get; init; }
    public long TotalBytes { get; init; }
}
