using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// The broker's side of a session after the hello/ready exchange: serves the GUI's requests (see
/// <see cref="PortableBrokerProtocol"/>) and runs the engine as its child, either for the GUI's session or as the
/// offline guard while no session runs. Ends, killing its engine, when the pipe closes or the GUI process exits.
/// </summary>
public sealed class BrokerSessionHost : IAsyncDisposable
{
    private const int OutputLinesKept = 4;

    private readonly Stream _pipe;
    private readonly string _enginePath;
    private readonly string _workDirectory;
    private readonly int _parentProcessId;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly object _engineLock = new();
    private Process? _engine;
    private bool _engineIsGuard;
    private AppSettings? _guard;

    /// <param name="pipe">The connected pipe to the GUI.</param>
    /// <param name="appDirectory">The release's app folder; the broker writes nothing there.</param>
    /// <param name="enginePath">The engine executable, started as <c>enginePath run -c FILE</c>.</param>
    /// <param name="packageRoot">The package root; the broker keeps the engine's configuration in its "broker" folder.</param>
    /// <param name="parentProcessId">The GUI's process id.</param>
    public BrokerSessionHost(NamedPipeClientStream pipe, string appDirectory, string enginePath, string packageRoot, int parentProcessId)
    {
        _pipe = pipe;
        _enginePath = enginePath;
        _workDirectory = Path.Combine(packageRoot, "broker");
        _parentProcessId = parentProcessId;
    }

    /// <summary>Serves requests until the pipe closes, the GUI exits or the GUI asks for a shutdown.</summary>
    public async Task RunAsync()
    {
        using var stop = new CancellationTokenSource();
        Process parent;
        try
        {
            parent = Process.GetProcessById(_parentProcessId);
        }
        catch (ArgumentException)
        {
            return;
        }
        using (parent)
        {
            try
            {
                var parentExit = parent.WaitForExitAsync(stop.Token);
                while (true)
                {
                    var read = PortableBrokerProtocol.ReadAsync(_pipe, stop.Token);
                    if (await Task.WhenAny(read, parentExit).ConfigureAwait(false) == parentExit)
                        return;
                    PortableBrokerFrame frame;
                    try
                    {
                        frame = await read.ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is EndOfStreamException or IOException or InvalidDataException or ObjectDisposedException)
                    {
                        return;
                    }
                    if (!await ServeAsync(frame).ConfigureAwait(false))
                        return;
                }
            }
            finally
            {
                stop.Cancel();
                await StopEngineAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Answers one request; false once the GUI asked for a shutdown.</summary>
    private async Task<bool> ServeAsync(PortableBrokerFrame frame)
    {
        byte[] answer = [];
        var goOn = true;
        try
        {
            switch (frame.Type)
            {
                case PortableBrokerProtocol.StartEngine:
                    await StartEngineAsync(Encoding.UTF8.GetString(frame.Payload), guard: false).ConfigureAwait(false);
                    break;
                case PortableBrokerProtocol.StopEngine:
                    await StopEngineAsync().ConfigureAwait(false);
                    await ApplyGuardAsync().ConfigureAwait(false);
                    break;
                case PortableBrokerProtocol.ConfigureGuard:
                    _guard = frame.Payload.Length == 0 ? null : JsonSerializer.Deserialize<AppSettings>(frame.Payload);
                    // A running session keeps its engine; the guard takes over once it stops.
                    if (!IsSessionRunning)
                        await ApplyGuardAsync().ConfigureAwait(false);
                    break;
                case PortableBrokerProtocol.CleanupLegacy:
                    var result = LegacyInstallationCleaner.Remove();
                    answer = [result.Status.IsPresent ? (byte)0 : (byte)1];
                    break;
                case PortableBrokerProtocol.Shutdown:
                    await StopEngineAsync().ConfigureAwait(false);
                    goOn = false;
                    break;
                default:
                    throw new InvalidOperationException("Неизвестный запрос к сетевому компоненту: " + frame.Type + ".");
            }
        }
        catch (Exception ex)
        {
            await SendAsync(PortableBrokerProtocol.Error, frame.RequestId, Encoding.UTF8.GetBytes(ex.Message)).ConfigureAwait(false);
            return true;
        }
        await SendAsync(PortableBrokerProtocol.Ok, frame.RequestId, answer).ConfigureAwait(false);
        return goOn;
    }

    private bool IsSessionRunning
    {
        get { lock (_engineLock) return _engine is not null && !_engineIsGuard; }
    }

    /// <summary>Runs the guard engine for the current guard settings, or none when the guard is off.</summary>
    private async Task ApplyGuardAsync()
    {
        var guard = _guard;
        if (guard is null)
            await StopEngineAsync().ConfigureAwait(false);
        else
            await StartEngineAsync(ConfigBuilder.BuildGuard(guard), guard: true).ConfigureAwait(false);
    }

    private async Task StartEngineAsync(string configuration, bool guard)
    {
        await StopEngineAsync().ConfigureAwait(false);
        Directory.CreateDirectory(_workDirectory);
        var file = Path.Combine(_workDirectory, guard ? "guard.json" : "session.json");
        await File.WriteAllTextAsync(file, configuration).ConfigureAwait(false);
        await CheckConfigurationAsync(file).ConfigureAwait(false);
        var info = RuntimePaths.EngineStartInfo(_enginePath, "run", file);
        var output = new Queue<string>();
        var engine = new Process { StartInfo = info, EnableRaisingEvents = true };
        void Keep(object _, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            lock (output)
            {
                output.Enqueue(e.Data);
                if (output.Count > OutputLinesKept) output.Dequeue();
            }
        }
        engine.OutputDataReceived += Keep;
        engine.ErrorDataReceived += Keep;
        try
        {
            engine.Start();
            engine.BeginOutputReadLine();
            engine.BeginErrorReadLine();
            // The configuration passed `check`; an engine that still ends within a second could not start.
            using var settle = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                await engine.WaitForExitAsync(settle.Token).ConfigureAwait(false);
                string said;
                lock (output) said = string.Join(" ", output);
                throw new InvalidOperationException($"Ядро завершилось с кодом {engine.ExitCode}: {said}".TrimEnd(' ', ':'));
            }
            catch (OperationCanceledException)
            {
            }
        }
        catch
        {
            engine.Dispose();
            DeleteQuietly(file);
            throw;
        }
        // The file (the session's holds the proxy credentials) stays until StopEngineAsync, as the engine may read it late.
        lock (_engineLock)
        {
            _engine = engine;
            _engineIsGuard = guard;
        }
        if (!guard)
        {
            engine.Exited += (_, _) => _ = OnSessionEngineExitedAsync(engine);
            // An exit before the handler was attached raises no event.
            if (engine.HasExited)
                _ = OnSessionEngineExitedAsync(engine);
        }
    }

    private async Task OnSessionEngineExitedAsync(Process engine)
    {
        lock (_engineLock)
        {
            // A stop already took it away: the exit was asked for.
            if (_engine != engine) return;
            _engine = null;
        }
        var code = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(code, engine.ExitCode);
        engine.Dispose();
        try
        {
            await SendAsync(PortableBrokerProtocol.EngineExited, 0, code).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Runs `&lt;engine&gt; check -c FILE`, which refuses a bad configuration without starting anything.</summary>
    private async Task CheckConfigurationAsync(string file)
    {
        using var check = Process.Start(RuntimePaths.EngineStartInfo(_enginePath, "check", file)) ?? throw new InvalidOperationException("Ядро не запущено.");
        var output = check.StandardOutput.ReadToEndAsync();
        var error = check.StandardError.ReadToEndAsync();
        await check.WaitForExitAsync().ConfigureAwait(false);
        if (check.ExitCode != 0)
        {
            DeleteQuietly(file);
            throw new InvalidOperationException($"Ядро отклонило конфигурацию (код {check.ExitCode}): {(await error + " " + await output).Trim()}".TrimEnd(' ', ':'));
        }
    }

    private async Task StopEngineAsync()
    {
        Process? engine;
        lock (_engineLock)
        {
            engine = _engine;
            _engine = null;
        }
        if (engine is null) return;
        using (engine)
        {
            try
            {
                engine.Kill(entireProcessTree: true);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await engine.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception)
            {
                // Already gone, or it did not finish within the wait; nothing more can be done here.
            }
        }
        DeleteQuietly(Path.Combine(_workDirectory, "session.json"));
        DeleteQuietly(Path.Combine(_workDirectory, "guard.json"));
    }

    private async Task SendAsync(int type, int requestId, byte[] payload)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await PortableBrokerProtocol.WriteAsync(_pipe, type, requestId, payload, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopEngineAsync().ConfigureAwait(false);
        _writeGate.Dispose();
    }
}
