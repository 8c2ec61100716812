namespace ProxySwitcher.Core;

/// <summary>
/// The startup auto-connect: at most one run, connecting once with the saved connection when the user
/// opted in, the window is ready, the network is up and the can-start predicate holds at that moment.
/// Runs on the caller's context (the UI thread), so the predicate, the connect delegate and
/// <see cref="Changed"/> are called there.
/// </summary>
public sealed class AutoConnectCoordinator : IDisposable
{
    private readonly SavedConnectionProvider _provider;
    private readonly INetworkAvailability _network;
    private readonly Func<SavedConnectionSnapshot, CancellationToken, Task> _connect;
    private readonly Func<bool> _canStart;
    private readonly CancellationTokenSource _cancellation = new();
    private Task? _run;

    public AutoConnectCoordinator(SavedConnectionProvider provider, INetworkAvailability network, Func<SavedConnectionSnapshot, CancellationToken, Task> connect, Func<bool> canStart)
    {
        _provider = provider;
        _network = network;
        _connect = connect;
        _canStart = canStart;
    }

    /// <summary>Reports each step of the run as a text for the System page.</summary>
    public event Action<string>? Changed;

    /// <summary>Set by <see cref="AutoConnectLaunchGate.Attach"/>; null means no per-launch limit.</summary>
    internal AutoConnectLaunchGate? LaunchGate { get; set; }

    /// <summary>
    /// Starts the one run (a second call returns the first run). It never throws: every ending,
    /// including a failed connect, is reported through <see cref="Changed"/>.
    /// </summary>
    public Task RunStartupAsync(bool optedIn, Func<CancellationToken, Task> waitUntilReady)
        => _run ??= RunAsync(optedIn, waitUntilReady);

    /// <summary>Stops the run at its next step and cancels a connect in progress.</summary>
    public void Cancel() => _cancellation.Cancel();

    /// <summary>Cancels and returns once the run has ended.</summary>
    public async Task CancelAndWaitAsync()
    {
        Cancel();
        if (_run is not null) await _run;
    }

    public void Dispose() => Cancel();

    private async Task RunAsync(bool optedIn, Func<CancellationToken, Task> waitUntilReady)
    {
        CancellationToken token = _cancellation.Token;
        // Opted out: no run and no report, so the window's own text (e.g. an unreadable setting) stays.
        if (!optedIn) return;
        try
        {
            Report("Автоподключение: ожидание готовности приложения…");
            await waitUntilReady(token);
            token.ThrowIfCancellationRequested();
            if (!_network.IsAvailable)
            {
                Report("Автоподключение пропущено: сеть недоступна. Подключитесь вручную.");
                return;
            }
            SavedConnectionSnapshot? snapshot = _provider.TryLoad(out string reason);
            if (snapshot is null)
            {
                Report("Автоподключение пропущено: " + reason);
                return;
            }
            // Checked right before connecting: edits, another action or a running session win.
            if (!_canStart())
            {
                Report("Автоподключение пропущено: приложение занято, есть несохранённые изменения или подключение уже запущено.");
                return;
            }
            if (LaunchGate?.TryClaim() == false)
            {
                Report("Автоподключение уже выполнялось после этого запуска.");
                return;
            }
            Report($"Автоподключение: подключаем профиль «{snapshot.Profile.Name}»…");
            await _connect(snapshot, token);
            Report($"Автоподключение выполнено: профиль «{snapshot.Profile.Name}».");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Report("Автоподключение отменено.");
        }
        catch (Exception exception)
        {
            Report(exception is UserVisibleException
                ? "Автоподключение не выполнено: " + exception.Message
                : "Автоподключение не выполнено. Подключитесь вручную.");
        }
    }

    private void Report(string text) => Changed?.Invoke(text);
}
