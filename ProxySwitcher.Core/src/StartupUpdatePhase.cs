namespace ProxySwitcher.Core;

/// <summary>What <see cref="StartupUpdateFlow"/> reports: Checking to Installing are its steps in order; the last four end a run.</summary>
public enum StartupUpdatePhase
{
    /// <summary>Inspecting the pending folder.</summary>
    Checking,
    /// <summary>An update is queued and its files are re-checked (with progress).</summary>
    Queued,
    /// <summary>Opening the root launcher's status window.</summary>
    Launching,
    /// <summary>Recording the attempt in the pending folder.</summary>
    RecordingAttempt,
    /// <summary>Stopping the broker.</summary>
    Waiting,
    /// <summary>The status is armed; the hand-off follows.</summary>
    Installing,
    /// <summary>An earlier attempt never confirmed; only an explicit retry goes on.</summary>
    ConfirmationFailed,
    /// <summary>The hand-off failed in a way that leaves open whether the launcher got it.</summary>
    HandoffUnknown,
    /// <summary>The launcher has the hand-off; it installs after the window closes.</summary>
    Accepted,
    /// <summary>The update was not installed; <see cref="StartupUpdateState.Queue"/> says why where known.</summary>
    Failed,
}
