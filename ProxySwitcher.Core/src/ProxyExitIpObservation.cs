/*
 * Holds an exit-IP status together with its address, null when none is known.
 */
namespace ProxySwitcher.Core;

public sealed record ProxyExitIpObservation(ProxyExitIpStatus Status, string? Address);
