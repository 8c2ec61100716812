namespace ProxySwitcher.Core;

public enum AppLifetimeBrokerState
{
    Idle,
    Launching,
    ElevationDeclined,
    Connecting,
    Ready,
    Failed,
    Exited,
}
