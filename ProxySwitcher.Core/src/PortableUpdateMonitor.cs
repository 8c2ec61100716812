namespace ProxySwitcher.Core;

/// <summary>
/// Watches the zip channel for a portable package: checks the signed <c>latest-portable.json</c> now and every two
/// hours, downloads the offered package on request and has a <see cref="PortableUserUpdateTransaction"/> stage it, and
/// finds a staged update again after a restart.
/// </summary>
public sealed class PortableUpdateMonitor : ChannelUpdateMonitor, IPortableUpdateMonitor
{
    private readonly string _root;
    private readonly string? _installedReleaseSha256;
    // One download and staging at a time; a second caller waits its turn instead of racing for the pending folder.
    private readonly SemaphoreSlim _queueLock = new(1, 1);

    /// <param name="installedReleaseSha256">SHA-256 of the running release's release.json: a staged release with the same one is what runs, not an update.</param>
    public PortableUpdateMonitor(Version currentVersion, UpdateConfiguration configuration, string portableRoot, string? installedReleaseSha256)
        : base(currentVersion, configuration, UpdateOffer.PortableDocument)
    {
        _root = portableRoot;
        _installedReleaseSha256 = installedReleaseSha256;
    }

    /// <summary>The offered release may be staged already (downloaded before a restart).</summary>
    private protected override async Task<UpdateObservation> NewerOfferedAsync(Version version)
        => await StagedVersionAsync(_lifetime.Token).ConfigureAwait(false) == version ? Ready(version) : UpdateObservation.Available(version);

    /// <summary>
    /// Downloads the offered package, checks it against the signed offer and has <paramref name="transaction"/> stage it;
    /// true when it is staged (the observation is then ReadyToInstall). A failure shows in the observation and gives
    /// false; cancelling through <paramref name="cancellationToken"/> restores the observation and throws.
    /// </summary>
    public async Task<bool> QueueAsync(PortableUserUpdateTransaction transaction, CancellationToken cancellationToken)
    {
        await _queueLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A check that is running may still change the offer, so it finishes first.
            if (_check is { } running) await running.ConfigureAwait(false);
            UpdateOffer offer;
            UpdateObservation before;
            lock (_gate)
            {
                if (_disposed || _offer is null || _observation.Status is not (UpdateStatus.Available or UpdateStatus.ReadyToInstall)) return false;
                _downloading = true;
                offer = _offer;
                before = _observation;
            }
            var downloading = UpdateObservation.Available(offer.Version) with { Stage = UpdateStage.Downloading, TotalBytes = offer.Length, DownloadedBytes = 0, DownloadPercent = 0 };
            Publish(downloading);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            try
            {
                // Beside the pending folder, so staging reads from the same drive; removed when closed.
                await using var package = new FileStream(Path.Combine(transaction.Root, PortableUserUpdateTransaction.PendingFolder + ".download"),
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
                await DownloadWithProgressAsync(offer, package, downloading, cancellation.Token).ConfigureAwait(false);
                Publish(downloading with { Stage = UpdateStage.Verifying, DownloadedBytes = offer.Length, DownloadPercent = 100 });
                await ChannelClient.VerifyAsync(package, offer.Length, offer.Sha256, cancellation.Token).ConfigureAwait(false);
                package.Position = 0;
                await transaction.StageAsync(package, offer, cancellation.Token).ConfigureAwait(false);
                Publish(Ready(offer.Version));
                return true;
            }
            catch (Exception e)
            {
                if (cancellation.IsCancellationRequested)
                {
                    Publish(before);
                    cancellationToken.ThrowIfCancellationRequested();
                    return false;
                }
                var code = e switch
                {
                    UpdateFailureException failure => failure.Code,
                    System.Security.Cryptography.CryptographicException => UpdateFailureCode.InvalidSignature,
                    InvalidDataException => UpdateFailureCode.InvalidOffer,
                    _ => UpdateFailureCode.DownloadFailed,
                };
                Publish(UpdateObservation.Failure(code, (e as UpdateFailureException)?.HttpStatus) with { AvailableVersion = offer.Version });
                return false;
            }
            finally
            {
                lock (_gate) _downloading = false;
                RaiseChanged();
            }
        }
        finally
        {
            _queueLock.Release();
        }
    }

    /// <summary>Finds an update staged earlier (before a restart) and shows it as ReadyToInstall; false when none is.</summary>
    public async Task<bool> RestoreReadyAsync(CancellationToken cancellationToken)
    {
        if (await StagedVersionAsync(cancellationToken).ConfigureAwait(false) is { } version)
        {
            Publish(Ready(version));
            return true;
        }
        lock (_gate)
        {
            if (_disposed || _observation.Status != UpdateStatus.ReadyToInstall) return false;
            _observation = _offer is { } offer ? UpdateObservation.Available(offer.Version) : UpdateObservation.UpToDate(_current);
        }
        RaiseChanged();
        return false;
    }

    /// <summary>The version of a complete staged update newer than the running one, else null.</summary>
    private async Task<Version?> StagedVersionAsync(CancellationToken cancellationToken)
    {
        var inspection = await new PortableUserUpdateTransaction(_root, _configuration).InspectQueuedUpdateAsync(cancellationToken).ConfigureAwait(false);
        return inspection is { Kind: QueuedUpdateKind.Ready or QueuedUpdateKind.ConfirmationFailed, Version: { } version }
               && version > _current && !string.Equals(inspection.ReleaseSha256, _installedReleaseSha256, StringComparison.OrdinalIgnoreCase)
            ? version : null;
    }

    private static UpdateObservation Ready(Version version) =>
        new(UpdateStatus.ReadyToInstall, "Обновление " + AppVersionInfo.FormatForDisplay(version) + " загружено и проверено; оно установится при перезапуске.")
        {
            AvailableVersion = version,
            Stage = UpdateStage.ReadyToInstall,
            DownloadPercent = 100,
        };
}
