namespace ProxySwitcher.Core;

/// <summary>Whether a network is available right now; auto-connect asks it before connecting.</summary>
public interface INetworkAvailability
{
    bool IsAvailable { get; }
}
