namespace ProxySwitcher.Core;

/// <summary>
/// Lets auto-connect connect at most once per app launch (per process), even if a window and its
/// coordinator are created again: an attached coordinator claims the launch right before it connects.
/// </summary>
public sealed class AutoConnectLaunchGate
{
    private static int s_claimed;

    /// <summary>Makes <paramref name="coordinator"/> claim this launch before it connects.</summary>
    public void Attach(AutoConnectCoordinator coordinator) => coordinator.LaunchGate = this;

    /// <summary>True for the first caller of this process only.</summary>
    internal bool TryClaim() => Interlocked.Exchange(ref s_claimed, 1) == 0;
}
