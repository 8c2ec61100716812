/*
 * Runs the portable update path against a local SignedChannel site. The site serves a signed
 * latest-portable.json and a zip whose release.json and bootstrap.json list its files.
 * PortableUpdateMonitor checks the offer and queues it under pending/<version>.
 * PortableUserUpdateTransaction then inspects, prepares, claims and hands the update off, and
 * StartupUpdateFlow drives those steps through RecordingHost. Each test gets a fresh site folder,
 * root folder and P-256 key, and the root starts with a bootstrap.json for 1.0.0.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public sealed class PortableUpdateTests : IDisposable
{
    /// <summary>
    /// Three small files whose lengths and SHA-256 hashes are computed from this data.
    /// </summary>
    private static readonly (string Path, byte[] Data)[] Files =
        [("app/ProxySwitcher.exe", "gui"u8.ToArray()), ("app/ProxySwitcher.Broker.exe", "broker"u8.ToArray()), ("engine/sing-box.exe", "engine"u8.ToArray())];

    private readonly string _site = Directory.CreateTempSubdirectory("ps-site-").FullName;
    private readonly string _root = Directory.CreateTempSubdirectory("ps-root-").FullName;
    /// <summary>
    /// This key signs every manifest and offer; the configuration receives only its public key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly SignedChannel _server;
    private readonly UpdateConfiguration _configuration;

    public PortableUpdateTests()
    {
        _server = new SignedChannel(_site);
        _configuration = new UpdateConfiguration(new Uri(_server.Url), _key.ExportSubjectPublicKeyInfo());
        // bootstrap.json names the installed version 1.0.0, which makes 1.0.3 an update.
        File.WriteAllBytes(Path.Combine(_root, "bootstrap.json"), Manifest("1.0.0", Files));
    }

    public void Dispose()
    {
        _server.Dispose();
        _key.Dispose();
        Directory.Delete(_site, true);
        Directory.Delete(_root, true);
    }

    private byte[] Sign(object payload) => SignedChannel.Sign(_key, payload);

    private static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// A signed manifest lists each file's path, length and lowercase SHA-256 hex; its launcher
    /// fields are fixed to the hash of "abc".
    /// </summary>
    private byte[] Manifest(string version, IEnumerable<(string Path, byte[] Data)> files) => Sign(new
    {
        version, launcherLength = 3, launcherSha256 = Hex("abc"u8.ToArray()),
        files = files.Select(f => new { path = f.Path, length = f.Data.Length, sha256 = Hex(f.Data) }),
    });

    /// <summary>Offers a package whose release.json lists <paramref name="listed"/> and whose zip holds <paramref name="packed"/>.</summary>
    private void Offer((string Path, byte[] Data)[] listed, (string Path, byte[] Data)[] packed, DateTimeOffset? expires = null)
    {
        // The zip holds the packed files plus release.json and bootstrap.json listing listed.
        // Because the list and the content can differ, the refusal cases can be built from it.
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, data) in packed.Append(("release.json", Manifest("1.0.3", listed))).Append(("bootstrap.json", Manifest("1.0.3", listed))))
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(data);
            }
        }
        var package = memory.ToArray();
        File.WriteAllBytes(Path.Combine(_site, "package.zip"), package);
        // The offer names 1.0.3 with a relative URL, the zip's length and hash, and an expiry that
        // is null unless one is given.
        File.WriteAllBytes(Path.Combine(_site, "latest-portable.json"),
            Sign(new { version = "1.0.3", url = "package.zip", length = package.Length, sha256 = Hex(package), expires }));
    }

    /// <summary>
    /// Runs a check at version 1.0.0, which must find the offer Available, then queues it. The
    /// monitor is returned so the caller can read its status and dispose it.
    /// </summary>
    private async Task<(bool Queued, PortableUpdateMonitor Monitor)> QueueAsync()
    {
        var monitor = new PortableUpdateMonitor(new Version(1, 0, 0), _configuration, _root, null);
        await monitor.CheckAsync();
        Assert.Equal(UpdateStatus.Available, monitor.Observation.Status);
        return (await monitor.QueueAsync(new PortableUserUpdateTransaction(_root, _configuration), CancellationToken.None), monitor);
    }

    private Task<QueuedUpdateInspection> InspectAsync() => new PortableUserUpdateTransaction(_root, _configuration).InspectQueuedUpdateAsync(CancellationToken.None);

    [Fact]
    public async Task Staged_package_is_found_again_after_a_restart_and_inspected_ready()
    {
        Offer(Files, Files);
        var (queued, first) = await QueueAsync();
        Assert.True(queued);
        Assert.Equal(UpdateStatus.ReadyToInstall, first.Observation.Status);
        first.Dispose();

        // A new monitor must rebuild the ready state from the pending folder alone.
        using var restarted = new PortableUpdateMonitor(new Version(1, 0, 0), _configuration, _root, null);
        Assert.True(await restarted.RestoreReadyAsync(CancellationToken.None));
        Assert.Equal((UpdateStatus.ReadyToInstall, new Version(1, 0, 3)), (restarted.Observation.Status, restarted.Observation.AvailableVersion));
        var inspection = await InspectAsync();
        Assert.Equal((QueuedUpdateKind.Ready, new Version(1, 0, 3)), (inspection.Kind, inspection.Version));
        // Staged files sit under pending/1.0.3 at their listed paths.
        Assert.Equal("engine", File.ReadAllText(Path.Combine(_root, "pending", "1.0.3", "engine", "sing-box.exe")));
    }

    [Fact]
    public async Task Package_with_a_missing_file_a_wrong_hash_or_a_path_outside_its_folder_is_refused()
    {
        // This path climbs two levels out of the package folder.
        var outside = ("../../outside.exe", "evil"u8.ToArray());
        (string, (string, byte[])[], (string, byte[])[])[] cases =
        [
            ("missing", Files, Files[..2]),
            ("wrong hash", Files, [.. Files[..2], ("engine/sing-box.exe", "other!"u8.ToArray())]),
            ("listed outside", [.. Files, outside], [.. Files, outside]),
        ];
        foreach (var (name, listed, packed) in cases)
        {
            Offer(listed, packed);
            var (queued, monitor) = await QueueAsync();
            using (monitor)
            {
                Assert.False(queued, name);
                Assert.Equal(UpdateStatus.Failed, monitor.Observation.Status);
            }
            Assert.Equal(QueuedUpdateKind.None, (await InspectAsync()).Kind);
            // The escaping file must appear neither in the root nor in its parent.
            Assert.False(File.Exists(Path.Combine(_root, "outside.exe")) || File.Exists(Path.Combine(_root, "..", "outside.exe")), name);
        }

        // Only listed files are unpacked; one altered after staging fails the re-check.
        Offer(Files, [.. Files, outside]);
        Assert.True((await QueueAsync()).Queued);
        Assert.False(File.Exists(Path.Combine(_root, "..", "outside.exe")));
        // Changing a staged file after queuing makes PrepareQueuedReleaseAsync throw, because
        // preparation hashes the files again.
        File.WriteAllText(Path.Combine(_root, "pending", "1.0.3", "app", "ProxySwitcher.exe"), "GUI");
        var transaction = new PortableUserUpdateTransaction(_root, _configuration);
        var inspection = await transaction.InspectQueuedUpdateAsync(CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => transaction.PrepareQueuedReleaseAsync(inspection, new Progress<ZipPreparationProgress>(), CancellationToken.None, true));
    }

    [Fact]
    public async Task Offer_past_its_expiry_is_expired()
    {
        // The offer expires 2 seconds out; it is queued in time, then the test waits until 100 ms
        // past expiry.
        var expires = DateTimeOffset.UtcNow.AddSeconds(2);
        Offer(Files, Files, expires);
        Assert.True((await QueueAsync()).Queued);
        await Task.Delay(expires - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(100));
        Assert.Equal(QueuedUpdateKind.Expired, (await InspectAsync()).Kind);
    }

    [Fact]
    public async Task Startup_flow_completes_with_nothing_queued_hands_off_a_ready_update_and_needs_explicit_retry_after_an_unconfirmed_attempt()
    {
        // With nothing queued, the flow only inspects and creates no pending folder.
        var host = new RecordingHost(new PortableUserUpdateTransaction(_root, _configuration), _root);
        Assert.Equal(StartupUpdateDisposition.Complete, await StartupUpdateFlow.RunAsync(host, false, CancellationToken.None));
        Assert.Equal(["inspect"], host.Calls);
        Assert.False(Directory.Exists(Path.Combine(_root, "pending")));

        Offer(Files, Files);
        Assert.True((await QueueAsync()).Queued);
        string[] all = ["inspect", "prepare", "open", "claim", "stop", "arm", "handoff", "close"];
        // The broker refuses to stop: the opened status is aborted; the attempt stays recorded.
        (bool Explicit, bool Stops, StartupUpdateDisposition Result, string[] Calls, StartupUpdatePhase Last)[] runs =
        [
            (false, false, StartupUpdateDisposition.RequiresExplicitRetry, ["inspect", "prepare", "open", "claim", "stop", "abort"], StartupUpdatePhase.Failed),
            (false, true, StartupUpdateDisposition.RequiresExplicitRetry, ["inspect"], StartupUpdatePhase.ConfirmationFailed),
            (true, true, StartupUpdateDisposition.HandedOff, all, StartupUpdatePhase.Accepted),
        ];
        foreach (var run in runs)
        {
            host.Calls.Clear();
            host.Phases.Clear();
            host.Stops = run.Stops;
            Assert.Equal(run.Result, await StartupUpdateFlow.RunAsync(host, run.Explicit, CancellationToken.None));
            Assert.Equal(run.Calls, host.Calls);
            Assert.Equal(run.Last, host.Phases[^1]);
        }
        // Phases is cleared before each run, so this checks the explicit run's phase order.
        Assert.Equal([StartupUpdatePhase.Checking, StartupUpdatePhase.Queued, StartupUpdatePhase.Launching, StartupUpdatePhase.RecordingAttempt,
            StartupUpdatePhase.Waiting, StartupUpdatePhase.Installing, StartupUpdatePhase.Accepted], host.Phases.Distinct());
        Assert.True(File.Exists(Path.Combine(_root, "pending", "handoff.json")));
        Assert.Contains("armed", File.ReadAllText(Path.Combine(_root, "pending", "status.json")));

        // The launcher installed it (bootstrap.json names 1.0.3): the attempt is confirmed and nothing is queued.
        File.WriteAllBytes(Path.Combine(_root, "bootstrap.json"), Manifest("1.0.3", Files));
        Assert.Equal(QueuedUpdateKind.None, (await InspectAsync()).Kind);
    }

    /// <summary>
    /// Forwards each step to the real transaction and status session and records its name. _status
    /// is set by OpenStatusAsync, so ArmStatusAsync and AbortStatusAsync need it to run first.
    /// </summary>
    private sealed class RecordingHost(PortableUserUpdateTransaction transaction, string root) : IStartupUpdateHost
    {
        private UpdateStatusSession? _status;
        public List<string> Calls { get; } = [];
        public List<StartupUpdatePhase> Phases { get; } = [];
        public bool Stops { get; set; }

        public Task<QueuedUpdateInspection> InspectAsync(CancellationToken token) { Calls.Add("inspect"); return transaction.InspectQueuedUpdateAsync(token); }
        public Task PrepareAsync(QueuedUpdateInspection inspection, IProgress<ZipPreparationProgress> progress, CancellationToken token) { Calls.Add("prepare"); return transaction.PrepareQueuedReleaseAsync(inspection, progress, token, true); }
        public async Task OpenStatusAsync(QueuedUpdateInspection inspection, CancellationToken token) { Calls.Add("open"); _status = await UpdateStatusSession.OpenAsync(root, inspection, token); }
        public Task<StartupUpdateClaim> ClaimAsync(QueuedUpdateInspection inspection, bool explicitRetry, CancellationToken token) { Calls.Add("claim"); return transaction.ClaimStartupUpdateAsync(inspection, explicitRetry, token); }
        /// <summary>
        /// Stops decides whether stopping the broker succeeds.
        /// </summary>
        public Task<bool> StopComponentAsync(CancellationToken token) { Calls.Add("stop"); return Task.FromResult(Stops); }
        public Task ArmStatusAsync(StartupUpdateAttempt attempt, CancellationToken token) { Calls.Add("arm"); return _status!.ArmAsync(root, attempt, token); }
        public Task HandoffAsync(CancellationToken token) { Calls.Add("handoff"); return transaction.RequestHandoffAsync(token); }
        public Task AbortStatusAsync(CancellationToken token) { Calls.Add("abort"); return _status!.AbortAsync(token); }
        public void Observe(StartupUpdateState state) => Phases.Add(state.Phase);
        public void CloseForHandoff() => Calls.Add("close");
    }
}
