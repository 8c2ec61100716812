namespace ProxySwitcher.Core;

public sealed class SystemNetworkAvailability : INetworkAvailability
{
    public bool IsAvailable => throw new NotImplementedException();
}
