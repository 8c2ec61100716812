namespace ProxySwitcher.Core;

/// <summary>The portable (zip) channel shares the regular channel's configuration file and key.</summary>
public static class ZipUpdateChannel
{
    public static UpdateConfiguration CreateConfiguration() => UpdateChannel.CreateConfiguration();
}
