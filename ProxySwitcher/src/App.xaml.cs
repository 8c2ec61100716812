using System.IO;
using System.Security.Cryptography;
using System.Windows;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class App : Application
{
    /// <summary>The elevated broker of a portable package; null when the app runs outside one.</summary>
    public AppLifetimePortableEngineBroker? Broker { get; private set; }

    public DiagnosticLog? Diagnostics { get; private set; }

    /// <summary>
    /// True from startup until the queued-update gate has passed; the window holds its tray, updates
    /// and geo lookup until then.
    /// </summary>
    public bool PortableActivationPending { get; private set; }

    /// <summary>The package root when the exe runs as &lt;root&gt;/releases/&lt;x.y.z&gt;/app/ProxySwitcher.exe.</summary>
    public string? PortableRoot { get; private set; }

    /// <summary>Set once the update hand-off to the root launcher has been written.</summary>
    public bool PortableUpdateHandoffPending { get; private set; }

    /// <summary>SHA-256 (lower-case hex) of the running release's release.json.</summary>
    public string? InstalledReleaseSha256 { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            Diagnostics = new DiagnosticLog();
        }
        catch
        {
            // The window reports a missing log itself ("Журнал недоступен").
            Diagnostics = null;
        }
        string? appDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        PortableRoot = FindPortableRoot(Environment.ProcessPath);
        if (PortableRoot is not null && appDirectory is not null)
        {
            try
            {
                InstalledReleaseSha256 = Convert.ToHexStringLower(
                    SHA256.HashData(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(appDirectory)!, "release.json"))));
            }
            catch (Exception ex)
            {
                // Without the hash the update monitor treats the installed release as unknown.
                Diagnostics?.Exception("app.release_manifest", ex);
            }
            Broker = new AppLifetimePortableEngineBroker(Path.Combine(appDirectory, "ProxySwitcher.Broker.exe"), Diagnostics, InstalledReleaseSha256);
            // The window must see the pending gate from its constructor on, so it holds the tray,
            // updates and geo lookup until the queued update has been dealt with.
            PortableActivationPending = true;
        }
        // An unhandled failure still ends the app; it is first written to the log and, through the
        // window, to the session's state snapshot.
        DispatcherUnhandledException += (_, args) =>
        {
            Diagnostics?.Exception("app.unhandled", args.Exception);
            (MainWindow as MainWindow)?.ReportApplicationFailure();
        };
        Diagnostics?.Write("app.start", PortableRoot is null ? "Запуск вне портативного пакета." : "Запуск из портативного пакета.");

        var window = new MainWindow();
        MainWindow = window;
        window.AttachPortableBrokerObserver();
        window.Show();
        if (PortableRoot is null)
            return;
        bool passed;
        try
        {
            passed = await window.ApplyQueuedUpdateAtStartupAsync();
        }
        catch (Exception ex)
        {
            // The flow's own failures end in its retry/continue buttons; an exception leaves the gate
            // closed the same way.
            Diagnostics?.Exception("app.startup_update", ex);
            passed = false;
        }
        // On false the window's Retry/Continue buttons call ResumeAfterStartupUpdateGate later.
        if (passed)
            ResumeAfterStartupUpdateGate(window);
    }

    /// <summary>
    /// Opens the gate: starts the broker (the UAC prompt) and the window's held services.
    /// </summary>
    public async void ResumeAfterStartupUpdateGate(MainWindow window)
    {
        if (!PortableActivationPending)
            return;
        PortableActivationPending = false;
        if (Broker is not null)
        {
            try
            {
                // A declined prompt is not fatal: the window offers the retry on «Подключить».
                await Broker.StartAsync();
            }
            catch (Exception ex)
            {
                Diagnostics?.Exception("broker.start", ex);
            }
        }
        window.ResumePortableServices();
    }

    public async Task<UpdateStatusSession?> OpenPortableUpdateStatusAsync(QueuedUpdateInspection queue, CancellationToken cancellationToken)
        => PortableRoot is null ? null : await UpdateStatusSession.OpenAsync(PortableRoot, queue, cancellationToken);

    /// <summary>Stops the broker and its engine so the release can be replaced; true once confirmed.</summary>
    public Task<bool> PrepareBrokerForUpdateAsync(CancellationToken cancellationToken)
        => Broker is null ? Task.FromResult(true) : Broker.ShutdownAsync(cancellationToken);

    /// <summary>Writes the hand-off for the root launcher, which swaps the release after the GUI exits.</summary>
    public async Task RequestPortableUpdateAsync(CancellationToken cancellationToken)
    {
        await new PortableUserUpdateTransaction(PortableRoot!)
            .RequestHandoffAsync(cancellationToken);
        PortableUpdateHandoffPending = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Broker is { } broker)
        {
            // Run off the UI thread: the broker's continuations must not wait for the dispatcher
            // that is shutting down here. The window normally confirmed the shutdown already.
            try
            {
                Task.Run(async () =>
                {
                    if (!broker.IsExitConfirmed)
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        await broker.ShutdownAsync(timeout.Token);
                    }
                    await broker.DisposeAsync();
                }).Wait(TimeSpan.FromSeconds(15));
            }
            catch (Exception ex)
            {
                Diagnostics?.Exception("broker.exit", ex);
            }
        }
        base.OnExit(e);
    }

    /// <summary>
    /// The package root when <paramref name="exePath"/> is &lt;root&gt;/releases/&lt;x.y.z&gt;/app/ProxySwitcher.exe
    /// and &lt;root&gt;/bootstrap.json exists; otherwise null.
    /// </summary>
    internal static string? FindPortableRoot(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)
            || !Path.GetFileName(exePath).Equals("ProxySwitcher.exe", StringComparison.OrdinalIgnoreCase))
            return null;
        var app = Path.GetDirectoryName(Path.GetFullPath(exePath));
        var release = Path.GetDirectoryName(app);
        var releases = Path.GetDirectoryName(release);
        var root = Path.GetDirectoryName(releases);
        if (root is null
            || !Path.GetFileName(app)!.Equals("app", StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(Path.GetFileName(release), out var version) || version.Build < 0 || version.Revision >= 0
            || !Path.GetFileName(releases)!.Equals("releases", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(root, "bootstrap.json")))
            return null;
        return root;
    }
}
