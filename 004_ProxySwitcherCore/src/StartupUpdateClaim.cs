namespace ProxySwitcher.Core;

public sealed class StartupUpdateClaim
{
    public StartupUpdateAttempt? Attempt { get; init; }
}
