namespace ProxySwitcher.Core;

/// <summary>One file of a release: a '/'-separated path relative to the release folder, its length and lower-case hex SHA-256.</summary>
public sealed record ZipReleaseFile(string Path, long Length, string Sha256);

/// <summary>The content of a signed release.json or bootstrap.json (format in ZipReleaseManifest.cs).</summary>
public sealed class ZipReleaseOffer
{
    public required Version Version { get; init; }
    public long LauncherLength { get; init; }
    public string LauncherSha256 { get; init; } = "";
    public IReadOnlyList<ZipReleaseFile> Files { get; init; } = Array.Empty<ZipReleaseFile>();
}
