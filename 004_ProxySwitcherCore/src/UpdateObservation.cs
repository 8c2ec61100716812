namespace ProxySwitcher.Core;

public sealed record UpdateObservation(UpdateStatus Status, string Message)
{
    public UpdateFailureCode FailureCode { get; init; }
    public int? HttpStatus { get; init; }
    public Version? AvailableVersion { get; init; }
    public UpdateStage Stage { get; init; }
    public int? DownloadPercent { get; init; }
    public long? DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
}
