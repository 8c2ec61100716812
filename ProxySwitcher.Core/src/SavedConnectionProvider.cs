namespace ProxySwitcher.Core;

/// <summary>What auto-connect connects with: the saved profile, its composed settings and its credentials.</summary>
public sealed record SavedConnectionSnapshot(ProxyProfile Profile, AppSettings Settings, string Username, string Password);

/// <summary>
/// Builds the connection from saved data only (never from unsaved window edits): the active profile,
/// the rule set bound to it, its remembered password and the saved routing options.
/// </summary>
public sealed class SavedConnectionProvider
{
    private readonly Func<ProfileCollection> _load;
    private readonly Func<Guid, PasswordReadResult> _readPassword;
    private readonly Func<bool?> _loadSavedProxyAllPc;
    private readonly Func<bool?> _loadSavedSuppressIpv6Dns;

    public SavedConnectionProvider(Func<ProfileCollection> load, Func<Guid, PasswordReadResult> readPassword, Func<bool?> loadSavedProxyAllPc, Func<bool?> loadSavedSuppressIpv6Dns)
    {
        _load = load;
        _readPassword = readPassword;
        _loadSavedProxyAllPc = loadSavedProxyAllPc;
        _loadSavedSuppressIpv6Dns = loadSavedSuppressIpv6Dns;
    }

    /// <summary>
    /// The saved connection, or null with <paramref name="reason"/> (a text for the System page)
    /// when it can't be used: no profile, no host, or a needed password that isn't remembered or readable.
    /// </summary>
    public SavedConnectionSnapshot? TryLoad(out string reason)
    {
        ProfileCollection collection = _load();
        // The window opens the active profile, else the first one; auto-connect uses the same.
        ProxyProfile? profile = collection.Profiles.FirstOrDefault(p => p.Id == collection.ActiveProfileId)
            ?? collection.Profiles.FirstOrDefault();
        if (profile is null)
        {
            reason = "Нет сохранённого профиля.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(profile.Host) || profile.Port is < 1 or > 65535)
        {
            reason = $"В профиле «{profile.Name}» не указаны сервер и порт прокси.";
            return null;
        }
        string username = profile.Username.Trim();
        string password = "";
        // As on a manual connect: SOCKS4 sends a User ID without a password; otherwise a username needs one.
        if (profile.Protocol != ProxyProtocol.Socks4 && username.Length > 0)
        {
            if (!profile.HasSavedPassword)
            {
                reason = $"Пароль профиля «{profile.Name}» не сохранён. Подключитесь вручную.";
                return null;
            }
            PasswordReadResult read = _readPassword(profile.Id);
            if (!read.Success || string.IsNullOrEmpty(read.Password))
            {
                reason = read.Success ? $"Сохранённый пароль профиля «{profile.Name}» пуст. Подключитесь вручную." : read.Message;
                return null;
            }
            password = read.Password;
        }
        // Rules from the bound set (the profile's own copy if the set is gone), proxy fields from
        // the profile, routing options as saved (never saved: off, as the window's defaults).
        AppSettings rules = collection.RuleProfiles.FirstOrDefault(r => r.Id == profile.RulesProfileId)?.Settings ?? profile.Settings;
        var settings = new AppSettings
        {
            ProxyProtocol = profile.Protocol,
            ProxyUseTls = profile.UseTls,
            ProxyHost = profile.Host,
            ProxyPort = profile.Port,
            RouteViaVpn = profile.RouteViaVpn,
            TelegramEnabled = rules.TelegramEnabled,
            TelegramPath = rules.TelegramPath,
            ProxyApplications = rules.ProxyApplications.ToList(),
            Domains = rules.Domains.ToList(),
            GuardedPresets = rules.GuardedPresets.ToList(),
            ProxyAllPc = _loadSavedProxyAllPc() ?? false,
            SuppressIpv6Dns = _loadSavedSuppressIpv6Dns() ?? false,
        };
        reason = "";
        return new SavedConnectionSnapshot(profile, settings, username, password);
    }
}
