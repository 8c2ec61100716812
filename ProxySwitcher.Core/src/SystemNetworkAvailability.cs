using System.Net.NetworkInformation;

namespace ProxySwitcher.Core;

/// <summary>Whether any network interface is up, as the operating system reports it.</summary>
public sealed class SystemNetworkAvailability : INetworkAvailability
{
    public bool IsAvailable => NetworkInterface.GetIsNetworkAvailable();
}
