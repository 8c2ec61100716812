namespace ProxySwitcher.Core;

public sealed record ZipReleaseFile(string Path, long Length, string Sha256);

public sealed class ZipReleaseOffer
{
    public required Version Version { get; init; }
    public long LauncherLength { get; init; }
    public string LauncherSha256 { get; init; } = "";
    public IReadOnlyList<ZipReleaseFile> Files { get; init; } = Array.Empty<ZipReleaseFile>();
}
