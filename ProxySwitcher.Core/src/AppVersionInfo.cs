using System.Reflection;

namespace ProxySwitcher.Core;

public static class AppVersionInfo
{
    /// <summary>The running application's version in the channel's three-part form (1.0.2 for the app).</summary>
    public static Version CurrentChannelVersion => ToChannelVersion(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>Three parts, as shown to the user and used on the channel: "1.0.2".</summary>
    public static string FormatForDisplay(Version version) => ToChannelVersion(version).ToString(3);

    /// <summary>Drops the revision, so 1.0.2.0 (an assembly version) and 1.0.2 (a channel version) compare equal.</summary>
    internal static Version ToChannelVersion(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
