namespace ProxySwitcher.Core;

public sealed class StartupUpdateAttempt
{
    public Guid Id { get; init; }
    public Version? Version { get; init; }
}
