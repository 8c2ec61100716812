namespace ProxySwitcher.Core;

/// <summary>
/// An autostart manager for an installed build. No build here implements it; the window falls back to
/// <see cref="PortableUserAutoStartManager"/> or shows that autostart is unavailable.
/// </summary>
public interface IAutoStartManager
{
    Task<AutoStartState> QueryAsync();
    AutoStartState SetEnabled(bool enabled);
    Task<AutoStartChangeResult> ChangeAsync(bool enabled);
}
