namespace ProxySwitcher.Core;

/// <summary>The startup settings as read; <see cref="Valid"/> is false when the file exists but can't be read.</summary>
public sealed record StartupPreferences(bool Valid, bool AutoConnectAfterLogon);
