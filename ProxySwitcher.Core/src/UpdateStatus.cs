namespace ProxySwitcher.Core;

public enum UpdateStatus
{
    /// <summary>No check has finished yet.</summary>
    Idle,
    Available,
    ReadyToInstall,
    Failed,
    /// <summary>The last check found no newer release.</summary>
    UpToDate,
}
