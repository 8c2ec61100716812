namespace ProxySwitcher.Core;

/// <summary>
/// Watches the zip channel for a portable package: checks the signed <c>latest-portable.json</c> now and every two
/// hours, downloads the offered package on request and has a <see cref="PortableUserUpdateTransaction"/> stage it, and
/// finds a staged update again after a restart.
/// </summary>
public sealed class PortableUpdateMonitor : IUpdateMonitor, IPortableUpdateMonitor, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(2);

    private readonly Version _current;
    private readonly UpdateConfiguration _configuration;
    private readonly string _root;
    private readonly string? _installedReleaseSha256;
    private readonly HttpClient _http = ChannelClient.CreateHttpClient();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _gate = new();
    // One download and staging at a time; a second caller waits its turn instead of racing for the pending folder.
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    private UpdateObservation _observation = UpdateObservation.Checking();
    private UpdateOffer? _offer;
    private Task? _check;
    private bool _downloading;
    private bool _disposed;
    private Timer? _timer;

    /// <param name="installedReleaseSha256">SHA-256 of the running release's release.json: a staged release with the same one is what runs, not an update.</param>
    public PortableUpdateMonitor(Version currentVersion, UpdateConfiguration configuration, string portableRoot, string? installedReleaseSha256)
    {
        _current = AppVersionInfo.ToChannelVersion(currentVersion);
        _configuration = configuration;
        _root = portableRoot;
        _installedReleaseSha256 = installedReleaseSha256;
    }

    public UpdateObservation Observation { get { lock (_gate) return _observation; } }

    /// <summary>True while a check or a download runs.</summary>
    public bool IsBusy { get { lock (_gate) return _check is not null || _downloading; } }

    /// <summary>Raised, possibly off the UI thread, when <see cref="Observation"/> or <see cref="IsBusy"/> changes.</summary>
    public event Action? Changed;

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer is not null) return;
            _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, Interval);
        }
    }

    /// <summary>Checks the channel; joins a check already running; does nothing while downloading.</summary>
    public Task CheckAsync()
    {
        Task check;
        lock (_gate)
        {
            if (_disposed || _downloading) return Task.CompletedTask;
            if (_check is not null) return _check;
            _check = check = Task.Run(RunCheckAsync);
        }
        Changed?.Invoke();
        return check;
    }

    private async Task RunCheckAsync()
    {
        UpdateObservation result;
        UpdateOffer? offer = null;
        try
        {
            offer = await ChannelClient.FetchOfferAsync(_http, _configuration, UpdateOffer.PortableDocument, _lifetime.Token).ConfigureAwait(false);
            if (offer.IsExpired(DateTimeOffset.UtcNow)) throw new UpdateFailureException(UpdateFailureCode.OfferExpired);
            result = offer.Version <= _current ? UpdateObservation.UpToDate(_current)
                // The offered release may be staged already (downloaded before a restart).
                : await StagedVersionAsync(_lifetime.Token).ConfigureAwait(false) == offer.Version ? Ready(offer.Version)
                : UpdateObservation.Available(offer.Version);
        }
        catch (Exception e)
        {
            offer = null;
            result = e is UpdateFailureException failure
                ? UpdateObservation.Failure(failure.Code, failure.HttpStatus)
                : UpdateObservation.Failure(UpdateFailureCode.NetworkError);
        }
        lock (_gate)
        {
            _check = null;
            if (_disposed) return;
            // A staged release of the same version stays ready; anything else takes the new result.
            if (!(_observation.Status == UpdateStatus.ReadyToInstall && result.AvailableVersion == _observation.AvailableVersion))
            {
                _observation = result;
                _offer = result.Status is UpdateStatus.Available or UpdateStatus.ReadyToInstall ? offer : null;
            }
        }
        Changed?.Invoke();
    }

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
                var shownPercent = 0;
                await ChannelClient.DownloadAsync(_http, offer, package, received =>
                {
                    var percent = offer.Length > 0 ? (int)Math.Min(100, received * 100 / offer.Length) : 100;
                    if (percent == shownPercent) return;
                    shownPercent = percent;
                    Publish(downloading with { DownloadedBytes = received, DownloadPercent = percent });
                }, cancellation.Token).ConfigureAwait(false);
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
                Changed?.Invoke();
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
        Changed?.Invoke();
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

    private void Publish(UpdateObservation observation)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _observation = observation;
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _timer?.Dispose();
        _lifetime.Cancel();
        _http.Dispose();
    }
}
