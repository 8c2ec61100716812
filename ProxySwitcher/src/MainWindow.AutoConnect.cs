using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>Starts as "not offered" until RefreshFeatureAvailabilityAsync reads the package.</summary>
    private PremiumFeatureState _autoStartFeature = new();

    /// <summary>
    /// Reads whether this package offers autostart and, when it does, creates the per-user manager.
    /// No build here has an IAutoStartManager, so _autoStartManager stays null.
    /// </summary>
    private async Task RefreshFeatureAvailabilityAsync()
    {
        string? root = (Application.Current as App)?.PortableRoot;
        try
        {
            // The package files are read off the UI thread.
            _autoStartFeature = await Task.Run(() => PremiumFeatureState.ForPackage(root));
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("autostart.feature", ex);
            _autoStartFeature = new PremiumFeatureState { Message = "Не удалось проверить состав пакета. Автозапуск недоступен." };
        }
        if (_autoStartFeature.Allowed && root is not null)
            _portableUserAutoStart ??= new PortableUserAutoStartManager(root);
    }

    /// <summary>
    /// Enables the opt-in once auto-connect is set up and explains, while it is on, what it will do.
    /// With the opt-in off the text is left alone (it holds the last save or read message).
    /// </summary>
    private void RefreshAutoConnectControls()
    {
        if (AutoConnectInput is null || AutoConnectStatusText is null || _closing || _disposed)
            return;
        AutoConnectInput.IsEnabled = _autoConnectInitialized;
        if (!_autoConnectInitialized || !_autoConnectOptIn)
            return;
        AutoConnectStatusText.Text = _dirty || _rulesDirty
            ? "Автоподключение использует только сохранённые профиль и правила: сохраните изменения."
            : _confirmedAutoStartEnabled == true
                ? "После входа в Windows будет подключён сохранённый профиль."
                : "Сохранённый профиль подключится при запуске приложения. Чтобы подключаться после входа в Windows, включите автозапуск.";
    }

    private void OnAutoConnectChanged(object sender, RoutedEventArgs e)
    {
        // Loading the saved value, a layout check or an isolated window without a store saves nothing.
        if (_loadingStartup || !_autoConnectInitialized)
            return;
        bool enabled = AutoConnectInput.IsChecked == true;
        try
        {
            (_startupPreferences ??= new StartupPreferencesStore()).Save(enabled);
            // Assigned after a successful save, so the catch can restore the checkbox from it.
            _autoConnectOptIn = enabled;
            if (!enabled)
            {
                CancelAutoConnect();
                AutoConnectStatusText.Text = "Автоподключение выключено.";
            }
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("ui.save_auto_connect", ex);
            _loadingStartup = true;
            try { AutoConnectInput.IsChecked = _autoConnectOptIn; }
            finally { _loadingStartup = false; }
            AutoConnectStatusText.Text = "Не удалось сохранить настройку автоподключения. Проверьте доступ к папке профиля Windows.";
            return;
        }
        RefreshAutoConnectControls();
    }

    /// <summary>
    /// A user edit of anything a connection uses stops a pending auto-connect; it would connect with
    /// the saved values, not the ones on screen. Text, password, selection and check events all land
    /// here (their argument types derive from RoutedEventArgs).
    /// </summary>
    private void OnAutoConnectSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingProfile || _loadingStartup || _loadingRoutingMode || _loadingProtocol
            || _editingCountry || _syncingHome || _syncingLibrary || _syncingPasswordBoxes || _closing || _disposed)
            return;
        CancelAutoConnect();
        RefreshAutoConnectControls();
    }

    /// <summary>Shows the coordinator's step texts; they can arrive from any thread.</summary>
    private void OnAutoConnectObservation(string text)
    {
        if (_disposed || Dispatcher.HasShutdownStarted)
            return;
        Diagnostics?.Write("autoconnect.state", text);
        Dispatcher.BeginInvoke(() =>
        {
            if (!_disposed)
                AutoConnectStatusText.Text = text;
        });
    }

    /// <summary>
    /// The coordinator's connect: the saved profile, routed and reported like a click on
    /// «Подключить». The session's failure is rethrown so the coordinator sees it as well.
    /// </summary>
    private async Task ConnectSavedSnapshotAsync(SavedConnectionSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(() => ConnectSavedSnapshotAsync(snapshot, cancellationToken)).Task.Unwrap();
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The same refusals as OnConnect; the state may have changed since the coordinator checked.
        // A declined UAC prompt is asked again only on a click, so here the broker must be ready.
        if (_busy || _stopping || _closing || _disposed || _updateAction || _portableRestarting
            || CurrentPortableBroker is { IsReady: false } || _session?.IsRunning == true || (_session is null && _isolatedConnect is null))
            throw new OperationCanceledException();
        Diagnostics?.RegisterSecret(snapshot.Username);
        Diagnostics?.RegisterSecret(snapshot.Password);
        Diagnostics?.Write("ui.auto_connect", "Автоподключение сохранённого профиля.");
        AppSettings settings = snapshot.Settings;
        ProxyProfile profile = snapshot.Profile;
        ExceptionDispatchInfo? failure = null;
        await RunActionAsync(async ct =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken);
            try
            {
                if (_isolatedConnect is not null)
                {
                    await _isolatedConnect(settings, snapshot.Username, snapshot.Password, linked.Token);
                    return;
                }
                _session!.ConfigureProxy(ProxyEndpoint.Create(profile.Host, profile.Port, profile.Protocol, profile.UseTls));
                await _session.ConnectAsync(settings, snapshot.Username, snapshot.Password, linked.Token);
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
                throw;
            }
        });
        failure?.Throw();
    }

    /// <summary>
    /// The coordinator's wait before it connects: the startup update gate has passed, the portable
    /// broker (if any) has finished starting, and no update prompt is open.
    /// </summary>
    private async Task WaitForBrokerAndPromptReadyAsync(CancellationToken cancellationToken)
    {
        // Neither the gate flag nor a broker that is still starting raises one event for both, so
        // this polls; the token ends the wait. A declined, failed or ended broker will not become
        // ready by itself, so the wait ends there too and the connect is refused.
        while ((Application.Current as App)?.PortableActivationPending == true
               || CurrentPortableBroker is { State: AppLifetimeBrokerState.Idle or AppLifetimeBrokerState.Launching or AppLifetimeBrokerState.Connecting })
            await Task.Delay(250, cancellationToken);
        await WaitWhileUpdatePromptOpenAsync(cancellationToken);
    }

    private Task CancelAndWaitAutoConnectAsync() => _autoConnect?.CancelAndWaitAsync() ?? Task.CompletedTask;

    private void CancelAutoConnect() => _autoConnect?.Cancel();

    /// <summary>
    /// No broker (not portable) lets the session run the engine itself. A broker allows connecting
    /// when ready, or when a declined UAC prompt may be asked again (OnConnect retries it).
    /// </summary>
    private bool BrokerAllowsConnect => CurrentPortableBroker is not { } broker || broker.IsReady || broker.CanRetryDeclinedElevation;

    private AppLifetimePortableEngineBroker? CurrentPortableBroker => (Application.Current as App)?.Broker;

    private string? BrokerSessionPhase => CurrentPortableBroker?.SessionPhase;

    private int? BrokerSessionError => CurrentPortableBroker?.SessionError;

    /// <summary>The hero text for a broker that is not ready and has reported no failure.</summary>
    private string DescribeCurrentBroker(AppLifetimeBrokerState state, AppLifetimePortableEngineBroker broker) => state switch
    {
        AppLifetimeBrokerState.Idle => (Application.Current as App)?.PortableActivationPending == true
            ? "Проверяем сохранённое обновление перед запуском сетевого компонента…"
            : "Сетевой компонент не запущен",
        AppLifetimeBrokerState.Launching => "Подтвердите запрос Windows (UAC) для сетевого компонента",
        AppLifetimeBrokerState.ElevationDeclined => broker.CanRetryDeclinedElevation
            ? "Запрос прав отклонён · нажмите «Подключить», чтобы повторить"
            : "Запрос прав отклонён · перезапустите приложение",
        AppLifetimeBrokerState.Connecting => "Подключаемся к сетевому компоненту…",
        AppLifetimeBrokerState.Ready => "Сетевой компонент готов",
        AppLifetimeBrokerState.Exited => broker.IsExitConfirmed
            ? "Сетевой компонент остановлен"
            : "Сетевой компонент завершился · перезапустите приложение",
        _ => "Сетевой компонент не запустился · откройте журналы"
    };

    /// <summary>Called by App once the window exists; the broker's state changes repaint the dashboard.</summary>
    internal void AttachPortableBrokerObserver()
    {
        var broker = CurrentPortableBroker;
        if (broker is null || ReferenceEquals(broker, _observedBroker))
            return;
        DetachPortableBrokerObserver();
        _observedBroker = broker;
        broker.StateChanged += OnObservedBrokerStateChanged;
    }

    private void DetachPortableBrokerObserver()
    {
        if (_observedBroker is null)
            return;
        _observedBroker.StateChanged -= OnObservedBrokerStateChanged;
        _observedBroker = null!;
    }

    private void OnObservedBrokerStateChanged()
    {
        // Raised from the broker's pipe and process threads.
        if (_disposed || Dispatcher.HasShutdownStarted)
            return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _closing)
                return;
            RefreshControls();
            // Once the broker is ready the offline guard of the saved rules can be put in place.
            if (_observedBroker?.IsReady == true && _session?.IsRunning != true)
                _ = SyncOfflineGuardAsync();
        });
    }

    /// <summary>
    /// Asks the broker to stop its engine and exit before the window closes; true when there is no
    /// broker or its exit is confirmed. A broker that does not answer in time keeps the window open.
    /// </summary>
    private async Task<bool> ConfirmBrokerShutdownForExitAsync()
    {
        var broker = CurrentPortableBroker;
        if (broker is null || broker.IsExitConfirmed)
            return true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            return await broker.ShutdownAsync(timeout.Token);
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("broker.close", ex);
            return false;
        }
    }

    /// <summary>
    /// Builds the library cards of ServicePresets.ProcessApplications once, one titled group per
    /// category (the categories FilterLibrary filters by), below the fixed cards in LibraryCardsPanel.
    /// </summary>
    private void EnsureProcessLibraryCards()
    {
        if (_processLibraryCards.Count > 0 || LibraryCardsPanel is null)
            return;
        foreach (var group in ServicePresets.ProcessApplications.GroupBy(x => ProcessLibraryCategory(x.Id)))
        {
            var (title, searchWords) = group.Key switch
            {
                "browsers" => ("Браузеры", "браузеры"),
                "games" => ("Игры", "игры"),
                _ => ("Мессенджеры", "мессенджеры общение")
            };
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var heading = new TextBlock { Text = title };
            heading.SetResourceReference(StyleProperty, "CardHeading");
            panel.Children.Add(heading);
            var cardsHost = new WrapPanel();
            panel.Children.Add(cardsHost);
            var cards = new List<Border>();
            foreach (var preset in group)
            {
                var content = new StackPanel();
                var name = new TextBlock { Text = preset.Name, Margin = new Thickness(0, 0, 0, 2) };
                name.SetResourceReference(StyleProperty, "CardHeading");
                content.Children.Add(name);
                var executables = new TextBlock { Text = string.Join(", ", preset.Executables) };
                executables.SetResourceReference(StyleProperty, "HelpText");
                content.Children.Add(executables);
                var status = new TextBlock { Margin = new Thickness(0, 8, 0, 8) };
                content.Children.Add(status);
                var guard = new CheckBox { Content = "Блокировать без прокси", Tag = preset.Id, Margin = new Thickness(0, 0, 0, 8) };
                guard.Checked += OnLibraryGuardChanged;
                guard.Unchecked += OnLibraryGuardChanged;
                content.Children.Add(guard);
                var button = new Button { Content = "Добавить", Tag = preset.Id, HorizontalAlignment = HorizontalAlignment.Left };
                button.Click += OnAddLibraryService;
                content.Children.Add(button);
                // The look of the fixed cards (MainWindow.xaml's LibraryCard style).
                var card = new Border { Child = content };
                card.SetResourceReference(StyleProperty, "LibraryCard");
                cardsHost.Children.Add(card);
                cards.Add(card);
                string searchText = string.Join(' ', new[] { preset.Name, preset.Id, searchWords, "приложения" }.Concat(preset.Executables));
                _processLibraryCards[preset.Id] = new ProcessLibraryCard(preset, card, status, guard, button, searchText);
            }
            LibraryCardsPanel.Children.Add(panel);
            _processLibraryGroups.Add((group.Key, panel, cards));
        }
    }

    /// <summary>The same id-to-category table as FilterLibrary.</summary>
    private static string ProcessLibraryCategory(string id) => id switch
    {
        "Chrome" or "Firefox" or "Edge" or "YandexBrowser" => "browsers",
        "Steam" or "BleachRebirthOfSouls" => "games",
        _ => "messengers"
    };

    /// <summary>
    /// Builds the country box's template while the window is built, before any profile's country is
    /// shown. Built later, when the Proxies page first opens, the box would copy a saved country into
    /// its new edit box outside ApplyCountryInput's guard, and OnCountrySearchChanged would take that
    /// for typing: list filtered, selection cleared, profile marked as edited.
    /// </summary>
    private void OnCountryInputInitialized(object? sender, EventArgs e) => ((ComboBox)sender!).ApplyTemplate();

    /// <summary>Locks the legacy cleanup card while OnCleanupLegacyInstall runs and shows its progress.</summary>
    private void SetLegacyCleanupBusy(bool busy, string message)
    {
        _cleaningLegacyInstall = busy;
        CleanupLegacyButton.IsEnabled = !busy;
        LegacyCleanupStatusText.Visibility = Visibility.Visible;
        LegacyCleanupStatusText.Text = message;
        LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
    }
}
