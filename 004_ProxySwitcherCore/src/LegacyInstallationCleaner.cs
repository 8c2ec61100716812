namespace ProxySwitcher.Core;

public static class LegacyInstallationCleaner
{
    public static string ConfirmationMessage => throw new NotImplementedException();
    public static LegacyInstallationStatus Detect() => throw new NotImplementedException();
    public static LegacyCleanupResult Remove() => throw new NotImplementedException();
}
