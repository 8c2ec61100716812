namespace ProxySwitcher.Core;

public sealed class VerifiedUpdatePackage : IDisposable
{
    public bool LaunchInstallerForCurrentProcess() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
