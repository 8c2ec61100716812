namespace ProxySwitcher.Core;

/// <summary>
/// The current user's autostart entry as read back; <see cref="Enabled"/> is null when it could not be read.
/// <see cref="RefreshRequired"/> is set when a change was asked for and the read-back disagrees with it.
/// </summary>
public sealed record PortableUserAutoStartState(bool? Enabled, bool CanEnable, bool CanDisable, PortableAutoStartError Error)
{
    public bool RefreshRequired { get; init; }
    public string Message { get; init; } = "";
}
