namespace ProxySwitcher.Core;

public enum QueuedUpdateKind
{
    None,
    Ready,
    Expired,
    Corrupt,
    ConfirmationFailed,
}
