namespace ProxySwitcher.Core;

public static class ZipUpdateChannel
{
    public static UpdateConfiguration CreateConfiguration() => throw new NotImplementedException();
}
