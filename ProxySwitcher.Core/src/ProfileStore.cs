using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

/// <summary>Answer of <see cref="ProfileStore.ReadPassword"/>; on failure Message says why, in the window's words.</summary>
public sealed record PasswordReadResult(bool Success, string? Password, string Message);

/// <summary>
/// Proxy profiles and rule sets in <c>profiles.json</c> of the app folder (%LOCALAPPDATA%\ProxySwitcher unless a
/// folder is given). Remembered passwords are kept apart, one DPAPI blob (current Windows user) per profile in
/// <c>passwords\</c>. Export and backup files carry neither usernames nor passwords.
/// </summary>
public sealed class ProfileStore
{
    private const string DefaultProfileName = "Основной прокси";
    private const string DraftProfileName = "Новый профиль";
    private const string DefaultRulesName = "Основные правила";
    private const string ProfileFormat = "ProxySwitcher.Profile";
    private const string BackupFormat = "ProxySwitcher.Backup";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _directory;
    // The window and the auto-connect provider may use one store from different threads.
    private readonly object _gate = new();

    public ProfileStore(string? directory = null) =>
        _directory = UiPreferencesStore.ResolveDirectory(directory);

    private string ProfilesPath => Path.Combine(_directory, "profiles.json");
    private string PasswordsFolder => Path.Combine(_directory, "passwords");
    private string PasswordPath(Guid profileId) => Path.Combine(PasswordsFolder, profileId.ToString("N") + ".bin");

    /// <summary>
    /// Never empty: a first run writes one default profile bound to one rule set. An unreadable file throws
    /// and is left as it is.
    /// </summary>
    public ProfileCollection Load()
    {
        lock (_gate)
        {
            var state = ReadState(out var warning);
            return ToCollection(state, warning);
        }
    }

    public PasswordReadResult ReadPassword(Guid profileId)
    {
        var path = PasswordPath(profileId);
        if (!File.Exists(path))
            return new(false, null, "Сохранённый пароль не найден. Введите пароль и сохраните профиль.");
        if (!OperatingSystem.IsWindows())
            return new(false, null, "Сохранённый пароль недоступен: защита паролей Windows (DPAPI) есть только в Windows. Введите пароль вручную.");
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(profileId), DataProtectionScope.CurrentUser);
            return new(true, Encoding.UTF8.GetString(plain), "");
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return new(false, null, "Не удалось прочитать сохранённый пароль: он повреждён или защищён другим пользователем Windows. Введите пароль и сохраните профиль.");
        }
    }

    /// <summary>
    /// Adds or updates the profile (a new id when it has none) and keeps its rule-set binding. With
    /// <paramref name="rememberPassword"/> the password is stored protected for the current Windows user;
    /// otherwise, or where that protection is unavailable, nothing of it is stored and HasSavedPassword of
    /// the result is false (the window then says the password stays in memory for this run).
    /// </summary>
    public ProxyProfile Save(ProxyProfile profile, string password, bool rememberPassword)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var stored = CheckedProfile(profile);
            stored.Id = profile.Id == Guid.Empty ? Guid.NewGuid() : profile.Id;
            stored.Username = (profile.Username ?? "").Trim();
            var index = state.Profiles.FindIndex(x => x.Id == stored.Id);
            if (!state.RuleProfiles.Any(x => x.Id == stored.RulesProfileId))
                stored.RulesProfileId = index >= 0 ? state.Profiles[index].RulesProfileId : state.RuleProfiles[0].Id;
            if (index >= 0) state.Profiles[index] = stored;
            else state.Profiles.Add(stored);
            WriteState(state);
            // Written after the profile, so a failed profile write leaves the old password untouched.
            if (!(rememberPassword && !string.IsNullOrEmpty(password) && TryProtectPassword(stored.Id, password)))
                DeletePassword(stored.Id);
            return Compose(state, stored);
        }
    }

    public void SetActive(Guid profileId)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            if (!state.Profiles.Any(x => x.Id == profileId))
                throw new UserVisibleException("Профиль не найден. Список профилей обновлён.");
            state.ActiveProfileId = profileId;
            WriteState(state);
        }
    }

    /// <summary>Stores an empty profile under the given name, bound to the active profile's rule set.</summary>
    public ProxyProfile CreateDraft(string name)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var active = state.Profiles.First(x => x.Id == state.ActiveProfileId);
            var draft = CreateProfile(string.IsNullOrWhiteSpace(name) ? DraftProfileName : name.Trim(), active.RulesProfileId);
            state.Profiles.Add(draft);
            WriteState(state);
            return Compose(state, draft);
        }
    }

    /// <summary>Removes the profile and its password; the last profile is replaced by a fresh empty one.</summary>
    public void Delete(Guid profileId)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            if (state.Profiles.RemoveAll(x => x.Id == profileId) == 0) return;
            if (state.Profiles.Count == 0)
                state.Profiles.Add(CreateProfile(DraftProfileName, state.RuleProfiles[0].Id));
            if (state.ActiveProfileId == profileId)
                state.ActiveProfileId = state.Profiles[0].Id;
            WriteState(state);
            DeletePassword(profileId);
        }
    }

    /// <summary>Adds the file's profile and its rule set as new ones (new ids), without username or password.</summary>
    public ProxyProfile ImportFile(string path)
    {
        var file = ReadJsonFile<ProfileFile>(path, "Файл не является профилем ProxySwitcher.");
        if (file?.Format != ProfileFormat || file.Profile is null)
            throw new UserVisibleException("Файл не является профилем ProxySwitcher.");
        lock (_gate)
        {
            var state = ReadState(out _);
            var profile = FromFile(() => CheckedProfile(file.Profile));
            profile.Id = Guid.NewGuid();
            if (file.Rules is null)
                profile.RulesProfileId = state.Profiles.First(x => x.Id == state.ActiveProfileId).RulesProfileId;
            else
            {
                var rules = FromFile(() => CheckedRules(file.Rules));
                rules.Id = profile.RulesProfileId = Guid.NewGuid();
                state.RuleProfiles.Add(rules);
            }
            state.Profiles.Add(profile);
            WriteState(state);
            return Compose(state, profile);
        }
    }

    /// <summary>Writes the profile (server, country, protocol) and its rule set; no username, no password.</summary>
    public void ExportFile(Guid profileId, string path)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var profile = state.Profiles.FirstOrDefault(x => x.Id == profileId)
                ?? throw new UserVisibleException("Профиль не найден. Сохраните его и повторите экспорт.");
            var rules = state.RuleProfiles.First(x => x.Id == profile.RulesProfileId);
            UiPreferencesStore.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(new ProfileFile { Format = ProfileFormat, Profile = CheckedProfile(profile), Rules = rules }, Json));
        }
    }

    /// <summary>Writes every profile (without usernames and passwords) and every rule set.</summary>
    public void ExportBackupFile(string path)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var backup = new StoreState
            {
                Format = BackupFormat,
                ActiveProfileId = state.ActiveProfileId,
                Profiles = state.Profiles.Select(CheckedProfile).ToList(),
                RuleProfiles = state.RuleProfiles,
            };
            UiPreferencesStore.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(backup, Json));
        }
    }

    /// <summary>
    /// Replaces all profiles and rule sets with the backup's. Stored passwords are removed, since the backup
    /// has no credentials to go with them.
    /// </summary>
    public ProfileCollection ImportBackupFile(string path)
    {
        const string notBackup = "Файл не является резервной копией ProxySwitcher.";
        var backup = ReadJsonFile<StoreState>(path, notBackup);
        if (backup?.Format != BackupFormat || backup.Profiles is null || backup.RuleProfiles is null)
            throw new UserVisibleException(notBackup);
        var restored = new StoreState
        {
            ActiveProfileId = backup.ActiveProfileId,
            Profiles = FromFile(() => backup.Profiles.Select(CheckedProfile).ToList()),
            RuleProfiles = FromFile(() => backup.RuleProfiles.Select(CheckedRules).ToList()),
        };
        if (restored.Profiles.DistinctBy(x => x.Id).Count() != restored.Profiles.Count ||
            restored.RuleProfiles.DistinctBy(x => x.Id).Count() != restored.RuleProfiles.Count)
            throw new UserVisibleException("Резервная копия повреждена: повторяются идентификаторы профилей или наборов правил.");
        lock (_gate)
        {
            Repair(restored, out var warning);
            WriteState(restored);
            if (Directory.Exists(PasswordsFolder))
                Directory.Delete(PasswordsFolder, recursive: true);
            return ToCollection(restored, warning);
        }
    }

    /// <summary>Adds or updates a rule set (a new id when it has none), with its lists normalized.</summary>
    public RuleProfile SaveRules(RuleProfile rules)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var stored = CheckedRules(rules);
            var index = state.RuleProfiles.FindIndex(x => x.Id == stored.Id);
            if (index >= 0) state.RuleProfiles[index] = stored;
            else state.RuleProfiles.Add(stored);
            WriteState(state);
            return stored;
        }
    }

    /// <summary>Binds the profile to the rule set and returns the profile with that set's rules.</summary>
    public ProxyProfile SetProfileRules(Guid profileId, Guid rulesProfileId)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var profile = state.Profiles.FirstOrDefault(x => x.Id == profileId)
                ?? throw new UserVisibleException("Профиль не найден. Сохраните его и повторите.");
            if (!state.RuleProfiles.Any(x => x.Id == rulesProfileId))
                throw new UserVisibleException("Набор правил не найден. Сохраните его и повторите.");
            profile.RulesProfileId = rulesProfileId;
            WriteState(state);
            return Compose(state, profile);
        }
    }

    /// <summary>Deletes a rule set that no profile uses; one in use is refused with the profiles' names.</summary>
    public void DeleteRules(Guid rulesProfileId)
    {
        lock (_gate)
        {
            var state = ReadState(out _);
            var users = state.Profiles.Where(x => x.RulesProfileId == rulesProfileId).Select(x => "«" + x.Name + "»").ToList();
            if (users.Count > 0)
                throw new UserVisibleException($"Набор правил связан с прокси {string.Join(", ", users)}, удалить его нельзя. Сначала выберите для этих прокси другой набор.");
            if (state.RuleProfiles.RemoveAll(x => x.Id == rulesProfileId) > 0)
                WriteState(state);
        }
    }

    private StoreState ReadState(out string? warning)
    {
        var state = File.Exists(ProfilesPath)
            ? JsonSerializer.Deserialize<StoreState>(File.ReadAllBytes(ProfilesPath), Json) ?? throw new InvalidDataException("profiles.json is empty.")
            : new StoreState();
        if (Repair(state, out warning))
            WriteState(state);
        return state;
    }

    /// <summary>
    /// Keeps the invariants the window relies on: at least one rule set and one profile, every profile bound
    /// to an existing set, a valid active profile. Answers whether anything changed; the warning tells the
    /// user when a profile had to be rebound. (A first run is the empty state made whole.)
    /// </summary>
    private static bool Repair(StoreState state, out string? warning)
    {
        warning = null;
        var changed = false;
        if (state.RuleProfiles.Count == 0)
        {
            state.RuleProfiles.Add(new RuleProfile { Id = Guid.NewGuid(), Name = DefaultRulesName });
            changed = true;
        }
        if (state.Profiles.Count == 0)
        {
            state.Profiles.Add(CreateProfile(DefaultProfileName, state.RuleProfiles[0].Id));
            changed = true;
        }
        foreach (var profile in state.Profiles.Where(p => !state.RuleProfiles.Any(r => r.Id == p.RulesProfileId)))
        {
            profile.RulesProfileId = state.RuleProfiles[0].Id;
            warning = $"Набор правил профиля «{profile.Name}» не найден; профиль связан с набором «{state.RuleProfiles[0].Name}».";
            changed = true;
        }
        if (!state.Profiles.Any(x => x.Id == state.ActiveProfileId))
        {
            state.ActiveProfileId = state.Profiles[0].Id;
            changed = true;
        }
        return changed;
    }

    private ProfileCollection ToCollection(StoreState state, string? warning) => new()
    {
        Profiles = state.Profiles.Select(x => Compose(state, x)).ToList(),
        RuleProfiles = state.RuleProfiles,
        ActiveProfileId = state.ActiveProfileId,
        Warning = warning,
    };

    /// <summary>Fills Settings with the profile's proxy fields and its rule set's lists, as a connection uses them.</summary>
    private ProxyProfile Compose(StoreState state, ProxyProfile profile)
    {
        var rules = state.RuleProfiles.First(x => x.Id == profile.RulesProfileId).Settings;
        var settings = profile.Settings;
        (settings.ProxyProtocol, settings.ProxyUseTls, settings.ProxyHost, settings.ProxyPort, settings.RouteViaVpn) =
            (profile.Protocol, profile.UseTls, profile.Host, profile.Port, profile.RouteViaVpn);
        (settings.TelegramEnabled, settings.TelegramPath) = (rules.TelegramEnabled, rules.TelegramPath);
        settings.ProxyApplications = [.. rules.ProxyApplications];
        settings.Domains = [.. rules.Domains];
        settings.GuardedPresets = [.. rules.GuardedPresets];
        profile.HasSavedPassword = File.Exists(PasswordPath(profile.Id));
        return profile;
    }

    private static ProxyProfile CreateProfile(string name, Guid rulesProfileId)
    {
        var profile = ProxyProfile.CreateDefault(name);
        profile.RulesProfileId = rulesProfileId;
        return profile;
    }

    /// <summary>
    /// A checked copy of a profile without username and password and without rule lists (those belong to the
    /// rule set). Port 0 and an empty host stand for a profile not yet set up.
    /// </summary>
    private static ProxyProfile CheckedProfile(ProxyProfile profile)
    {
        var name = (profile.Name ?? "").Trim();
        if (name.Length == 0 || name.Any(char.IsControl))
            throw new UserVisibleException("Укажите название профиля без управляющих символов.");
        ProxyProtocolRules.Validate(profile.Protocol, profile.UseTls);
        if (profile.Port is < 0 or > 65535)
            throw new ArgumentException("Порт должен быть от 1 до 65535.");
        return new ProxyProfile
        {
            Id = profile.Id,
            Name = name,
            Host = string.IsNullOrWhiteSpace(profile.Host) ? "" : ConfigBuilder.ValidateProxyHost(profile.Host),
            Port = profile.Port,
            CountryCode = CountryCatalog.Find(profile.CountryCode)?.Code,
            Protocol = profile.Protocol,
            UseTls = profile.UseTls,
            RouteViaVpn = profile.RouteViaVpn,
            RulesProfileId = profile.RulesProfileId,
            Settings = new AppSettings { ProxyAllPc = profile.Settings?.ProxyAllPc == true, SuppressIpv6Dns = profile.Settings?.SuppressIpv6Dns == true },
        };
    }

    /// <summary>A checked copy of a rule set (a new id when it has none) holding only the rule fields.</summary>
    private static RuleProfile CheckedRules(RuleProfile rules)
    {
        var name = (rules.Name ?? "").Trim();
        if (name.Length == 0 || name.Any(char.IsControl))
            throw new UserVisibleException("Укажите название набора правил.");
        var settings = rules.Settings ?? new AppSettings();
        return new RuleProfile
        {
            Id = rules.Id == Guid.Empty ? Guid.NewGuid() : rules.Id,
            Name = name,
            Settings = new AppSettings
            {
                TelegramEnabled = settings.TelegramEnabled,
                TelegramPath = ConfigBuilder.ValidateTelegramPath(settings.TelegramPath ?? ""),
                ProxyApplications = ApplicationRules.NormalizeAll(settings.ProxyApplications ?? []),
                Domains = DomainRules.NormalizeAll(settings.Domains ?? []),
                GuardedPresets = GuardPresetRules.NormalizeAll(settings.GuardedPresets ?? []),
            },
        };
    }

    /// <summary>Turns a bad value in an imported file into a message for the window.</summary>
    private static T FromFile<T>(Func<T> read)
    {
        try { return read(); }
        catch (ArgumentException ex) { throw new UserVisibleException("Файл содержит недопустимые значения: " + ex.Message); }
    }

    private static T? ReadJsonFile<T>(string path, string notOurFile)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json); }
        catch (JsonException) { throw new UserVisibleException(notOurFile); }
    }

    private void WriteState(StoreState state) => UiPreferencesStore.WriteAtomically(ProfilesPath, JsonSerializer.SerializeToUtf8Bytes(state, Json));

    private bool TryProtectPassword(Guid profileId, string password)
    {
        if (!OperatingSystem.IsWindows()) return false;
        byte[] protectedPassword;
        try { protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(profileId), DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return false; }
        UiPreferencesStore.WriteAtomically(PasswordPath(profileId), protectedPassword);
        return true;
    }

    private void DeletePassword(Guid profileId)
    {
        // File.Delete ignores a missing file but not a missing folder.
        if (Directory.Exists(PasswordsFolder)) File.Delete(PasswordPath(profileId));
    }

    // Ties each blob to its profile, so a password file copied to another profile does not open.
    private static byte[] Entropy(Guid profileId) => Encoding.UTF8.GetBytes("ProxySwitcher.Password." + profileId.ToString("N"));

    /// <summary>profiles.json, and with Format set, a backup file.</summary>
    private sealed class StoreState
    {
        public string? Format { get; set; }
        public Guid? ActiveProfileId { get; set; }
        public List<ProxyProfile> Profiles { get; set; } = [];
        public List<RuleProfile> RuleProfiles { get; set; } = [];
    }

    /// <summary>An exported profile with its rule set.</summary>
    private sealed class ProfileFile
    {
        public string? Format { get; set; }
        public ProxyProfile? Profile { get; set; }
        public RuleProfile? Rules { get; set; }
    }
}
