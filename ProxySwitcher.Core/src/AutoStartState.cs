namespace ProxySwitcher.Core;

/// <summary>An autostart state for the System page; <see cref="CanChange"/> false locks the checkbox.</summary>
public sealed record AutoStartState(bool Enabled, bool CanChange, string Message)
{
    public static AutoStartState Unavailable(string message) => new(false, false, message);
    public static AutoStartState Known(bool enabled, string message) => new(enabled, true, message);
}
