namespace ProxySwitcher.Core;

public enum QueuedUpdateKind
{
    /// <summary>Nothing is staged (or the staged release is already installed).</summary>
    None,
    /// <summary>A complete staged release whose offer is still valid.</summary>
    Ready,
    /// <summary>The staged release's offer is past its expiry.</summary>
    Expired,
    /// <summary>The staged release is incomplete, altered or not signed with the channel's key.</summary>
    Corrupt,
    /// <summary>A complete staged release with a recorded attempt that never confirmed (the launcher did not install it).</summary>
    ConfirmationFailed,
}
