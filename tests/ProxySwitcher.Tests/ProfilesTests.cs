using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public sealed class ProfilesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ps-profiles-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static ProxyProfile Edited(ProxyProfile loaded, string host, string user) => new()
    {
        Id = loaded.Id, Name = "Мой прокси", Host = host, Port = 8443, Username = user, CountryCode = "de",
        Protocol = ProxyProtocol.Https, UseTls = true, Settings = new AppSettings { ProxyHost = host, ProxyPort = 8443 },
        RulesProfileId = loaded.RulesProfileId,
    };

    [Fact]
    public void SavedProfileBoundToRulesLoadsAgainAsActive()
    {
        var store = new ProfileStore(_dir);
        var first = store.Load();
        Assert.Single(first.Profiles);
        Assert.Equal(first.RuleProfiles.Single().Id, first.Profiles[0].RulesProfileId);

        var saved = store.Save(Edited(first.Profiles[0], "proxy.example.net", "user"), "secret", rememberPassword: false);
        Assert.False(saved.HasSavedPassword);
        var rules = store.SaveRules(new RuleProfile { Name = "Сайты", Settings = new AppSettings { Domains = ["https://Example.COM/x"], ProxyApplications = ["app.exe"] } });
        var draft = store.CreateDraft("Новый профиль");
        store.SetProfileRules(saved.Id, rules.Id);
        store.SetActive(saved.Id);

        var reloaded = new ProfileStore(_dir).Load();
        Assert.Equal(saved.Id, reloaded.ActiveProfileId);
        Assert.Equal(2, reloaded.Profiles.Count);
        Assert.Equal(2, reloaded.RuleProfiles.Count);
        var profile = reloaded.Profiles.Single(x => x.Id == saved.Id);
        Assert.Equal(("proxy.example.net", 8443, "user", "DE"), (profile.Host, profile.Port, profile.Username, profile.CountryCode));
        // The connection reads the bound set's lists through the profile's Settings.
        Assert.Equal(rules.Id, profile.RulesProfileId);
        Assert.Equal(["example.com"], profile.Settings.Domains);
        Assert.Equal(["app.exe"], profile.Settings.ProxyApplications);
        Assert.Equal("proxy.example.net", profile.Settings.ProxyHost);
        Assert.Equal(first.Profiles[0].RulesProfileId, reloaded.Profiles.Single(x => x.Id == draft.Id).RulesProfileId);
        Assert.False(store.ReadPassword(saved.Id).Success);

        // Remembering needs DPAPI: on Windows the password is kept; elsewhere the profile still saves without it.
        var remembered = store.Save(profile, "secret", rememberPassword: true);
        Assert.Equal(OperatingSystem.IsWindows(), remembered.HasSavedPassword);
        var read = store.ReadPassword(saved.Id);
        Assert.Equal(OperatingSystem.IsWindows(), read.Success);
        if (!read.Success) Assert.NotEmpty(read.Message);
        Assert.Equal("Мой прокси", new ProfileStore(_dir).Load().Profiles.Single(x => x.Id == saved.Id).Name);
    }

    [Fact]
    public void RuleSetInUseCannotBeDeletedAndLastProfileIsReplaced()
    {
        var store = new ProfileStore(_dir);
        var loaded = store.Load();
        var used = loaded.RuleProfiles.Single();
        var error = Assert.Throws<UserVisibleException>(() => store.DeleteRules(used.Id));
        Assert.Contains(loaded.Profiles[0].Name, error.Message);

        var spare = store.SaveRules(new RuleProfile { Name = "Новые правила" });
        store.DeleteRules(spare.Id);
        Assert.Single(store.Load().RuleProfiles);

        store.Delete(loaded.Profiles[0].Id);
        var after = store.Load();
        var fresh = Assert.Single(after.Profiles);
        Assert.NotEqual(loaded.Profiles[0].Id, fresh.Id);
        Assert.Equal("", fresh.Host);
        Assert.Equal(fresh.Id, after.ActiveProfileId);
    }

    [Fact]
    public void ExportImportAndBackupCarryNoCredentials()
    {
        var store = new ProfileStore(_dir);
        var loaded = store.Load();
        store.SaveRules(new RuleProfile { Id = loaded.RuleProfiles[0].Id, Name = "Правила", Settings = new AppSettings { Domains = ["claude.ai"] } });
        var saved = store.Save(Edited(loaded.Profiles[0], "proxy.example.net", "someuser"), "s3cret-pass", rememberPassword: false);

        var exported = Path.Combine(_dir, "profile.json");
        store.ExportFile(saved.Id, exported);
        var text = File.ReadAllText(exported);
        Assert.DoesNotContain("someuser", text);
        Assert.DoesNotContain("s3cret-pass", text);

        var imported = store.ImportFile(exported);
        Assert.NotEqual(saved.Id, imported.Id);
        Assert.NotEqual(saved.RulesProfileId, imported.RulesProfileId);
        Assert.Equal(("proxy.example.net", ""), (imported.Host, imported.Username));
        Assert.Equal(["claude.ai"], imported.Settings.Domains);
        Assert.Equal(2, store.Load().Profiles.Count);

        var backup = Path.Combine(_dir, "backup.json");
        store.ExportBackupFile(backup);
        Assert.DoesNotContain("someuser", File.ReadAllText(backup));
        store.Delete(imported.Id);
        store.DeleteRules(imported.RulesProfileId);

        var restored = store.ImportBackupFile(backup);
        Assert.Equal(2, restored.Profiles.Count);
        Assert.Equal(2, restored.RuleProfiles.Count);
        var again = store.Load();
        Assert.Contains(again.Profiles, x => x.Id == imported.Id && x.Settings.Domains.SequenceEqual(["claude.ai"]));
        Assert.All(again.Profiles, x => Assert.Equal("", x.Username));

        Assert.Throws<UserVisibleException>(() => store.ImportFile(backup));
        File.WriteAllText(exported, "not json");
        Assert.Throws<UserVisibleException>(() => store.ImportBackupFile(exported));
    }
}
