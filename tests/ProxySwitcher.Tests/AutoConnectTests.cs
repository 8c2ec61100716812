using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public class AutoConnectTests
{
    private sealed class Network(bool up) : INetworkAvailability
    {
        public bool IsAvailable => up;
    }

    private static SavedConnectionProvider Provider(bool passwordSaved)
    {
        var rules = new RuleProfile { Id = Guid.NewGuid(), Settings = new AppSettings { Domains = ["example.org"] } };
        var profile = new ProxyProfile
        {
            Id = Guid.NewGuid(), Name = "Work", Host = "proxy.example", Port = 8443, Username = "alice",
            HasSavedPassword = passwordSaved, RulesProfileId = rules.Id,
            Settings = new AppSettings { Domains = ["stale.example"] },
        };
        var collection = new ProfileCollection { Profiles = [new ProxyProfile { Id = Guid.NewGuid() }, profile], RuleProfiles = [rules], ActiveProfileId = profile.Id };
        return new SavedConnectionProvider(() => collection,
            id => id == profile.Id && passwordSaved ? new PasswordReadResult(true, "s3cret", "") : new PasswordReadResult(false, null, "Пароль не прочитан."),
            () => true, () => null);
    }

    [Fact]
    public async Task Coordinator_ConnectsOnceWithTheSavedSnapshotOnlyWhenEverythingAllows()
    {
        // (name, opted in, network, predicate, password saved, cancel during the wait, expect connect)
        var cases = new (string Name, bool OptedIn, bool Network, bool CanStart, bool Password, bool Cancel, bool Connects)[]
        {
            ("opted in", true, true, true, true, false, true),
            ("opted out", false, true, true, true, false, false),
            ("no network", true, false, true, true, false, false),
            ("predicate fails", true, true, false, true, false, false),
            ("password not remembered", true, true, true, false, false, false),
            ("cancelled", true, true, true, true, true, false),
        };
        foreach (var c in cases)
        {
            var connected = new List<SavedConnectionSnapshot>();
            var steps = new List<string>();
            var ready = new TaskCompletionSource();
            using var coordinator = new AutoConnectCoordinator(Provider(c.Password), new Network(c.Network),
                (snapshot, _) => { connected.Add(snapshot); return Task.CompletedTask; }, () => c.CanStart);
            coordinator.Changed += steps.Add;
            Task run = coordinator.RunStartupAsync(c.OptedIn, token => ready.Task.WaitAsync(token));
            if (c.Cancel) coordinator.Cancel();
            ready.TrySetResult();
            await (c.Cancel ? coordinator.CancelAndWaitAsync() : run);
            await coordinator.RunStartupAsync(c.OptedIn, _ => Task.CompletedTask);

            Assert.True(connected.Count == (c.Connects ? 1 : 0), c.Name);
            Assert.True(steps.Count > 0, c.Name);
            if (c.Name == "password not remembered") Assert.Contains("Пароль профиля «Work» не сохранён", steps[^1]);
            if (!c.Connects) continue;
            SavedConnectionSnapshot s = connected[0];
            Assert.Equal(("Work", "alice", "s3cret"), (s.Profile.Name, s.Username, s.Password));
            Assert.Equal(("proxy.example", 8443), (s.Settings.ProxyHost, s.Settings.ProxyPort));
            // Rules come from the bound set; a routing option never saved falls back to off.
            Assert.Equal(["example.org"], s.Settings.Domains);
            Assert.True(s.Settings.ProxyAllPc);
            Assert.False(s.Settings.SuppressIpv6Dns);
        }
    }

    [Fact]
    public async Task LaunchGate_LetsOnlyOneCoordinatorConnectPerLaunch()
    {
        int connects = 0;
        for (int window = 0; window < 2; window++)
        {
            using var coordinator = new AutoConnectCoordinator(Provider(true), new Network(true),
                (_, _) => { connects++; return Task.CompletedTask; }, () => true);
            new AutoConnectLaunchGate().Attach(coordinator);
            await coordinator.RunStartupAsync(true, _ => Task.CompletedTask);
        }
        Assert.Equal(1, connects);
    }
}
