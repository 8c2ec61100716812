namespace ProxySwitcher.Core;

public sealed class UiPreferencesStore
{
    public UiPreferencesStore(string? directory = null) => throw new NotImplementedException();
    public bool LoadProxyAllPc() => throw new NotImplementedException();
    public void SaveProxyAllPc(bool value) => throw new NotImplementedException();
    public bool? LoadSavedProxyAllPc() => throw new NotImplementedException();
    public bool LoadSuppressIpv6Dns() => throw new NotImplementedException();
    public void SaveSuppressIpv6Dns(bool value) => throw new NotImplementedException();
    public bool? LoadSavedSuppressIpv6Dns() => throw new NotImplementedException();
    public bool LoadStartMinimizedToTray() => throw new NotImplementedException();
    public void SaveStartMinimizedToTray(bool value) => throw new NotImplementedException();
    public bool LoadDarkTheme() => throw new NotImplementedException();
    public void SaveDarkTheme(bool value) => throw new NotImplementedException();
    public WindowCloseBehavior LoadCloseBehavior() => throw new NotImplementedException();
    public void SaveCloseBehavior(WindowCloseBehavior value) => throw new NotImplementedException();
}
