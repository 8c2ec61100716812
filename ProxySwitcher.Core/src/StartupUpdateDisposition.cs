namespace ProxySwitcher.Core;

/// <summary>How a startup update run ended, as the window reads it.</summary>
public enum StartupUpdateDisposition
{
    /// <summary>Nothing was queued: the window may resume its services at once.</summary>
    Complete,
    /// <summary>The update was not installed; the window holds and offers an explicit retry or the current version.</summary>
    RequiresExplicitRetry,
    /// <summary>
    /// The update was handed to the root launcher (or may have been, when the hand-off's result is unknown): the window
    /// neither resumes its services nor offers a retry, it closes for the launcher.
    /// </summary>
    HandedOff,
}
