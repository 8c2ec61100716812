namespace ProxySwitcher.Core;

public sealed class ConnectionSnapshot
{
    public string Process { get; init; } = "";
    public string? ProcessPath { get; init; }
    public string Target { get; init; } = "";
    public string Route { get; init; } = "";
    public string State { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public DateTime? ClosedUtc { get; set; }
    public long SentBytes { get; set; }
    public long ReceivedBytes { get; set; }
    public string Detail { get; init; } = "";
}
