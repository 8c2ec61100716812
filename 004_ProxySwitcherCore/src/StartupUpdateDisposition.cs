namespace ProxySwitcher.Core;

public enum StartupUpdateDisposition
{
    Complete,
    RequiresExplicitRetry,
}
