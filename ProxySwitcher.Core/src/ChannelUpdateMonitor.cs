namespace ProxySwitcher.Core;

/// <summary>
/// What <see cref="UpdateMonitor"/> and <see cref="PortableUpdateMonitor"/> share: the observation, and the check of
/// the channel's signed offer now and every two hours. Only those two derive from it.
/// </summary>
public abstract class ChannelUpdateMonitor : IUpdateMonitor, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(2);

    private protected readonly Version _current;
    private protected readonly UpdateConfiguration _configuration;
    private protected readonly HttpClient _http = ChannelClient.CreateHttpClient();
    private protected readonly CancellationTokenSource _lifetime = new();
    private protected readonly Lock _gate = new();
    private protected UpdateObservation _observation = UpdateObservation.Checking();
    private protected UpdateOffer? _offer;
    private protected Task? _check;
    private protected bool _downloading;
    private protected bool _disposed;
    private readonly string _document;
    private Timer? _timer;

    /// <param name="document">The channel's offer document (latest.json or latest-portable.json).</param>
    private protected ChannelUpdateMonitor(Version currentVersion, UpdateConfiguration configuration, string document)
    {
        _current = AppVersionInfo.ToChannelVersion(currentVersion);
        _configuration = configuration;
        _document = document;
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
            offer = await ChannelClient.FetchOfferAsync(_http, _configuration, _document, _lifetime.Token).ConfigureAwait(false);
            if (offer.IsExpired(DateTimeOffset.UtcNow)) throw new UpdateFailureException(UpdateFailureCode.OfferExpired);
            result = offer.Version <= _current ? UpdateObservation.UpToDate(_current) : await NewerOfferedAsync(offer.Version).ConfigureAwait(false);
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
            // A ready release of the same version stays ready; anything else takes the new result.
            if (!(_observation.Status == UpdateStatus.ReadyToInstall && result.AvailableVersion == _observation.AvailableVersion))
            {
                _observation = result;
                _offer = result.Status is UpdateStatus.Available or UpdateStatus.ReadyToInstall ? offer : null;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>What a check shows for an offered release newer than the running one.</summary>
    private protected virtual Task<UpdateObservation> NewerOfferedAsync(Version version) => Task.FromResult(UpdateObservation.Available(version));

    /// <summary>Downloads the offered package into <paramref name="target"/>, publishing each new whole percent.</summary>
    private protected Task DownloadWithProgressAsync(UpdateOffer offer, Stream target, UpdateObservation downloading, CancellationToken cancellationToken)
    {
        var shownPercent = 0;
        return ChannelClient.DownloadAsync(_http, offer, target, received =>
        {
            var percent = offer.Length > 0 ? (int)Math.Min(100, received * 100 / offer.Length) : 100;
            if (percent == shownPercent) return;
            shownPercent = percent;
            Publish(downloading with { DownloadedBytes = received, DownloadPercent = percent });
        }, cancellationToken);
    }

    private protected void Publish(UpdateObservation observation)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _observation = observation;
        }
        Changed?.Invoke();
    }

    private protected void RaiseChanged() => Changed?.Invoke();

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
