using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core;

/// <summary>GUI side of the elevated broker: owns the pipe server and the broker process for the app's lifetime.</summary>
/// <remarks>StateChanged is raised on whichever thread saw the change.</remarks>
public sealed class AppLifetimePortableEngineBroker : IAsyncDisposable
{
    /// <summary><see cref="SessionPhase"/> values: the step the broker session reached.</summary>
    public const string PhaseLaunch = "launch";
    public const string PhaseConnect = "connect";
    public const string PhaseHandshake = "handshake";
    public const string PhaseSession = "session";
    public const string PhaseShutdown = "shutdown";

    private const int ElevationCancelled = 1223;
    private const int HelloLength = 96;
    private const int ReadyLength = 48;
    // The broker verifies the release files before it connects; the UAC prompt itself is over once Process.Start returns.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(10);

    private readonly string _brokerPath;
    private readonly DiagnosticLog? _diagnostics;
    private readonly byte[]? _expectedManifestDigest;
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<PortableBrokerFrame>> _pending = new();
    private int _nextRequestId;
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private IDisposable? _brokerLease;
    private volatile AppLifetimeBrokerState _state = AppLifetimeBrokerState.Idle;
    private volatile bool _hasBeenReady;
    private volatile bool _exitConfirmed;
    private volatile bool _shutdownRequested;
    private volatile bool _engineRunning;
    private volatile string? _phase;
    private int? _error;

    /// <param name="brokerPath">ProxySwitcher.Broker.exe of the running release.</param>
    /// <param name="diagnostics">Where launch and failures are logged.</param>
    /// <param name="expectedReleaseSha256">SHA-256 (hex) of the installed release.json when known; the broker's hello
    /// must carry the same digest.</param>
    public AppLifetimePortableEngineBroker(string brokerPath, DiagnosticLog? diagnostics, string? expectedReleaseSha256)
    {
        _brokerPath = Path.GetFullPath(brokerPath);
        _diagnostics = diagnostics;
        _expectedManifestDigest = string.IsNullOrEmpty(expectedReleaseSha256) ? null : Convert.FromHexString(expectedReleaseSha256);
    }

    public event Action? StateChanged;
    public AppLifetimeBrokerState State => _state;
    public bool IsReady => _state == AppLifetimeBrokerState.Ready;
    public bool HasBeenReady => _hasBeenReady;
    /// <summary>True once a requested shutdown saw the broker process exit.</summary>
    public bool IsExitConfirmed => _exitConfirmed;
    /// <summary>The step the broker session reached (the Phase* constants), shown by PortableBrokerStatusText.</summary>
    public string? SessionPhase => _phase;
    /// <summary>The broker's last error (its exit code when it ended), or null.</summary>
    public int? SessionError => _error;
    public bool CanRetryDeclinedElevation => _state == AppLifetimeBrokerState.ElevationDeclined && !_shutdownRequested;
    public bool IsEngineRunning => _engineRunning;

    /// <summary>Launches the broker elevated and completes the hello/ready exchange.</summary>
    public async Task<bool> StartAsync()
    {
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsReady)
                return true;
            if (_shutdownRequested)
                return false;
            ReleaseBroker();
            _process?.Dispose();
            _process = null;
            return await LaunchAsync().ConfigureAwait(false);
        }
        finally
        {
            _startGate.Release();
        }
    }

    public Task<bool> TryRetryDeclinedElevationAsync() =>
        CanRetryDeclinedElevation ? StartAsync() : Task.FromResult(false);

    public async Task StartEngineAsync(string configurationJson, CancellationToken cancellationToken)
    {
        // Set first: the broker's EngineExited notice for this engine may arrive before its answer.
        _engineRunning = true;
        try
        {
            await RequestAsync(PortableBrokerProtocol.StartEngine, Encoding.UTF8.GetBytes(configurationJson), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _engineRunning = false;
            throw;
        }
    }

    public async Task StopEngineAsync(CancellationToken cancellationToken)
    {
        await RequestAsync(PortableBrokerProtocol.StopEngine, [], cancellationToken).ConfigureAwait(false);
        _engineRunning = false;
    }

    /// <summary>Sets the offline guard: while no session runs, the guarded presets are refused; null turns it off.</summary>
    public Task ConfigureGuardAsync(AppSettings? guardedSettingsOrNullToDisable, CancellationToken cancellationToken) =>
        RequestAsync(PortableBrokerProtocol.ConfigureGuard,
            guardedSettingsOrNullToDisable is null ? [] : JsonSerializer.SerializeToUtf8Bytes(guardedSettingsOrNullToDisable),
            cancellationToken);

    /// <summary>Removes the legacy installation through the broker (it needs admin rights); true when nothing is left.</summary>
    public async Task<bool> CleanupLegacyInstallationAsync()
    {
        var answer = await RequestAsync(PortableBrokerProtocol.CleanupLegacy, [], CancellationToken.None).ConfigureAwait(false);
        return answer is [1];
    }

    /// <summary>Asks the broker to stop its engine and exit; true once its exit is confirmed.</summary>
    public async Task<bool> ShutdownAsync(CancellationToken cancellationToken)
    {
        _shutdownRequested = true;
        var process = _process;
        if (process is null)
        {
            // No broker was ever started (or elevation was declined): nothing runs. A prompt still
            // open loses its pipe, so a broker it starts gives up instead of connecting.
            _pipe?.Dispose();
            _exitConfirmed = true;
            return true;
        }
        if (IsReady)
        {
            try
            {
                await RequestAsync(PortableBrokerProtocol.Shutdown, [], cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
            {
                // The broker is already going; its exit is what counts.
            }
        }
        else
        {
            // A broker still connecting gives up once the pipe is gone.
            _pipe?.Dispose();
        }
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(ExitTimeout);
        try
        {
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        if (!process.HasExited)
            return false;
        _exitConfirmed = true;
        if (_state != AppLifetimeBrokerState.Exited)
            SetState(AppLifetimeBrokerState.Exited, PhaseShutdown, process.ExitCode);
        return true;
    }

    /// <summary>The GUI's half of the hello/ready exchange on a connected pipe: checks the broker's hello field by field
    /// as the broker builds it and answers ready. Throws <see cref="InvalidDataException"/> on any mismatch.</summary>
    /// <returns>The broker's process id and start time (UTC FILETIME) from its hello.</returns>
    public static async Task<(int ProcessId, long StartTime)> CompleteHandshakeAsync(Stream pipe, byte[] token, int parentProcessId,
        long parentIdentity, uint sessionId, byte[]? expectedManifestDigest, CancellationToken cancellationToken)
    {
        var hello = await PortableBrokerProtocol.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
        // Layout: 0 broker pid, 4 its start FILETIME, 12 session id, 16 token, 48 release.json digest, 80 parent pid,
        // 84 parent identity, 92 zero.
        var p = hello.Payload;
        if (hello.Type != PortableBrokerProtocol.Hello || hello.RequestId != 0 || p.Length != HelloLength)
            throw new InvalidDataException("Not a broker hello.");
        var brokerProcessId = BinaryPrimitives.ReadUInt32LittleEndian(p);
        var brokerStart = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(4));
        if (brokerProcessId == 0 || brokerProcessId > int.MaxValue || brokerStart <= 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(12)) != sessionId ||
            !CryptographicOperations.FixedTimeEquals(p.AsSpan(16, 32), token) ||
            expectedManifestDigest is not null && !CryptographicOperations.FixedTimeEquals(p.AsSpan(48, 32), expectedManifestDigest) ||
            BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(80)) != (uint)parentProcessId ||
            BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(84)) != parentIdentity ||
            BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(92)) != 0)
            throw new InvalidDataException("The broker hello does not match this launch.");
        // Ready: the token, then the parent pid at 32, the parent identity at 36 and zero at 44.
        var ready = new byte[ReadyLength];
        token.CopyTo(ready, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(ready.AsSpan(32), (uint)parentProcessId);
        BinaryPrimitives.WriteInt64LittleEndian(ready.AsSpan(36), parentIdentity);
        await PortableBrokerProtocol.WriteAsync(pipe, PortableBrokerProtocol.Ready, 0, ready, cancellationToken).ConfigureAwait(false);
        return ((int)brokerProcessId, brokerStart);
    }

    private async Task<bool> LaunchAsync()
    {
        var token = RandomNumberGenerator.GetBytes(32);
        var tokenText = Convert.ToHexStringLower(token);
        long identity;
        uint sessionId;
        using (var self = Process.GetCurrentProcess())
        {
            identity = self.StartTime.ToUniversalTime().ToFileTimeUtc();
            sessionId = checked((uint)self.SessionId);
        }
        // FirstPipeInstance: the name is fresh, so an existing instance means someone else holds it.
        var pipe = new NamedPipeServerStream("ProxySwitcher.Broker." + tokenText, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        _pipe = pipe;
        SetState(AppLifetimeBrokerState.Launching, PhaseLaunch, null);
        _diagnostics?.Write("broker.launch", "Запуск сетевого компонента с запросом прав администратора.");
        Process? process;
        try
        {
            // Process.Start returns only once the UAC prompt is answered; off the caller's (UI) thread,
            // so the window keeps painting and shows the Launching state meanwhile.
            process = await Task.Run(() => Process.Start(new ProcessStartInfo(_brokerPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(_brokerPath),
                Arguments = string.Join(' ', "--broker", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                    identity.ToString(CultureInfo.InvariantCulture), tokenText),
            }), CancellationToken.None).ConfigureAwait(false) ?? throw new InvalidOperationException("The broker process was not started.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationCancelled)
        {
            ReleaseBroker();
            _diagnostics?.Write("broker.declined", "Запрос прав администратора для сетевого компонента отклонён.");
            SetState(AppLifetimeBrokerState.ElevationDeclined, PhaseLaunch, null);
            return false;
        }
        catch (Exception ex)
        {
            return Fail(PhaseLaunch, null, ex);
        }
        _process = process;
        SetState(AppLifetimeBrokerState.Connecting, PhaseConnect, null);

        using var connectWait = new CancellationTokenSource(ConnectTimeout);
        try
        {
            // Inside the try: a shutdown while the prompt was open has disposed the pipe.
            var connect = pipe.WaitForConnectionAsync(connectWait.Token);
            // A broker that fails its own checks exits (64-67) instead of connecting.
            await Task.WhenAny(connect, process.WaitForExitAsync(connectWait.Token)).ConfigureAwait(false);
            if (!connect.IsCompletedSuccessfully)
                throw new IOException("The broker did not connect.");
            _phase = PhaseHandshake;
            using var handshakeWait = new CancellationTokenSource(HandshakeTimeout);
            // A broker that exits closes the pipe, which ends the read.
            var (brokerProcessId, brokerStart) = await CompleteHandshakeAsync(pipe, token, Environment.ProcessId, identity,
                sessionId, _expectedManifestDigest, handshakeWait.Token).ConfigureAwait(false);
            if (brokerProcessId != process.Id || OperatingSystem.IsWindows() &&
                (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientProcessId) || clientProcessId != brokerProcessId))
                throw new InvalidDataException("The pipe client is not the launched broker.");
            _brokerLease = PortableProcessIdentity.Require(brokerProcessId, brokerStart, _brokerPath, false);
        }
        catch (Exception ex)
        {
            return Fail(_phase ?? PhaseConnect, await ExitCodeAsync(process).ConfigureAwait(false), ex);
        }
        _hasBeenReady = true;
        SetState(AppLifetimeBrokerState.Ready, PhaseSession, null);
        _diagnostics?.Write("broker.ready", "Сетевой компонент запущен и готов.");
        _ = ReadAnswersAsync(pipe, process);
        return true;
    }

    /// <summary>Routes the broker's answers to their requests until the pipe ends, then records how the broker ended.</summary>
    private async Task ReadAnswersAsync(NamedPipeServerStream pipe, Process process)
    {
        try
        {
            while (true)
            {
                var frame = await PortableBrokerProtocol.ReadAsync(pipe, CancellationToken.None).ConfigureAwait(false);
                if (frame.Type == PortableBrokerProtocol.EngineExited)
                {
                    _engineRunning = false;
                    _diagnostics?.Warning("broker.engine_exited", "Ядро завершилось само, код " +
                        (frame.Payload.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(frame.Payload) : -1) + ".");
                    StateChanged?.Invoke();
                }
                else if (_pending.TryRemove(frame.RequestId, out var answer))
                {
                    answer.TrySetResult(frame);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException)
        {
        }
        _engineRunning = false;
        var code = await ExitCodeAsync(process).ConfigureAwait(false);
        if (_shutdownRequested)
        {
            _exitConfirmed = process.HasExited;
            SetState(AppLifetimeBrokerState.Exited, PhaseShutdown, code);
            _diagnostics?.Write("broker.exited", "Сетевой компонент остановлен.");
        }
        else
        {
            SetState(AppLifetimeBrokerState.Failed, PhaseSession, code);
            _diagnostics?.Warning("broker.lost", "Сетевой компонент неожиданно отключился" + (code is { } c ? ", код " + c : "") + ".");
        }
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var waiting))
                waiting.TrySetException(new IOException("Сетевой компонент отключился."));
    }

    private async Task<byte[]> RequestAsync(int type, byte[] payload, CancellationToken cancellationToken)
    {
        var pipe = _pipe;
        if (!IsReady || pipe is null)
            throw new InvalidOperationException("Сетевой компонент не готов.");
        var id = Interlocked.Increment(ref _nextRequestId);
        var answer = new TaskCompletionSource<PortableBrokerFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await PortableBrokerProtocol.WriteAsync(pipe, type, id, payload, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
            var frame = await answer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (frame.Type == PortableBrokerProtocol.Error)
                throw new InvalidOperationException(Encoding.UTF8.GetString(frame.Payload));
            return frame.Payload;
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private bool Fail(string phase, int? exitCode, Exception exception)
    {
        _diagnostics?.Exception("broker.start_failed", exception);
        ReleaseBroker();
        SetState(AppLifetimeBrokerState.Failed, phase, exitCode);
        return false;
    }

    /// <summary>The broker's exit code once it has ended (it gets a moment to do so), else null.</summary>
    private static async Task<int?> ExitCodeAsync(Process process)
    {
        try
        {
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    private void SetState(AppLifetimeBrokerState state, string? phase, int? error)
    {
        _phase = phase;
        _error = error;
        _state = state;
        StateChanged?.Invoke();
    }

    /// <summary>Drops the pipe, the lease and the process object of an earlier launch.</summary>
    private void ReleaseBroker()
    {
        _pipe?.Dispose();
        _pipe = null;
        _brokerLease?.Dispose();
        _brokerLease = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is { } process)
        {
            if (!_exitConfirmed)
            {
                try
                {
                    await ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
            }
            process.Dispose();
        }
        ReleaseBroker();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
