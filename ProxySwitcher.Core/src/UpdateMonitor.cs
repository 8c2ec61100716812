namespace ProxySwitcher.Core;

/// <summary>
/// Watches the regular (installer) channel: checks the signed <c>latest.json</c> now and every two hours, and downloads
/// and checks the offered installer on request.
/// </summary>
public sealed class UpdateMonitor : ChannelUpdateMonitor
{
    public UpdateMonitor(Version currentVersion, UpdateConfiguration configuration)
        : base(currentVersion, configuration, UpdateOffer.InstallerDocument)
    {
    }

    /// <summary>
    /// Downloads the offered installer into <paramref name="cache"/> and checks it by length and SHA-256; null when nothing
    /// is offered, on cancellation, or on failure (then the observation is Failed with its code).
    /// </summary>
    public async Task<VerifiedUpdatePackage?> DownloadAsync(UpdatePackageCache cache, CancellationToken cancellationToken)
    {
        // A check that is running may still change the offer, so it finishes first.
        if (_check is { } running) await running.ConfigureAwait(false);
        UpdateOffer offer;
        UpdateObservation before;
        lock (_gate)
        {
            if (_disposed || _downloading || _check is not null || _offer is null
                || _observation.Status is not (UpdateStatus.Available or UpdateStatus.ReadyToInstall)) return null;
            _downloading = true;
            offer = _offer;
            before = _observation;
        }
        var downloading = UpdateObservation.Available(offer.Version) with { Stage = UpdateStage.Downloading, TotalBytes = offer.Length, DownloadedBytes = 0, DownloadPercent = 0 };
        Publish(downloading);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        string? path = null;
        FileStream? file = null;
        try
        {
            path = cache.Prepare(offer.Version);
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await DownloadWithProgressAsync(offer, target, downloading, cancellation.Token).ConfigureAwait(false);
            }
            Publish(downloading with { Stage = UpdateStage.Verifying, DownloadedBytes = offer.Length, DownloadPercent = 100 });
            // The check reads through the handle that keeps the file locked, so the checked bytes are the ones launched.
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await ChannelClient.VerifyAsync(file, offer.Length, offer.Sha256, cancellation.Token).ConfigureAwait(false);
            var package = new VerifiedUpdatePackage(file, offer.Version);
            file = null;
            Publish(new UpdateObservation(UpdateStatus.ReadyToInstall, "Обновление " + AppVersionInfo.FormatForDisplay(offer.Version) + " загружено и проверено.")
            {
                AvailableVersion = offer.Version,
                Stage = UpdateStage.ReadyToInstall,
                TotalBytes = offer.Length,
                DownloadedBytes = offer.Length,
                DownloadPercent = 100,
            });
            return package;
        }
        catch (Exception e)
        {
            file?.Dispose();
            file = null;
            if (path is not null) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Cancelling returns to the offer; a failure shows its code and keeps the version for the record.
            Publish(cancellation.IsCancellationRequested ? before
                : UpdateObservation.Failure(e is UpdateFailureException failure ? failure.Code : UpdateFailureCode.DownloadFailed,
                    (e as UpdateFailureException)?.HttpStatus) with { AvailableVersion = offer.Version });
            return null;
        }
        finally
        {
            file?.Dispose();
            lock (_gate) _downloading = false;
            RaiseChanged();
        }
    }
}
