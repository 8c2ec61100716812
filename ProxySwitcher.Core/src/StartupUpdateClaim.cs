namespace ProxySwitcher.Core;

/// <summary>The result of <see cref="PortableUserUpdateTransaction.ClaimStartupUpdateAsync"/>.</summary>
public sealed class StartupUpdateClaim
{
    /// <summary>The recorded attempt; null when the claim was refused because an earlier attempt never confirmed.</summary>
    public StartupUpdateAttempt? Attempt { get; init; }
}
