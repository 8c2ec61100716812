namespace ProxySwitcher.Core;

public sealed class AutoConnectLaunchGate
{
    public void Attach(AutoConnectCoordinator coordinator) => throw new NotImplementedException();
}
