namespace ProxySwitcher.Core;

/// <summary>The channel configuration read from update-channel.json beside the executable.</summary>
public sealed record UpdateConfiguration(Uri Address, byte[] PublicKey);

public static class UpdateChannel
{
    public static UpdateConfiguration CreateConfiguration() => throw new NotImplementedException();
}
