namespace ProxySwitcher.Core;

public sealed class StartupPreferencesStore
{
    public StartupPreferencesStore(string? directory = null) => throw new NotImplementedException();
    public StartupPreferences Load() => throw new NotImplementedException();
    public void Save(bool autoConnectAfterLogon) => throw new NotImplementedException();
}
