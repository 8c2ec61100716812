namespace ProxySwitcher.Core;

public static class ReleaseChangelog
{
    public static bool HasEntryForVersion(Version version) => throw new NotImplementedException();
    public static Task<bool> FetchAndCacheRemoteAsync() => throw new NotImplementedException();
    public static bool TryResolvePublicVersion(Version version, out string displayVersion) => throw new NotImplementedException();
}
