namespace ProxySwitcher.Core;

/// <summary>Where the GUI's broker stands.</summary>
public enum AppLifetimeBrokerState
{
    /// <summary>Not launched yet.</summary>
    Idle,
    /// <summary>Waiting for the elevation prompt and the broker process.</summary>
    Launching,
    /// <summary>The user declined the elevation prompt; it may be offered again.</summary>
    ElevationDeclined,
    /// <summary>The broker runs; the pipe and the hello/ready exchange are under way.</summary>
    Connecting,
    Ready,
    /// <summary>The broker could not be started or ended unexpectedly.</summary>
    Failed,
    /// <summary>The broker ended on request (shutdown before an update or on exit).</summary>
    Exited,
}
