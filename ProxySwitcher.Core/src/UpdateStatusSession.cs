namespace ProxySwitcher.Core;

/// <summary>
/// The root launcher's update status window, opened before components are touched. It is the file
/// <c>&lt;root&gt;/pending/status.json</c> (<c>{ "state": "open" | "armed", "version", "id" }</c>) that the launcher
/// shows: opened, it says an update is being prepared; armed with an attempt, the launcher installs that attempt's
/// hand-off once the GUI exits. Aborting, or disposing a session that was never armed, removes it.
/// </summary>
public sealed class UpdateStatusSession : IDisposable
{
    private readonly string _path;
    private readonly Version _version;
    private bool _armed;
    private bool _closed;

    private UpdateStatusSession(string root, Version version)
    {
        _version = version;
        _path = Path.Combine(root, PortableUserUpdateTransaction.PendingFolder, PortableUserUpdateTransaction.StatusFile);
    }

    public static async Task<UpdateStatusSession> OpenAsync(string portableRoot, QueuedUpdateInspection queue, CancellationToken cancellationToken)
    {
        if (queue is not { Kind: QueuedUpdateKind.Ready or QueuedUpdateKind.ConfirmationFailed, Version: { } version })
            throw new InvalidOperationException("No update is queued.");
        var session = new UpdateStatusSession(Path.GetFullPath(portableRoot), version);
        await PortableUserUpdateTransaction.WriteJsonAsync(session._path, new { state = "open", version = version.ToString(3) }, cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>Arms the status for <paramref name="attempt"/>; the hand-off that follows carries the same attempt.</summary>
    public async Task ArmAsync(string? portableRoot, StartupUpdateAttempt attempt, CancellationToken cancellationToken)
    {
        await PortableUserUpdateTransaction.WriteJsonAsync(_path, new { state = "armed", version = _version.ToString(3), id = attempt.Id }, cancellationToken).ConfigureAwait(false);
        _armed = true;
    }

    /// <summary>Closes the status window: the update does not go ahead.</summary>
    public Task AbortAsync(CancellationToken cancellationToken)
    {
        Close();
        return Task.CompletedTask;
    }

    /// <summary>Leaves an armed status to the launcher (it stays up until the new version starts); removes any other.</summary>
    public void Dispose()
    {
        if (!_armed) Close();
        _closed = true;
    }

    private void Close()
    {
        if (_closed) return;
        _closed = true;
        _armed = false;
        // The pending folder may be gone already (replaced by a newer staging); then so is the status.
        if (File.Exists(_path)) File.Delete(_path);
    }
}
