namespace ProxySwitcher.Core;

/// <summary>
/// SystemRestartRequired is set when a service or files can only go after a Windows restart.
/// </summary>
public sealed record LegacyCleanupResult(LegacyInstallationStatus Status, bool SystemRestartRequired);
