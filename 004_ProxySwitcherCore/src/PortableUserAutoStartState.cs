namespace ProxySwitcher.Core;

public sealed record PortableUserAutoStartState(bool? Enabled, bool CanEnable, bool CanDisable, PortableAutoStartError Error)
{
    public bool RefreshRequired { get; init; }
    public string Message { get; init; } = "";
}
