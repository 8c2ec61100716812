namespace ProxySwitcher.Core;

public static class StartupUpdateFlow
{
    public static Task<StartupUpdateDisposition> RunAsync(IStartupUpdateHost host, bool explicitRetry, CancellationToken cancellationToken) => throw new NotImplementedException();
}
