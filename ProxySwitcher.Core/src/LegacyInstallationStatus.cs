namespace ProxySwitcher.Core;

/// <summary>
/// IsPresent stays true while any uninstall entry, folder or service of the old installation
/// remains.
/// </summary>
public sealed record LegacyInstallationStatus(bool IsPresent, string Message);
