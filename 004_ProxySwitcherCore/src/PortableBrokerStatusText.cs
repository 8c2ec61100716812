namespace ProxySwitcher.Core;

public static class PortableBrokerStatusText
{
    public static string? FailurePriority(AppLifetimeBrokerState state, bool hasBeenReady, string? phase, int? error) => throw new NotImplementedException();
}
