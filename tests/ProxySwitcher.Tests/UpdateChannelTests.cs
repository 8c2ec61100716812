using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public sealed class UpdateChannelTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own folder and server, so the tests share no files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ps-update-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly SignedChannel _server;

    public UpdateChannelTests() => _server = new SignedChannel(_dir);

    public void Dispose()
    {
        _server.Dispose();
        _key.Dispose();
        Directory.Delete(_dir, true);
    }

    private UpdateConfiguration WriteConfiguration()
    {
        // The configuration file sits in the same folder the channel serves.
        File.WriteAllText(Path.Combine(_dir, "update-channel.json"),
            JsonSerializer.Serialize(new { address = _server.Url, publicKey = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) }));
        return UpdateChannel.CreateConfiguration(_dir);
    }

    private static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    [Fact]
    public void Configuration_is_read_beside_the_executable_and_refused_when_missing_or_invalid()
    {
        // No configuration file has been written yet, so this covers the missing case.
        Assert.Throws<InvalidDataException>(() => UpdateChannel.CreateConfiguration(_dir));
        var configuration = WriteConfiguration();
        Assert.Equal(_server.Url, configuration.Address.AbsoluteUri);

        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var goodKey = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
        // Refused in turn: a non-HTTP scheme, a P-384 key where the channel key is P-256, a key
        // that is not base64, and a relative address.
        foreach (var (address, key) in new[] { ("ftp://127.0.0.1/", goodKey), (_server.Url, Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo())), (_server.Url, "not base64"), ("channel/", goodKey) })
        {
            File.WriteAllText(Path.Combine(_dir, "update-channel.json"), JsonSerializer.Serialize(new { address, publicKey = key }));
            Assert.Throws<InvalidDataException>(() => UpdateChannel.CreateConfiguration(_dir));
        }
    }

    [Fact]
    public async Task Check_offers_only_a_newer_release_signed_with_the_channel_key()
    {
        var configuration = WriteConfiguration();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Length 1 and the hash of the single byte 1; these cases only check, they never download.
        var offer = new { version = "1.0.3", url = "setup.exe", length = 1, sha256 = Hex([1]) };
        var cases = new (byte[]? Document, UpdateStatus Status, UpdateFailureCode Code, int? Http)[]
        {
            (SignedChannel.Sign(_key, offer), UpdateStatus.Available, UpdateFailureCode.None, null),
            (SignedChannel.Sign(_key, offer with { version = "1.0.2" }), UpdateStatus.UpToDate, UpdateFailureCode.None, null),
            (SignedChannel.Sign(other, offer), UpdateStatus.Failed, UpdateFailureCode.InvalidSignature, null),
            (SignedChannel.Sign(_key, offer, b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("1.0.3", "9.0.3"))), UpdateStatus.Failed, UpdateFailureCode.InvalidSignature, null),
            (SignedChannel.Sign(_key, new { version = "1.0.3", url = "setup.exe", length = 1, sha256 = "ABC" }), UpdateStatus.Failed, UpdateFailureCode.InvalidOffer, null),
            (SignedChannel.Sign(_key, new { offer.version, offer.url, offer.length, offer.sha256, expires = DateTimeOffset.UtcNow.AddDays(-1) }), UpdateStatus.Failed, UpdateFailureCode.OfferExpired, null),
            (null, UpdateStatus.Failed, UpdateFailureCode.HttpError, 404),
        };
        foreach (var (document, status, code, http) in cases)
        {
            // Removed before each case, so the case without a document is served 404.
            File.Delete(Path.Combine(_dir, "latest.json"));
            if (document is not null) File.WriteAllBytes(Path.Combine(_dir, "latest.json"), document);
            using var monitor = new UpdateMonitor(new Version(1, 0, 2, 0), configuration);
            await monitor.CheckAsync();
            var observation = monitor.Observation;
            Assert.Equal((status, code, http), (observation.Status, observation.FailureCode, observation.HttpStatus));
            Assert.Equal(status == UpdateStatus.Available ? new Version(1, 0, 3) : null, observation.AvailableVersion);
            Assert.False(monitor.IsBusy);
            // Expected suffix: empty when nothing failed, " (код: X)" for a failure, and ", HTTP
            // n" added when an HTTP status is known.
            Assert.Equal(http is null ? (code == UpdateFailureCode.None ? "" : $" (код: {code})") : $" (код: {code}, HTTP {http})",
                UpdateDiagnosticSnapshot.From(observation).DisplaySuffix);
        }
    }

    [Fact]
    public async Task Download_is_ready_only_when_length_and_hash_match_the_offer()
    {
        var configuration = WriteConfiguration();
        var installer = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(_dir, "setup.exe"), installer);
        var cacheDir = Path.Combine(_dir, "cache");
        var cache = new UpdatePackageCache(cacheDir);
        // A length one byte over or one byte under both count as a size mismatch; the right length
        // with a wrong hash is a hash mismatch.
        foreach (var (length, sha256, code) in new[]
        {
            (installer.Length + 1L, Hex(installer), UpdateFailureCode.SizeMismatch),
            (installer.Length - 1L, Hex(installer), UpdateFailureCode.SizeMismatch),
            (installer.Length, Hex([1]), UpdateFailureCode.HashMismatch),
            (installer.Length, Hex(installer), UpdateFailureCode.None),
        })
        {
            File.WriteAllBytes(Path.Combine(_dir, "latest.json"), SignedChannel.Sign(_key, new { version = "1.0.3", url = "setup.exe", length, sha256 }));
            using var monitor = new UpdateMonitor(new Version(1, 0, 2), configuration);
            var stages = new List<UpdateStage>();
            monitor.Changed += () => stages.Add(monitor.Observation.Stage);
            await monitor.CheckAsync();
            using var package = await monitor.DownloadAsync(cache, CancellationToken.None);
            var observation = monitor.Observation;
            Assert.Equal(code, observation.FailureCode);
            Assert.Contains(UpdateStage.Downloading, stages);
            if (code != UpdateFailureCode.None)
            {
                Assert.Null(package);
                Assert.Equal(UpdateStatus.Failed, observation.Status);
                // A failed download leaves nothing in the cache.
                Assert.Empty(Directory.GetFiles(cacheDir));
                continue;
            }
            Assert.NotNull(package);
            Assert.Equal((UpdateStatus.ReadyToInstall, UpdateStage.ReadyToInstall, 100), (observation.Status, observation.Stage, observation.DownloadPercent));
            Assert.Contains(UpdateStage.Verifying, stages);
            var file = Assert.Single(Directory.GetFiles(cacheDir));
            Assert.Equal(installer, File.ReadAllBytes(file));
            // Once released, the file is no longer the checked one, so it is not launched.
            package.Dispose();
            Assert.False(package.LaunchInstallerForCurrentProcess());
        }
    }

    [Fact]
    public void Installed_release_manifest_is_verified_into_its_offer_and_refused_when_tampered()
    {
        var configuration = WriteConfiguration();
        var launcher = Hex([7]);
        // Every manifest is identical except for the single file's path.
        object Release(string path) => new { version = "1.0.2", launcherLength = 411136, launcherSha256 = launcher, files = new[] { new { path, length = 5, sha256 = Hex([5]) } } };
        var offer = ZipReleaseManifest.VerifyInstalled(SignedChannel.Sign(_key, Release("app/ProxySwitcher.exe")), configuration);
        Assert.Equal(("1.0.2", 411136L, launcher), (offer.Version.ToString(3), offer.LauncherLength, offer.LauncherSha256));
        Assert.Equal(new ZipReleaseFile("app/ProxySwitcher.exe", 5, Hex([5])), Assert.Single(offer.Files));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<CryptographicException>(() => ZipReleaseManifest.VerifyInstalled(SignedChannel.Sign(other, Release("app/ProxySwitcher.exe")), configuration));
        Assert.Throws<CryptographicException>(() => ZipReleaseManifest.VerifyInstalled(
            SignedChannel.Sign(_key, Release("app/ProxySwitcher.exe"), b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("411136", "411137"))), configuration));
        // Each is refused: a parent segment, an absolute path, a backslash, a drive, and an empty
        // segment.
        foreach (var path in new[] { "../app/ProxySwitcher.exe", "/app/x.exe", @"app\x.exe", "C:/x.exe", "app//x.exe" })
            Assert.Throws<InvalidDataException>(() => ZipReleaseManifest.VerifyInstalled(SignedChannel.Sign(_key, Release(path)), configuration));
        // An unsigned document is refused as invalid data rather than as a bad signature.
        Assert.Throws<InvalidDataException>(() => ZipReleaseManifest.VerifyInstalled("{}"u8.ToArray(), configuration));
    }

    [Fact]
    public void Package_root_must_be_a_plain_local_folder()
    {
        ZipArchivePolicy.VerifyLocalRoot(_dir);
        var link = Path.Combine(_dir, "link");
        Directory.CreateDirectory(Path.Combine(_dir, "real", "inner"));
        Directory.CreateSymbolicLink(link, Path.Combine(_dir, "real"));
        // Refused in turn: a path through a symbolic link, a relative path, a missing folder, and
        // a network share.
        foreach (var root in new[] { Path.Combine(link, "inner"), "relative/root", Path.Combine(_dir, "missing"), "//server/share/root" })
            Assert.ThrowsAny<IOException>(() => ZipArchivePolicy.VerifyLocalRoot(root));
    }
}
