namespace ProxySwitcher.Core;

/// <summary>An attempt to install a queued update, recorded in the pending folder before any component is touched.</summary>
public sealed class StartupUpdateAttempt
{
    public Guid Id { get; init; }
    public Version? Version { get; init; }
}
