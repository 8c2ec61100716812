namespace ProxySwitcher.Core;

public enum StartupUpdatePhase
{
    Checking,
    Queued,
    Launching,
    RecordingAttempt,
    Waiting,
    Installing,
    ConfirmationFailed,
    HandoffUnknown,
    Accepted,
    Failed,
}
