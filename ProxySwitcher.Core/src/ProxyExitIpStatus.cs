/*
 * States of finding the proxy's exit IP, from not yet determined to failed.
 */
namespace ProxySwitcher.Core;

public enum ProxyExitIpStatus
{
    NotDetermined,
    Determining,
    Determined,
    Failed,
}
