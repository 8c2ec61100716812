namespace ProxySwitcher.Core;

public sealed record AutoStartState(bool Enabled, bool CanChange, string Message)
{
    public static AutoStartState Unavailable(string message) => throw new NotImplementedException();
    public static AutoStartState Known(bool enabled, string message) => throw new NotImplementedException();
}
