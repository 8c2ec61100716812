namespace ProxySwitcher.Core;

/// <summary>
/// Installs a queued portable update at startup (or on an explicit retry): inspect, re-check the files, open the root
/// launcher's status window, record the attempt, stop the broker, arm the status, hand off to the launcher and close.
/// The host is the window: every step resumes on the caller's context, so <see cref="IStartupUpdateHost.CloseForHandoff"/>
/// runs on the UI thread that owns it.
/// </summary>
public static class StartupUpdateFlow
{
    public static async Task<StartupUpdateDisposition> RunAsync(IStartupUpdateHost host, bool explicitRetry, CancellationToken cancellationToken)
    {
        host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Checking });
        QueuedUpdateInspection queue;
        try
        {
            queue = await host.InspectAsync(cancellationToken);
        }
        catch
        {
            return Failed(host, null);
        }
        switch (queue.Kind)
        {
            case QueuedUpdateKind.None:
                return StartupUpdateDisposition.Complete;
            case QueuedUpdateKind.Expired or QueuedUpdateKind.Corrupt:
                return Failed(host, queue);
            // An attempt that never confirmed is not repeated on its own: a release that fails to install must not
            // loop on every start.
            case QueuedUpdateKind.ConfirmationFailed when !explicitRetry:
                return Refused(host, queue);
        }

        var statusOpen = false;
        try
        {
            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Queued, Queue = queue });
            try
            {
                await host.PrepareAsync(queue, new ObservingProgress(host, queue), cancellationToken);
            }
            catch (InvalidDataException)
            {
                return Failed(host, new QueuedUpdateInspection { Kind = QueuedUpdateKind.Corrupt, Version = queue.Version });
            }

            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Launching, Queue = queue });
            await host.OpenStatusAsync(queue, cancellationToken);
            statusOpen = true;

            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.RecordingAttempt, Queue = queue });
            var claim = await host.ClaimAsync(queue, explicitRetry, cancellationToken);
            if (claim.Attempt is not { } attempt)
            {
                await AbortAsync(host);
                return Refused(host, queue);
            }

            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Waiting, Queue = queue });
            if (!await host.StopComponentAsync(cancellationToken))
            {
                await AbortAsync(host);
                return Failed(host, queue);
            }
            await host.ArmStatusAsync(attempt, cancellationToken);
            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Installing, Queue = queue });
        }
        catch
        {
            if (statusOpen) await AbortAsync(host);
            return Failed(host, queue);
        }

        try
        {
            await host.HandoffAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before anything was requested (the host throws it for a closing window): nothing was handed off.
            await AbortAsync(host);
            return Failed(host, queue);
        }
        catch
        {
            // The launcher may hold the hand-off already, so the status stays armed and no retry is offered.
            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.HandoffUnknown, Queue = queue });
            return StartupUpdateDisposition.HandedOff;
        }
        host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Accepted, Queue = queue });
        host.CloseForHandoff();
        return StartupUpdateDisposition.HandedOff;
    }

    private static StartupUpdateDisposition Failed(IStartupUpdateHost host, QueuedUpdateInspection? queue)
    {
        host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Failed, Queue = queue });
        return StartupUpdateDisposition.RequiresExplicitRetry;
    }

    private static StartupUpdateDisposition Refused(IStartupUpdateHost host, QueuedUpdateInspection queue)
    {
        host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.ConfirmationFailed, Queue = queue });
        return StartupUpdateDisposition.RequiresExplicitRetry;
    }

    /// <summary>Closes the launcher's status window; it runs after cancellation too, so it takes no token.</summary>
    private static async Task AbortAsync(IStartupUpdateHost host)
    {
        try
        {
            await host.AbortStatusAsync(CancellationToken.None);
        }
        catch
        {
            // The run has failed already; a status window that will not close is the launcher's to time out.
        }
    }

    /// <summary>Reports hashing progress synchronously, as the Queued phase with its progress.</summary>
    private sealed class ObservingProgress(IStartupUpdateHost host, QueuedUpdateInspection queue) : IProgress<ZipPreparationProgress>
    {
        public void Report(ZipPreparationProgress value) =>
            host.Observe(new StartupUpdateState { Phase = StartupUpdatePhase.Queued, Queue = queue, Progress = value });
    }
}
