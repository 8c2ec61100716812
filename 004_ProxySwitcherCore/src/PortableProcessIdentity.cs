namespace ProxySwitcher.Core;

public static class PortableProcessIdentity
{
    public static IDisposable Require(int processId, long identity, string expectedImagePath, bool isCurrentProcess) => throw new NotImplementedException();
}
