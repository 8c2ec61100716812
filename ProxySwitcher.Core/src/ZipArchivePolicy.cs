namespace ProxySwitcher.Core;

public static class ZipArchivePolicy
{
    /// <summary>
    /// Throws unless <paramref name="packageRoot"/> is an existing, fully qualified folder on a local drive with no
    /// symbolic link or other reparse point on the way: a package that runs elevated parts must not be redirected.
    /// </summary>
    public static void VerifyLocalRoot(string packageRoot)
    {
        if (string.IsNullOrWhiteSpace(packageRoot) || !Path.IsPathFullyQualified(packageRoot))
            throw new IOException("The package root is not a fully qualified path.");
        // UNC shares, device paths (\\?\, \\.\) and their forward-slash forms are not plain local folders.
        if (packageRoot.StartsWith(@"\\", StringComparison.Ordinal) || packageRoot.StartsWith("//", StringComparison.Ordinal))
            throw new IOException("The package root is a network or device path.");
        var full = Path.GetFullPath(packageRoot);
        if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(full)!).DriveType is DriveType.Network or DriveType.NoRootDirectory or DriveType.Unknown)
            throw new IOException("The package root is not on a local drive.");
        var directory = new DirectoryInfo(full);
        if (!directory.Exists) throw new DirectoryNotFoundException("The package root does not exist.");
        for (var current = directory; current is not null; current = current.Parent)
        {
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint) || current.LinkTarget is not null)
                throw new IOException("The package root passes through a link or reparse point: " + current.FullName);
        }
    }
}
