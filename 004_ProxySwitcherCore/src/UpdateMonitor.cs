namespace ProxySwitcher.Core;

/// <summary>
/// Watches the regular (installer) channel: checks the signed <c>latest.json</c> now and every two hours, and downloads
/// and checks the offered installer on request.
/// </summary>
public sealed class UpdateMonitor : IUpdateMonitor, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(2);

    private readonly Version _current;
    private readonly UpdateConfiguration _configuration;
    private readonly HttpClient _http = ChannelClient.CreateHttpClient();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _gate = new();
    private UpdateObservation _observation = UpdateObservation.Checking();
    private UpdateOffer? _offer;
    private Task? _check;
    private bool _downloading;
    private bool _disposed;
    private Timer? _timer;

    public UpdateMonitor(Version currentVersion, UpdateConfiguration configuration)
    {
        _current = AppVersionInfo.ToChannelVersion(currentVersion);
        _configuration = configuration;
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
            // Task.Run: the check's end takes the lock, so it cannot clear _check before it is set here.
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
            offer = await ChannelClient.FetchOfferAsync(_http, _configuration, UpdateOffer.InstallerDocument, _lifetime.Token).ConfigureAwait(false);
            if (offer.IsExpired(DateTimeOffset.UtcNow)) throw new UpdateFailureException(UpdateFailureCode.OfferExpired);
            result = offer.Version > _current ? UpdateObservation.Available(offer.Version) : UpdateObservation.UpToDate(_current);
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
            // A verified download of the same release stays ready; anything else takes the new result.
            if (!(_observation.Status == UpdateStatus.ReadyToInstall && result.AvailableVersion == _observation.AvailableVersion))
            {
                _observation = result;
                _offer = result.Status == UpdateStatus.Available ? offer : null;
            }
        }
        Changed?.Invoke();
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
                var shownPercent = 0;
                await ChannelClient.DownloadAsync(_http, offer, target, received =>
                {
                    var percent = offer.Length > 0 ? (int)Math.Min(100, received * 100 / offer.Length) : 100;
                    if (percent == shownPercent) return;
                    shownPercent = percent;
                    Publish(downloading with { DownloadedBytes = received, DownloadPercent = percent });
                }, cancellation.Token).ConfigureAwait(false);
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
            Changed?.Invoke();
        }
    }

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
