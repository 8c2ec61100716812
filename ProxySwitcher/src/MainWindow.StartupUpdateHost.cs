/*
 * Connects MainWindow and App to the IStartupUpdateHost contract, and holds small window helpers.
 * Inspection, preparation and the update claim run on worker threads through one
 * PortableUserUpdateTransaction rooted at the app's portable folder. A status session is opened,
 * then armed for an attempt, and aborted or disposed when the attempt ends. The broker is stopped,
 * the update is requested, and the window closes for the handoff. The remaining members append
 * rule lines, load saved preferences through a lazily created store, gate auto-connect, and resume
 * startup when the user keeps the current version.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using ProxySwitcher.Core;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the window and app for the update coordinator; the window's flags decide whether the
    /// handoff may go ahead.
    /// </summary>
    private sealed class WindowStartupUpdateHost : IStartupUpdateHost, IDisposable
    {
        private MainWindow _window;
        private App _app;
        /// <summary>
        /// Stays null until OpenStatusAsync completes, so ArmStatusAsync throws before then, while
        /// AbortStatusAsync and Dispose do nothing.
        /// </summary>
        private UpdateStatusSession? _status;
        private readonly PortableUserUpdateTransaction _transaction;

        /// <summary>Creates a host bound to the portable root of the running application.</summary>
        public WindowStartupUpdateHost(MainWindow window, App app)
        {
            _window = window;
            _app = app;
            // A missing portable root fails construction at once, so no host exists for a run
            // without that folder.
            _transaction = new(_app.PortableRoot ?? throw new InvalidOperationException());
        }

        /// <summary>Verifies and selects the pending folder on a worker thread.</summary>
        public Task<QueuedUpdateInspection> InspectAsync(CancellationToken token) => Task.Run(() => _transaction.InspectQueuedUpdateAsync(token), token);

        /// <summary>Re-checks every queued file against the signed release.json on a worker thread.</summary>
        public Task PrepareAsync(QueuedUpdateInspection inspection, IProgress<ZipPreparationProgress> progress, CancellationToken token)
            => Task.Run(() => _transaction.PrepareQueuedReleaseAsync(inspection, progress, token, true), token);

        /// <summary>Opens the update status session before touching components.</summary>
        public async Task OpenStatusAsync(QueuedUpdateInspection inspection, CancellationToken token) => _status = await _app.OpenPortableUpdateStatusAsync(inspection, token).ConfigureAwait(true);

        /// <summary>Performs the update claim away from the GUI message loop.</summary>
        public Task<StartupUpdateClaim> ClaimAsync(QueuedUpdateInspection inspection, bool explicitRetry, CancellationToken token)
         => Task.Run(() => _transaction.ClaimStartupUpdateAsync(inspection, explicitRetry, token), token);

        /// <summary>Stops the privileged broker before the update is applied.</summary>
        public Task<bool> StopComponentAsync(CancellationToken token) => _app.PrepareBrokerForUpdateAsync(token);

        /// <summary>Arms the opened status session for the given update attempt.</summary>
        public Task ArmStatusAsync(StartupUpdateAttempt attempt, CancellationToken token)
         => _status?.ArmAsync(_app.PortableRoot, attempt, token)
             ?? throw new InvalidOperationException();
        /// <summary>Requests the portable update unless the window is closing.</summary>
        public Task HandoffAsync(CancellationToken token)
        {
            // Throwing OperationCanceledException makes a closing or disposed window end the
            // attempt as a cancellation, and no update request is sent.
            if (_window._closing || _window._disposed)
                throw new OperationCanceledException();
            return _app.RequestPortableUpdateAsync(token);
        }
        /// <summary>Aborts the status session if one was opened.</summary>
        public Task AbortStatusAsync(CancellationToken token) => _status?.AbortAsync(token) ?? Task.CompletedTask;

        /// <summary>Routes state changes to the active WPF window.</summary>
        public void Observe(StartupUpdateState state)
            => _window.ObserveStartupUpdate(state);

        /// <summary>Clears unsaved-change flags and closes the window for the update handoff.</summary>
        public void CloseForHandoff()
        {
            // Cleared before Close, so the close path sees no unsaved settings or rules and treats
            // the exit as explicit.
            _window._dirty = false; _window._rulesDirty = false; _window._explicitExit = true;
            // Diagnostics may be null, in which case nothing is logged.
            _window.Diagnostics?.Write("updates.restart_handoff", "Проверенное обновление передано координатору; ожидается закрытие GUI, окно установки остаётся видимым.");
            _window.Close();
        }
        /// <summary>Releases the status session if one was opened.</summary>
        public void Dispose() => _status?.Dispose();
    }

    /// <summary>Appends rule lines after the existing text, dropping its trailing whitespace.</summary>
    internal static string AppendLines(string existing, string[] additions)
    {
        // With no additions the text comes back unchanged, trailing whitespace included.
        if (additions.Length == 0) return existing;
        // Example: "a.com  " plus ["b.com","c.com"] gives "a.com", a newline, "b.com", a newline,
        // "c.com"; whitespace-only text gives just the joined additions.
        var prefix = existing.TrimEnd().Length == 0 ? string.Empty : existing.TrimEnd() + Environment.NewLine;
        return prefix + string.Join(Environment.NewLine, additions);
    }

    /// <summary>
    /// Creates the preferences store on first use and keeps it in _preferences for later calls.
    /// </summary>
    private bool? LoadSavedProxyAllPc()
        => (_preferences ??= new UiPreferencesStore()).LoadSavedProxyAllPc();
    private bool? LoadSavedSuppressIpv6Dns()
        => (_preferences ??= new UiPreferencesStore()).LoadSavedSuppressIpv6Dns();

    /// <summary>
    /// Auto-connect needs the user's opt-in and an idle window with no unsaved edits; a null
    /// session counts as not running.
    /// </summary>
    private bool CanStartAutoConnect()
        => _autoConnectOptIn && !_closing && !_disposed && !_busy && !_stopping && !_updateAction
           && !_autoStartChanging && !_dirty && !_rulesDirty && _session?.IsRunning != true;

    private bool? LoadSavedProxyAllPcPreference()
        => (_preferences ??= new UiPreferencesStore()).LoadSavedProxyAllPc();

    private bool? LoadSavedSuppressIpv6DnsPreference()
        => (_preferences ??= new UiPreferencesStore()).LoadSavedSuppressIpv6Dns();

    private void OnContinueWithCurrentVersion(object sender, RoutedEventArgs e)
    {
        // Acts only while startup services are held and no update or handoff is under way; if the
        // current application is not App, the handoff check reads as false.
        if (!_startupServicesHeld || _startupUpdateInProgress || ((System.Windows.Application.Current as App)?.PortableUpdateHandoffPending ?? false))
            return;
        var app = System.Windows.Application.Current as App;
        // Once the broker has confirmed its exit for an update, resuming is refused and the notice
        // asks the user to restart instead.
        if (app is not null && app.Broker?.IsExitConfirmed == true)
        {
            _updateNotice = "Сетевой компонент уже остановлен для обновления. Закройте приложение и снова запустите корневой ProxySwitcher.exe.";
            RefreshUpdateControls();
            return;
        }
        // Releasing the hold first also makes repeated clicks return early at the guard above.
        _startupServicesHeld = false;
        // The null-forgiving operators assume both buttons were created before this handler can
        // run.
        _continueCurrentButton!.Visibility = Visibility.Collapsed;
        _retryStartupUpdateButton!.Visibility = Visibility.Collapsed;
        // Without an App instance, the buttons are hidden but startup does not resume.
        app?.ResumeAfterStartupUpdateGate(this);
    }

    private sealed record ProcessLibraryCard(
        ApplicationServicePreset Preset, Border Card, TextBlock Status, CheckBox GuardCheck,
        Button Button, string SearchText);
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateHomeLayout();
    private sealed record ProfileChoice(Guid Id, string Name, string CountryName, ImageSource Flag);
    private sealed record LiveRow(
        string Process, string Target, string Route, string State,
        string Started, string Sent, string Received, string Detail);
    private sealed record LibraryPresetSpec(
        string Id,
        string DisplayName,
        IReadOnlyList<string> Domains,
        IReadOnlyList<string> Executables,
        bool IncludesTelegram = false);

    /// <summary>
    /// Each tick samples traffic before refreshing connections, passing false.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e) { SampleTrafficTick(); RefreshConnections(false); }

    private void CloseAllowed()
    {
        // Set before Close because Close raises the Closing event synchronously, and the flag must
        // already be visible there.
        _allowClose = true;
        Close();
    }
}
