namespace ProxySwitcher.Core;

public sealed record StartupPreferences(bool Valid, bool AutoConnectAfterLogon);
