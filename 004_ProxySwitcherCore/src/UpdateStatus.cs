namespace ProxySwitcher.Core;

public enum UpdateStatus
{
    Idle,
    Available,
    ReadyToInstall,
    Failed,
}
