namespace ProxySwitcher.Core;

public sealed record SavedConnectionSnapshot(ProxyProfile Profile, AppSettings Settings, string Username, string Password);

public sealed class SavedConnectionProvider
{
    public SavedConnectionProvider(Func<ProfileCollection> load, Func<Guid, PasswordReadResult> readPassword, Func<bool?> loadSavedProxyAllPc, Func<bool?> loadSavedSuppressIpv6Dns) => throw new NotImplementedException();
}
