namespace ProxySwitcher.Core;

/// <summary>The folder downloaded installers are kept in (%LOCALAPPDATA%\ProxySwitcher\Updates unless given).</summary>
public sealed class UpdatePackageCache
{
    public UpdatePackageCache(string? directory = null)
    {
        Directory = directory ?? Path.Combine(UiPreferencesStore.ResolveDirectory(null), "Updates");
    }

    internal string Directory { get; }

    /// <summary>Creates the folder, removes installers left from earlier downloads and returns the path for <paramref name="version"/>.</summary>
    internal string Prepare(Version version)
    {
        System.IO.Directory.CreateDirectory(Directory);
        foreach (var old in System.IO.Directory.EnumerateFiles(Directory))
        {
            // A file still locked (an installer running from it) stays until a later download.
            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return Path.Combine(Directory, "ProxySwitcher-Setup-" + AppVersionInfo.FormatForDisplay(version) + ".exe");
    }
}
