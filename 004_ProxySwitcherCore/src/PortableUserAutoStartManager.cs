namespace ProxySwitcher.Core;

public sealed class PortableUserAutoStartManager
{
    public PortableUserAutoStartManager(string portableRoot) => throw new NotImplementedException();
    public PortableUserAutoStartState Query() => throw new NotImplementedException();
    public PortableUserAutoStartState Enable() => throw new NotImplementedException();
    public PortableUserAutoStartState Disable() => throw new NotImplementedException();
    public PortableUserAutoStartState SetEnabled(bool enabled) => throw new NotImplementedException();
}
