namespace ProxySwitcher.Core;

public static class AppVersionInfo
{
    public static Version CurrentChannelVersion => throw new NotImplementedException();
    public static string FormatForDisplay(Version version) => throw new NotImplementedException();
}
