using System.Diagnostics;

namespace ProxySwitcher.Core;

/// <summary>
/// A downloaded installer whose length and SHA-256 matched the signed offer. The file stays open with FileShare.Read
/// until disposal, so nobody can change it between the check and the launch.
/// </summary>
public sealed class VerifiedUpdatePackage : IDisposable
{
    private readonly FileStream _lockedFile;

    internal VerifiedUpdatePackage(FileStream lockedFile, Version version)
    {
        _lockedFile = lockedFile;
        Version = version;
    }

    internal string Path => _lockedFile.Name;
    internal Version Version { get; }

    /// <summary>Starts the installer with <c>/waitpid &lt;pid&gt;</c> so it waits for this process to exit; false when it could not start.</summary>
    public bool LaunchInstallerForCurrentProcess()
    {
        // A disposed package is no longer locked, so what would start is no longer the checked file.
        if (!_lockedFile.CanRead) return false;
        try
        {
            // Shell execution lets Windows raise the installer's elevation prompt.
            using var process = Process.Start(new ProcessStartInfo(Path, "/waitpid " + Environment.ProcessId) { UseShellExecute = true });
            return process is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or ObjectDisposedException or IOException)
        {
            return false;
        }
    }

    public void Dispose() => _lockedFile.Dispose();
}
