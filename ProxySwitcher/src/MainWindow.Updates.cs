/*
 * Builds and drives the update section of the main window, and turns rows of the live connections
 * grid into proxy rules. InitializeUpdates creates the controls in code and hooks Loaded. On
 * Loaded, OnStartUpdates claims one-time initialization, picks a regular or portable monitor,
 * subscribes to its Changed event and starts it. Each change is marshalled through the dispatcher
 * into RefreshUpdateControls, which logs changed diagnostic snapshots, repaints through
 * ShowUpdateObservation and may queue a once-per-version prompt. Shared flags such as _closing,
 * _disposed, _busy and _updatePromptOpen gate every step, and the prompt's answer either leaves a
 * notice or stops the proxy and starts installation.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{

    /// <summary>
    /// Parameterless constructor; forwards to the three-argument overload with false and two nulls.
    /// </summary>
    public MainWindow() : this(false, null, null)
    {
    }

    /// <summary>
    /// Returns without touching the status line when nothing is selected, the selection is not a
    /// LiveRow, or its target is blank.
    /// </summary>
    private void OnCopySelectedConnectionTarget(object sender, RoutedEventArgs e)
    {
        if (ConnectionsGrid.SelectedItem is not LiveRow row || string.IsNullOrWhiteSpace(row.Target)) return;
        // Any exception from the clipboard call is turned into a status message rather than
        // propagating out of the click handler.
        try
        {
            System.Windows.Clipboard.SetText(row.Target);
            StatusText.Text = "Адрес «" + row.Target + "» скопирован в буфер обмена.";
        }
        catch
        {
            StatusText.Text = "Не удалось скопировать адрес в буфер обмена.";
        }
    }

    private void ApplyConnectionRowToProxyRules(LiveRow row, bool preferDomainOnly = false)
    {
        // Rules are added only while CanEditProfile allows editing; otherwise the status line asks
        // the user to disconnect first and nothing changes.
        if (!CanEditProfile())
        {
            StatusText.Text = "Сначала нажмите «Отключить» на главном экране, чтобы добавить новое правило.";
            return;
        }

        string host = ExtractHostFromTarget(row.Target);
        // Non-browser executables get an application rule before the host is even considered.
        // Browsers fall through so the rule can name the site instead of the whole browser.
        if (!preferDomainOnly && row.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !IsBrowserProcessName(row.Process))
        {
            TryAppendApplicationRule(row.Process, autoSave: true);
            return;
        }

        // Any non-empty host that does not parse as an IP address is treated as a domain name and
        // saved immediately.
        if (host.Length > 0 && !IPAddress.TryParse(host, out _))
        {
            TryAppendDomainRule(host, autoSave: true);
            return;
        }

        // Reached when the host is empty or a literal IP. Any .exe, browsers included, falls back
        // to a program rule unless preferDomainOnly was requested.
        if (!preferDomainOnly && row.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            TryAppendApplicationRule(row.Process, autoSave: true);
            return;
        }

        StatusText.Text = "Для этого соединения указан прямой IP-адрес без доменного имени; добавьте саму программу (.exe).";
    }

    /// <summary>
    /// Case-insensitive match against seven fixed executable names; it compares the whole string,
    /// so a name with a directory part would not match.
    /// </summary>
    private static bool IsBrowserProcessName(string exe)
        => exe.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("msedge.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("firefox.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("browser.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("opera.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("brave.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("vivaldi.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops the text after the last colon as a port: "example.com:443" gives "example.com", and
    /// "example.com" is returned trimmed. A target starting with '[' yields "", which makes the
    /// caller skip the domain-rule branch.
    /// </summary>
    private static string ExtractHostFromTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith('[')) return "";
        int i = target.LastIndexOf(':');
        return i > 0 ? target[..i].Trim() : target.Trim();
    }

    // Ensures Loaded initializes the update surface at most once.
    private bool ClaimUpdatesInitialization() => Interlocked.CompareExchange(ref _updatesInitializationClaimed, 1, 0) == 0;

    /// <summary>
    /// Builds the Updates panel in code and stores the controls in fields that
    /// RefreshUpdateControls and ShowUpdateObservation null-check before use. Until this has run,
    /// those methods return without doing anything.
    /// </summary>
    private void InitializeUpdates()
    {
        StackPanel panel = SystemUpdatesPanel;
        _updateStatusText = new TextBlock { Text = "Обновления ещё не настроены.", TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_updateStatusText);
        TextBlock help = new() { Text = "Проверка при запуске и каждые 2 часа. При выходе новой версии появится окно выбора: обновить сразу или позже через этот раздел.", Margin = new Thickness(0, 8, 0, 12) };
        help.SetResourceReference(FrameworkElement.StyleProperty, "HelpText");
        panel.Children.Add(help);
        _updateProgressBar = new ProgressBar { Height = 7, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 5) };
        _updateProgressBar.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        _updateProgressBar.SetResourceReference(Control.BackgroundProperty, "ButtonBrush");
        AutomationProperties.SetName(_updateProgressBar, "Прогресс загрузки обновления");
        _updateProgressText = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
        _updateProgressText.SetResourceReference(FrameworkElement.StyleProperty, "HelpText");
        panel.Children.Add(_updateProgressBar);
        panel.Children.Add(_updateProgressText);
        WrapPanel buttons = new();
        // Both buttons start disabled; ShowUpdateObservation enables them once a monitor reports a
        // non-idle, actionable state.
        _checkUpdateButton = new Button { Content = "Проверить обновления", Margin = new Thickness(0, 0, 8, 8), IsEnabled = false };
        _installUpdateButton = new Button { Content = "Обновить", Margin = new Thickness(0, 0, 0, 8), IsEnabled = false };
        _installUpdateButton.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        // After CheckAsync, an available version with no local changelog entry triggers a remote
        // changelog fetch. Controls are repainted only if the fetch reports success and the window
        // is still open. ConfigureAwait(true) keeps the continuation on the UI thread, which the
        // control access needs.
        _checkUpdateButton.Click += async (_, _) =>
        {
            // Checking is its own explicit user intent, so a previously dismissed
            // version may re-prompt if the check still finds it available.
            _updateNotice = null;
            _promptedUpdateVersion = null;
            if (_updates is not null)
            {
                await _updates.CheckAsync();
                if (_updates.Observation.Status == UpdateStatus.Available
                    && _updates.Observation.AvailableVersion is { } publicVersion
                    && !ReleaseChangelog.HasEntryForVersion(publicVersion)
                    && await ReleaseChangelog.FetchAndCacheRemoteAsync().ConfigureAwait(true)
                    && !_closing && !_disposed)
                    RefreshUpdateControls();
            }
        };
        // The install button uses the same OnInstallUpdate handler that the prompt calls for
        // non-portable monitors.
        _installUpdateButton.Click += OnInstallUpdate;
        buttons.Children.Add(_checkUpdateButton); buttons.Children.Add(_installUpdateButton); panel.Children.Add(buttons);
        _cancelUpdateButton = new Button { Content = "Отменить загрузку", Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 8) };
        // Cancel only signals the shared token source. RefreshUpdateControls shows this button
        // only while _updateCancellation is non-null.
        _cancelUpdateButton.Click += (_, _) => _updateCancellation?.Cancel();
        buttons.Children.Add(_cancelUpdateButton);
        _laterUpdateButton = new Button { Content = "Позже", Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 8) };
        // ShowUpdateObservation makes this button visible only when a portable update is ready to
        // install and no handoff is pending.
        _laterUpdateButton.Click += (_, _) => DeferPortableUpdate();
        buttons.Children.Add(_laterUpdateButton);
        _whatsNewButton = new Button { Content = "Что нового", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(_whatsNewButton, "Что нового в ProxySwitcher");
        _whatsNewButton.Click += OnShowWhatsNew;
        panel.Children.Add(_whatsNewButton);

        // GPL attribution: point to the sing-box 1.14.3 source bundle.
        Button srcLink = new()
        {
            Content = "Исходники ядра sing-box (GPL)",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 3, 0, 3),
            MinHeight = 24
        };
        srcLink.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        // Ignored in layout-check mode or while an isolated stop is set. UseShellExecute lets the
        // shell open the address with its default handler. A launch failure becomes an update
        // notice and a repaint instead of an exception.
        srcLink.Click += (_, _) =>
        {
            if (_layoutCheck || _isolatedStop is not null) return;
            try
            {
                Process.Start(new ProcessStartInfo("https://update.example/sources/sing-box-1.14.3-corresponding-source.zip") { UseShellExecute = true });
            }
            catch
            {
                _updateNotice = "Не удалось открыть ссылку на исходники ядра в браузере.";
                RefreshUpdateControls();
            }
        };
        panel.Children.Add(srcLink);
        // The monitor is created and started from Loaded, not here. The Closed handler below
        // disposes the monitor only if it implements IDisposable.
        Loaded += OnStartUpdates;
        // Once the window has closed, the monitor is disposed, any in-flight download is signalled
        // to cancel and the package being installed is released.
        Closed += (_, _) =>
        {
            (_updates as IDisposable)?.Dispose();
            _updateCancellation?.Cancel();
            _installingPackage?.Dispose();
        };
    }

    /// <summary>
    /// Unsubscribes first, so the handler runs at most once per subscription even when it returns
    /// early. Layout check, isolated stop or a pending portable activation therefore leave updates
    /// unstarted for this window. The Interlocked claim stops a second start from any other path.
    /// </summary>
    private void OnStartUpdates(object? sender, RoutedEventArgs e)
    {
        Loaded -= OnStartUpdates;
        if (_layoutCheck || _isolatedStop is not null || (Application.Current as App)?.PortableActivationPending == true) return;
        if (!ClaimUpdatesInitialization()) return;
        try
        {
            // If the assembly carries no version, 0.0.0 is passed to the monitor.
            Version currentVersion = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
            App? app = Application.Current as App;
            string? portableRoot = app?.PortableRoot;
            // A PortableRoot selects the portable monitor, which also gets the zip channel
            // configuration and the installed release hash. Otherwise the regular channel is used.
            if (portableRoot is null)
                _updates = new UpdateMonitor(currentVersion, UpdateChannel.CreateConfiguration());
            else
                _updates = new PortableUpdateMonitor(currentVersion, ZipUpdateChannel.CreateConfiguration(), portableRoot, app!.InstalledReleaseSha256);
            // Subscribes and paints the initial state before Start, so changes raised once the
            // monitor starts reach the handler.
            _updates.Changed += OnUpdatesChanged;
            RefreshUpdateControls();
            _updates.Start();
        }
        catch
        {
            // Any exception while building or starting the monitor is reported three ways: status
            // text, a diagnostic entry and a failed observation with InvalidConfiguration given to
            // the session.
            if (_updateStatusText is not null)
                _updateStatusText.Text = "Обновления не настроены или конфигурация канала недействительна.";
            Diagnostics?.Write("updates.configuration_invalid", "Канал обновлений не запущен: конфигурация недействительна.");
            _session?.ObserveUpdate(new UpdateObservation(UpdateStatus.Failed, "") { FailureCode = UpdateFailureCode.InvalidConfiguration });
        }
    }

    /// <summary>
    /// Changed may arrive on any thread, so the repaint is queued on the dispatcher. _disposed is
    /// checked again inside because the window can be disposed between queuing and running.
    /// </summary>
    private void OnUpdatesChanged()
    {
        if (_disposed || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!_disposed) RefreshUpdateControls();
        });
    }

    /// <summary>
    /// With no monitor yet, an Idle placeholder is shown and busy defaults to true, so every update
    /// button stays disabled.
    /// </summary>
    private void RefreshUpdateControls()
    {
        if (_updateStatusText is null || _checkUpdateButton is null || _installUpdateButton is null) return;
        UpdateObservation observation = _updates?.Observation ?? new UpdateObservation(UpdateStatus.Idle, "Обновления ещё не настроены.");
        UpdateDiagnosticSnapshot diagnostic = UpdateDiagnosticSnapshot.From(observation);
        // Logs and forwards to the session only when the snapshot differs from the last logged
        // one, so repeated identical refreshes add no diagnostic noise.
        if (_updates is not null && _lastLoggedUpdate != diagnostic)
        {
            _lastLoggedUpdate = diagnostic;
            Diagnostics?.Write("updates.state", "Статус: " + diagnostic.Status + "; код: " + diagnostic.ErrorCode + (diagnostic.HttpStatus is { } http ? "; HTTP " + http : "") + ".");
            _session?.ObserveUpdate(observation);
        }
        ShowUpdateObservation(observation, _updates?.IsBusy ?? true);
        if (_cancelUpdateButton is not null)
        {
            // The label switches while a portable restart is in progress. The button is visible
            // only while a cancellation source exists, the window is open and no portable handoff
            // is pending.
            _cancelUpdateButton.Content = _portableRestarting ? "Отменить проверку" : "Отменить загрузку";
            _cancelUpdateButton.Visibility = _updateCancellation is not null && !_closing && !_disposed
                && Application.Current is not App { PortableUpdateHandoffPending: true }
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Every refresh that sees an available version asks for a prompt;
        // MaybePromptAvailableUpdate filters out repeats and unsuitable moments.
        if (observation.Status == UpdateStatus.Available && observation.AvailableVersion is { } availableVersion)
            MaybePromptAvailableUpdate(availableVersion);
    }

    /// <summary>Completes when the update dialog closes.</summary>
    internal async Task WaitWhileUpdatePromptOpenAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Loops because a new prompt, with a new gate, can open after the awaited one completes. A
        // missing gate ends the wait, and cancellation surfaces as an exception from WaitAsync.
        while (_updatePromptOpen)
        {
            Task? gate = _updatePromptGate?.Task;
            if (gate is null) break;
            await gate.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Skips when this version was already prompted or a prompt is open. Also skips during
    /// shutdown, startup updates, update actions, portable restart or handoff, layout check and
    /// isolated stop.
    /// </summary>
    private void MaybePromptAvailableUpdate(Version availableVersion)
    {
        if (_updates is null || _promptedUpdateVersion == availableVersion || _updatePromptOpen
            || _closing || _disposed || _startupUpdateInProgress || _updateAction
            || _portableRestarting || Application.Current is App { PortableUpdateHandoffPending: true }
            || _layoutCheck || _isolatedStop is not null) return;
        // The version is recorded before the dialog shows, so it is not offered again until the
        // check button clears _promptedUpdateVersion. RunContinuationsAsynchronously keeps gate
        // waiters from running inline inside the dialog's finally block. Background priority lets
        // pending dispatcher work run before the dialog opens.
        _promptedUpdateVersion = availableVersion;
        _updatePromptOpen = true;
        _updatePromptGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = PresentAvailableUpdateDialogAsync(availableVersion));
    }

    /// <summary>
    /// choice defaults to Later. The finally block clears the open flag and completes the gate on
    /// every exit, including the early returns, so WaitWhileUpdatePromptOpenAsync callers are
    /// released.
    /// </summary>
    private async Task PresentAvailableUpdateDialogAsync(Version availableVersion)
    {
        UpdatePromptChoice choice = UpdatePromptChoice.Later;
        try
        {
            // Setup/proxy work can finish while this marshalled continuation is
            // queued. The committed observation must still be the same version.
            if (_closing || _disposed || _updates is null
                || _updates.Observation.Status != UpdateStatus.Available
                || _updates.Observation.AvailableVersion != availableVersion) return;
            // Fetches the remote changelog only when no local entry exists, repainting on success.
            // Window state is rechecked after the await.
            if (!ReleaseChangelog.HasEntryForVersion(availableVersion)
                && await ReleaseChangelog.FetchAndCacheRemoteAsync().ConfigureAwait(true)
                && !_closing && !_disposed) RefreshUpdateControls();
            if (_closing || _disposed) return;

            // A hidden window is restored from the tray before it becomes the owner of the modal
            // dialog.
            if (!IsVisible) ShowFromTray();
            Version installedVersion = typeof(App).Assembly.GetName().Version ?? AppVersionInfo.CurrentChannelVersion;
            UpdateAvailableDialog dialog = new(installedVersion, availableVersion) { Owner = this };
            dialog.ShowDialog();
            choice = dialog.Choice;
        }
        finally
        {
            _updatePromptOpen = false;
            _updatePromptGate?.TrySetResult();
        }
        // The window may have closed while the modal dialog was open.
        if (_closing || _disposed) return;
        // Choosing Later stores a notice. ShowUpdateObservation displays it in place of the
        // monitor message until it is cleared, for example by the check button.
        if (choice == UpdatePromptChoice.Later)
        {
            _updateNotice = "Доступна версия " + AppVersionInfo.FormatForDisplay(availableVersion) + ". Установить её можно в любое время в разделе «Система».";
            StatusText.Text = _updateNotice;
            RefreshUpdateControls();
            return;
        }

        // Auto-connect is cancelled and awaited before any session stop, and the window state is
        // checked again afterwards.
        await CancelAndWaitAutoConnectAsync().ConfigureAwait(true);
        if (_closing || _disposed) return;
        MainTabs.SelectedItem = SystemPage;
        // A running or busy session is stopped first; installation is abandoned if the stop fails
        // or the window starts closing.
        if ((_session?.IsRunning == true) || _busy)
        {
            if (!await StopSessionAsync("Остановка прокси для установки обновления…").ConfigureAwait(true)
                || _closing || _disposed)
                return;
        }

        // The portable path downloads only if not yet ready. It restarts only if the package is
        // ready and still matches the version the user accepted.
        if (_updates is IPortableUpdateMonitor portable)
        {
            if (portable.Observation.Status != UpdateStatus.ReadyToInstall)
                await InstallPortableUpdateAsync(portable).ConfigureAwait(true);
            if (!_closing && !_disposed && portable.Observation.Status == UpdateStatus.ReadyToInstall
                && portable.Observation.AvailableVersion == availableVersion)
                await RestartPortableUpdateAsync(portable).ConfigureAwait(true);
        }
        else
        {
            // Non-portable monitors reuse the install button's handler, with this window as
            // sender.
            OnInstallUpdate(this, new RoutedEventArgs());
        }
    }

    private void ShowUpdateObservation(UpdateObservation observation, bool busy)
    {
        if (_updateStatusText is null || _checkUpdateButton is null || _installUpdateButton is null) return;
        // A notice tied to a ready version is dropped once the observation is no longer ready for
        // that exact version.
        if (_readyUpdateNoticeVersion is { } noticedVersion
            && (observation.Status != UpdateStatus.ReadyToInstall || observation.AvailableVersion != noticedVersion))
        {
            _readyUpdateNoticeVersion = null;
            _updateNotice = null;
        }

        string message = observation.Message;
        // An available version that resolves to a public display version replaces the monitor's
        // message with a friendlier one.
        if (observation.Status == UpdateStatus.Available
            && observation.FailureCode == UpdateFailureCode.None
            && observation.AvailableVersion is { } availableVersion
            && ReleaseChangelog.TryResolvePublicVersion(availableVersion, out string displayVersion)
            && !string.IsNullOrWhiteSpace(displayVersion))
            message = $"Доступна версия {displayVersion}. Нажмите «Обновить», когда будете готовы.";

        // Because + binds tighter than ??, a pending notice is shown alone, without the diagnostic
        // suffix.
        _updateStatusText!.Text = _updateNotice ?? message + UpdateDiagnosticSnapshot.From(observation).DisplaySuffix;
        bool actionable = !_closing && !_disposed && !_updateAction && !_autoStartChanging && !busy;
        // The check button stays disabled in the Idle state, which is also the placeholder state
        // before a monitor exists.
        _checkUpdateButton!.IsEnabled = actionable && observation.Status != UpdateStatus.Idle;
        _installUpdateButton!.IsEnabled = actionable && Application.Current is not App { PortableUpdateHandoffPending: true }
            && observation.AvailableVersion is not null
            && observation.Status is UpdateStatus.Available or UpdateStatus.ReadyToInstall;

        bool portableReady = _updates is IPortableUpdateMonitor && observation.Status == UpdateStatus.ReadyToInstall;
        bool handoffPending = Application.Current is App { PortableUpdateHandoffPending: true };
        _installUpdateButton!.Content = portableReady
            ? "Перезапустить сейчас"
            : "Обновить";
        if (_laterUpdateButton is not null)
        {
            _laterUpdateButton.Visibility = portableReady && !handoffPending ? Visibility.Visible : Visibility.Collapsed;
            _laterUpdateButton.IsEnabled = actionable && !handoffPending;
        }

        // During a startup update this section is skipped. A Downloading stage at 100% still shows
        // 99, and only a verified ready state fills the bar. With TotalBytes 1000 and
        // DownloadedBytes 1200, the text shows 1000 of 1000. With no percent, the bar is
        // indeterminate.
        if (!_startupUpdateInProgress && _updateProgressBar is not null && _updateProgressText is not null)
        {
            bool downloading = observation.Stage == UpdateStage.Downloading;
            bool verifying = observation.Stage == UpdateStage.Verifying;
            bool complete = observation.Status == UpdateStatus.ReadyToInstall && observation.Stage == UpdateStage.ReadyToInstall && observation.DownloadPercent == 100;
            _updateProgressBar.Visibility = _updateProgressText.Visibility = downloading || verifying || complete ? Visibility.Visible : Visibility.Collapsed;
            _updateProgressBar.IsIndeterminate = verifying || (downloading && observation.DownloadPercent is null);
            _updateProgressBar.Value = complete ? 100 : Math.Clamp(observation.DownloadPercent ?? 0, 0, 99);
            _updateProgressText.Text = verifying
                ? "Проверяем загруженные файлы…"
                : complete
                    ? "Проверено. Обновление готово к перезапуску."
                    : observation.TotalBytes is > 0 and var total
                        ? FormatBytes(Math.Clamp(observation.DownloadedBytes ?? 0, 0, total)) + " из " + FormatBytes(total) + (observation.DownloadPercent is { } percent ? " · " + Math.Clamp(percent, 0, 99) + " %" : "")
                        : "Загружено: " + FormatBytes(Math.Max(0, observation.DownloadedBytes ?? 0));
        }
    }

    /// <summary>
    /// Returns false with a visible notice while auto-start is changing or the proxy or window is
    /// busy. A pending handoff returns false with no notice.
    /// </summary>
    private bool CanInstallUpdate()
    {
        if (Application.Current is App { PortableUpdateHandoffPending: true }) return false;
        if (_autoStartChanging)
        {
            _updateNotice = AutoStartUpdateWaitMessage;
            RefreshUpdateControls();
            return false;
        }
        if (_closing || _disposed || _busy || _stopping || _session?.IsRunning == true)
        {
            _updateNotice = "Перед обновлением отключите прокси и дождитесь завершения текущего действия.";
            RefreshUpdateControls();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike CanInstallUpdate, this stops a running proxy itself. It then still calls
    /// CanInstallUpdate, which can refuse if state changed during the stop.
    /// </summary>
    private async Task<bool> EnsureReadyToApplyUpdateAsync()
    {
        if (Application.Current is App { PortableUpdateHandoffPending: true } || _closing || _disposed) return false;
        if (_autoStartChanging)
        {
            _updateNotice = AutoStartUpdateWaitMessage;
            RefreshUpdateControls();
            return false;
        }
        if (_session?.IsRunning == true || _busy || _stopping)
        {
            _updateNotice = "Отключаем активный прокси перед установкой обновления…";
            RefreshUpdateControls();
            if (!await StopSessionAsync("Прокси автоматически отключён для установки обновления.").ConfigureAwait(true)
                || _closing || _disposed)
            {
                _updateNotice = "Не удалось автоматически остановить прокси. Отключите его вручную и повторите.";
                RefreshUpdateControls();
                return false;
            }
            // The progress notice is cleared after a successful stop so it does not mask the
            // monitor status.
            _updateNotice = null;
        }
        return CanInstallUpdate();
    }

    /// <summary>
    /// The owner is set only while this window is visible; otherwise the dialog opens unowned.
    /// </summary>
    private void OnShowWhatsNew(object? sender, RoutedEventArgs e)
    {
        if (_closing || _disposed) return;
        Version installed = typeof(App).Assembly.GetName().Version ?? AppVersionInfo.CurrentChannelVersion;
        Version? available = _updates?.Observation.AvailableVersion;
        new WhatsNewDialog(
            installed,
            available) { Owner = IsVisible ? this : null }.ShowDialog();
    }

    /// <summary>
    /// Null when the current application is not App, so every Diagnostics?.Write call is skipped.
    /// </summary>
    private ProxySwitcher.Core.DiagnosticLog? Diagnostics => (Application.Current as App)?.Diagnostics;

    /// <summary>
    /// Returns false when there is no session; otherwise forwards the report and returns true.
    /// </summary>
    internal bool ReportApplicationFailure()
    {
        if (_session is null) return false;
        _session.ReportApplicationFailure();
        return true;
    }
}
