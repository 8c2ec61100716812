/*
 * Holds the main window's field state and handles two things: the routing-mode options and
 * auto-connect at startup. Each routing checkbox handler saves the new value to the UI preferences
 * store, copies it into a field and refreshes the badges. A loading flag silences the Checked
 * events that fire when the code itself resets a box. Auto-connect is set up once from the stored
 * startup preferences and listens to every editable control. BeginAutoConnectOnce then builds a
 * coordinator whose readiness check reads many of the window's busy and dirty flags, and it does
 * nothing unless InitializeAutoConnect has already succeeded.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Data;
using System.Windows.Threading;
using ProxySwitcher.Core;
using Application = System.Windows.Application;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// True sends all PC traffic through the proxy and false routes by rules; it changes only after
    /// the new value has been saved.
    /// </summary>
    private bool _proxyAllPc;
    private bool _suppressIpv6Dns;
    /// <summary>
    /// Raised while code writes the routing checkboxes itself, so both change handlers return early
    /// instead of saving the value again.
    /// </summary>
    private bool _loadingRoutingMode;
    private ProxySwitcher.Core.StartupPreferencesStore _startupPreferences;
    private ProxySwitcher.Core.AutoConnectCoordinator _autoConnect;
    /// <summary>
    /// Created with the window; BeginAutoConnectOnce attaches the coordinator to it.
    /// </summary>
    private readonly ProxySwitcher.Core.AutoConnectLaunchGate _autoConnectLaunch = new();
    private Task _autoConnectTask;
    private bool _loadingStartup;
    private bool _autoConnectOptIn;
    private bool _autoConnectInitialized;
    private bool _autoConnectBegan;
    private ProxySwitcher.Core.AppLifetimePortableEngineBroker _observedBroker;
    private readonly Dictionary<string, ProcessLibraryCard> _processLibraryCards = new();
    private readonly List<(string, StackPanel, List<Border>)> _processLibraryGroups = new();
    private ProxySwitcher.Core.WindowCloseBehavior _closeBehavior;
    private bool _explicitExit;
    private bool _closeChoicePending;
    private CloseChoiceDialog _closeChoiceDialog;
    private Func<WindowCloseChoice> _isolatedCloseChoice;
    private bool _syncingHome;
    private bool _editingCountry;
    private ListCollectionView _countriesView;
    private ProxySwitcher.Core.CountryInfo _clientCountry;
    private bool _geoStartupRequested;
    private bool _geoInProgress;
    private readonly CancellationTokenSource _geoCancellation = new();
    private ProxySwitcher.Core.ProfileStore _profiles;
    private ProxySwitcher.Core.ProxyProfile _profile;
    private bool _loadingProfile;
    private bool _dirty;
    private TrayIcon _trayIcon;
    /// <summary>
    /// Fires once per second.
    /// </summary>
    private readonly DispatcherTimer _connectionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Queue<string> _history = new();
    private Func<MessageBoxResult> _isolatedProfileConfirmation;
    /// <summary>
    /// A 33 ms interval gives about 30 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _heroAnimTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private double _heroPhase;
    private Point? _routeStartPoint;
    private Point? _routeControlPoint;
    private Point? _routeEndPoint;
    private bool _worldDotsInitialized;
    private bool _syncingLibrary;
    private bool _syncingGuardChecks;
    private bool _loadingPreferences;
    private string _libraryCategory;
    private ProxySwitcher.Core.UiPreferencesStore _preferences;
    private readonly HashSet<string> _guardedPresetsDraft = new();
    private bool _portableRestarting;
    private bool _loadingProtocol;
    private bool _passwordRevealed;
    private bool _syncingPasswordBoxes;
    private ProxySwitcher.Core.RuleProfile _rule;
    private bool _rulesDirty;
    private IReadOnlyList<ProxySwitcher.Core.RuleProfile> _allRules = [];
    private Func<MessageBoxResult> _isolatedRulesConfirmation;
    private bool _changingNavigation;
    private const int MaxRenderedDomainChips = 80;
    private bool _updatingRuleChips;
    private bool _startupUpdateInProgress;
    private bool _startupServicesHeld;
    private Button _continueCurrentButton;
    private Button _retryStartupUpdateButton;
    private const string AutoStartExitWaitMessage = "Дождитесь завершения настройки автозапуска, затем закройте приложение.";
    private const string AutoStartUpdateWaitMessage = "Дождитесь завершения настройки автозапуска перед обновлением.";
    private ProxySwitcher.Core.IAutoStartManager _autoStartManager;
    private ProxySwitcher.Core.PortableUserAutoStartManager _portableUserAutoStart;
    private ProxySwitcher.Core.PortableUserAutoStartState _portableAutoStartState;
    private bool _loadingAutoStart;
    private bool _autoStartBusy;
    private bool _autoStartChanging;
    private bool _autoStartCanChange;
    private bool? _confirmedAutoStartEnabled;
    private Task _autoStartOperation;
    private int _autoStartInitializationClaimed;
    private bool _cleaningLegacyInstall;
    private bool _telegramEnabled;
    private string _telegramPath;
    private Action<TelegramRuleEditor> _isolatedTelegramEditor;
    /// <summary>
    /// Both rate history arrays below are sized to this, holding 60 samples each.
    /// </summary>
    private const int TrafficHistoryCapacity = 60;
    private readonly double[] _dlRateHistory = new double[TrafficHistoryCapacity];
    private readonly double[] _ulRateHistory = new double[TrafficHistoryCapacity];
    private long _lastObservedDownloadBytes;
    private long _lastObservedUploadBytes;
    private long _lastObservedTicks;
    private double _peakDownloadRate;
    private bool _wasSessionRunningForChart;
    private ProxySwitcher.Core.IUpdateMonitor _updates;
    private TextBlock _updateStatusText;
    private Button _checkUpdateButton;
    private Button _installUpdateButton;
    private bool _updateAction;
    private string _updateNotice;
    private Version _readyUpdateNoticeVersion;
    private Version _promptedUpdateVersion;
    private bool _updatePromptOpen;
    private TaskCompletionSource _updatePromptGate;
    private ProxySwitcher.Core.UpdateDiagnosticSnapshot _lastLoggedUpdate;
    private ProxySwitcher.Core.VerifiedUpdatePackage _installingPackage;
    private CancellationTokenSource _updateCancellation;
    private Button _cancelUpdateButton;
    private Button _laterUpdateButton;
    internal Button _whatsNewButton;
    private ProgressBar _updateProgressBar;
    private TextBlock _updateProgressText;
    private int _updatesInitializationClaimed;
    private readonly ProxySwitcher.Core.SessionController _session;
    private readonly bool _layoutCheck;
    private readonly Func<Task> _isolatedStop;
    private readonly Func<ProxySwitcher.Core.AppSettings, string, string, CancellationToken, Task> _isolatedConnect;
    private bool _powerEventsSubscribed;
    private CancellationTokenSource _actionCancellation;
    private Task _activeAction;
    private bool _busy;
    private bool _closing;
    private bool _allowClose;
    private bool _disposed;
    private bool _stopping;
    private int _statusVersion;
    /// <summary>
    /// Initial and maximum count of 1, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _stopGate = new(1, 1);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindowNative(nint hWnd);

    /// <summary>
    /// Reads both routing preferences and puts them into the checkboxes under the loading flag, so
    /// the handlers do not save them back. With no preferences store, both modes default to false.
    /// </summary>
    private void InitializeRoutingMode()
    {
        _loadingRoutingMode = true;
        try
        {
            _proxyAllPc = _preferences?.LoadProxyAllPc() ?? false;
            _suppressIpv6Dns = _preferences?.LoadSuppressIpv6Dns() ?? false;
            ProxyAllPcInput.IsChecked = _proxyAllPc;
            // This checkbox is null-checked here and in its handler, while ProxyAllPcInput is used
            // directly.
            if (SuppressIpv6DnsInput != null)
            {
                SuppressIpv6DnsInput.IsChecked = _suppressIpv6Dns;
            }
            RefreshRoutingMode();
        }
        finally
        {
            // Reset in finally so that an exception from RefreshRoutingMode cannot leave the
            // handlers muted for good.
            _loadingRoutingMode = false;
        }
    }

    private void OnSuppressIpv6DnsChanged(object sender, RoutedEventArgs e)
    {
        if (SuppressIpv6DnsInput == null || _loadingRoutingMode)
        {
            return;
        }
        // When the profile is locked, the click is undone by writing the stored value back under
        // the loading flag, so that write does not re-enter this handler.
        if (!CanEditProfile())
        {
            _loadingRoutingMode = true;
            try
            {
                SuppressIpv6DnsInput.IsChecked = _suppressIpv6Dns;
            }
            finally
            {
                _loadingRoutingMode = false;
            }
            return;
        }
        bool value = SuppressIpv6DnsInput.IsChecked == true;
        try
        {
            // Nothing is saved in layout-check mode. When an isolated stop delegate is set, the
            // value is saved only if a store was supplied, so no new store is created in that
            // setup.
            if (!_layoutCheck && (_isolatedStop == null || _preferences != null))
            {
                (_preferences ??= new ProxySwitcher.Core.UiPreferencesStore()).SaveSuppressIpv6Dns(value);
            }
            // The field changes only after the save succeeds; if the save throws, the catch block
            // below restores the checkbox from the unchanged field.
            _suppressIpv6Dns = value;
            RefreshRoutingMode();
            // No status message is shown while the preferences are loading.
            if (!_loadingPreferences)
            {
                StatusText.Text = value
                    ? "Включено подавление IPv6 DNS (AAAA) для выбранных правил. Применится при следующем подключении."
                    : "Подавление IPv6 DNS (AAAA) выключено. Применится при следующем подключении.";
            }
        }
        catch (Exception exc)
        {
            // The exception is logged, the checkbox is rolled back to the last saved value, and
            // the status line reports the failure.
            Diagnostics?.Exception("ui.save_suppress_ipv6_dns", exc);
            _loadingRoutingMode = true;
            try
            {
                SuppressIpv6DnsInput.IsChecked = _suppressIpv6Dns;
            }
            finally
            {
                _loadingRoutingMode = false;
            }
            StatusText.Text = "Не удалось сохранить настройку AAAA. Проверьте доступ к папке профиля Windows.";
        }
    }

    private void OnProxyAllPcChanged(object sender, RoutedEventArgs e)
    {
        // Follows the same guard, save, roll-back pattern as the IPv6 DNS handler, applied to the
        // routing-mode setting.
        if (ProxyAllPcInput == null || _loadingRoutingMode)
        {
            return;
        }
        if (!CanEditProfile())
        {
            _loadingRoutingMode = true;
            try
            {
                ProxyAllPcInput.IsChecked = _proxyAllPc;
            }
            finally
            {
                _loadingRoutingMode = false;
            }
            return;
        }
        bool value = ProxyAllPcInput.IsChecked == true;
        try
        {
            // The same persistence guard as the AAAA setting: it skips layout checks and isolated
            // runs that have no store.
            if (!_layoutCheck && (_isolatedStop == null || _preferences != null))
            {
                (_preferences ??= new ProxySwitcher.Core.UiPreferencesStore()).SaveProxyAllPc(value);
            }
            _proxyAllPc = value;
            RefreshRoutingMode();
            if (!_loadingPreferences)
            {
                StatusText.Text = value
                    ? "Выбрано проксирование всего ПК: IPv4 TCP в интернете. Локальная сеть напрямую, UDP блокируется, IPv6 вне приложения. Подключитесь вручную."
                    : "Выбран режим по правилам. Сохранённые сайты и программы не изменены. Подключитесь вручную.";
            }
        }
        catch (Exception exc)
        {
            Diagnostics?.Exception("ui.save_routing_mode", exc);
            _loadingRoutingMode = true;
            try
            {
                ProxyAllPcInput.IsChecked = _proxyAllPc;
            }
            finally
            {
                _loadingRoutingMode = false;
            }
            StatusText.Text = "Не удалось сохранить режим проксирования. Прежний режим сохранён; проверьте доступ к папке профиля Windows.";
        }
    }

    /// <summary>
    /// Turns the two fields into badge text, tolerating badge controls that are not yet built, and
    /// then redraws the rule visuals so they match the mode.
    /// </summary>
    private void RefreshRoutingMode()
    {
        if (RoutingModeText != null)
        {
            RoutingModeText.Text = _proxyAllPc
                ? "Весь ПК · IPv4 TCP в интернете через прокси"
                : "По правилам · только выбранные сайты и приложения";
        }
        if (Ipv6PolicyBadgeText != null)
        {
            Ipv6PolicyBadgeText.Text = _suppressIpv6Dns
                ? "Только IPv4 · подавление AAAA для выбранных правил"
                : "Только IPv4 · IPv6 вне приложения";
        }
        RefreshRuleVisuals();
    }

    private void InitializeAutoConnect()
    {
        if (_autoConnectInitialized)
        {
            return;
        }
        // The method returns without setting the initialized flag, which leaves
        // BeginAutoConnectOnce inert and lets a later call try again.
        if (_layoutCheck || (_isolatedStop != null && _startupPreferences == null))
        {
            return;
        }
        _autoConnectInitialized = true;
        _startupPreferences ??= new ProxySwitcher.Core.StartupPreferencesStore();
        ProxySwitcher.Core.StartupPreferences startup = _startupPreferences.Load();
        // Unreadable startup preferences count as opted out; for example, Valid false with
        // AutoConnectAfterLogon true still gives false.
        _autoConnectOptIn = startup.Valid && startup.AutoConnectAfterLogon;
        // Raised only around this assignment, which marks the checkbox write as coming from stored
        // settings rather than from the user.
        _loadingStartup = true;
        AutoConnectInput.IsChecked = _autoConnectOptIn;
        _loadingStartup = false;
        if (!startup.Valid)
        {
            AutoConnectStatusText.Text = "Настройка автоподключения не прочитана. Автоподключение выключено.";
        }
        // Every editable profile, rule, protocol, country and routing control reports to
        // OnAutoConnectSettingChanged, so an edit made during startup is seen by the auto-connect
        // logic.
        foreach (TextBox box in new[] { ProfileNameInput, ProxyHostInput, ProxyPortInput, UsernameInput, RuleNameInput, ApplicationsInput, DomainsInput })
        {
            box.TextChanged += OnAutoConnectSettingChanged;
        }
        PasswordInput.PasswordChanged += OnAutoConnectSettingChanged;
        foreach (ComboBox combo in new[] { ProfileInput, HomeProfileInput, RuleProfileInput, LibraryRuleProfileInput, ProtocolInput, CountryInput })
        {
            combo.SelectionChanged += OnAutoConnectSettingChanged;
        }
        foreach (CheckBox check in new[] { ProxyAllPcInput, ProxyTlsInput, RememberPasswordInput, RouteViaVpnInput, SuppressIpv6DnsInput })
        {
            check.Checked += OnAutoConnectSettingChanged;
            check.Unchecked += OnAutoConnectSettingChanged;
        }
        // Null-conditional because the coordinator exists only after BeginAutoConnectOnce has run.
        Closed += (_, _) => _autoConnect?.Dispose();
        RefreshAutoConnectControls();
    }

    private void BeginAutoConnectOnce()
    {
        // Requires prior initialization, a window that is still open and a loaded profile store;
        // the began flag makes the method one-shot.
        if (!_autoConnectInitialized || _autoConnectBegan || _closing || _disposed || _profiles == null)
        {
            return;
        }
        // A connection needs either a real session or an isolated connect delegate; without one
        // the began flag stays false.
        if (_session == null && _isolatedConnect == null)
        {
            return;
        }
        // Set before the coordinator is built, so a second call cannot start another startup run.
        _autoConnectBegan = true;
        // The lambdas read the stores only when the coordinator asks for them. They use the saved
        // routing values rather than the live fields.
        var provider = new ProxySwitcher.Core.SavedConnectionProvider(
            () => _profiles.Load(),
            id => _profiles.ReadPassword(id),
            () => (_preferences ??= new ProxySwitcher.Core.UiPreferencesStore()).LoadSavedProxyAllPc(),
            () => (_preferences ??= new ProxySwitcher.Core.UiPreferencesStore()).LoadSavedSuppressIpv6Dns());
        ProxySwitcher.Core.INetworkAvailability network = new ProxySwitcher.Core.SystemNetworkAvailability();
        // The coordinator connects only while this predicate holds. Unsaved profile or rule edits,
        // a busy action, an update, an auto-start change or a running session each make it false.
        _autoConnect = new ProxySwitcher.Core.AutoConnectCoordinator(
            provider, network, ConnectSavedSnapshotAsync,
            () => _autoConnectOptIn && !_closing && !_disposed && !_busy && !_stopping
                && !_updateAction && !_autoStartChanging && !_dirty && !_rulesDirty
                && _session?.IsRunning != true);
        _autoConnect.Changed += OnAutoConnectObservation;
        // The launch gate observes this coordinator from now on.
        _autoConnectLaunch.Attach(_autoConnect);
        // The startup run gets the opt-in flag and a wait step for the broker and prompt; the task
        // is kept in a field.
        _autoConnectTask = _autoConnect.RunStartupAsync(
            _autoConnectOptIn, WaitForBrokerAndPromptReadyAsync);
    }
}
