namespace ProxySwitcher.Core;

public interface INetworkAvailability
{
    bool IsAvailable { get; }
}
