/*
 * Drives the System page and the live traffic chart of the main window. Preferences are read from
 * a lazily created UiPreferencesStore and written back on change, while the _loadingPreferences
 * and _loadingAutoStart flags keep handlers from treating code-driven checkbox changes as user
 * edits. Backup export and import go through _profiles, and legacy-install detection and cleanup
 * run on the thread pool. Auto-start is queried and changed through either _autoStartManager or
 * _portableUserAutoStart, with _autoStartBusy gating the controls. A per-tick sampler shifts two
 * fixed-length rate histories and redraws the chart, and connection snapshots are grouped into
 * per-process rows from which proxy rules can be added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ProxySwitcher.Core;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Atomically moves _autoStartInitializationClaimed from 0 to 1 and returns true only for the
    /// caller that made that move; every later caller sees 1 and gets false.
    /// </summary>
    private bool ClaimAutoStartInitialization()
    {
        return Interlocked.CompareExchange(ref _autoStartInitializationClaimed, 1, 0) == 0;
    }
    /// <summary>
    /// Sets neutral placeholders before real values are known: the close-behaviour index is set
    /// under _loadingPreferences so its change handler does not save it, and the auto-start
    /// checkbox is left indeterminate until the actual state is queried once the window has loaded.
    /// </summary>
    private void InitializeSystem()
    {
        SystemVersionText.Text = "Версия 1.0.2";
        _loadingPreferences = true;
        CloseBehaviorInput.SelectedIndex = 0;
        _loadingPreferences = false;
        _loadingAutoStart = true;
        // A null IsChecked makes OnAutoStartChanged return at its guard, so the indeterminate
        // placeholder can never be taken as a request.
        AutoStartInput.IsChecked = null;
        _loadingAutoStart = false;
        Loaded += OnInitializeAutoStart;
    }

    /// <summary>
    /// Serves both as the Loaded handler and as a direct call from ResumePortableServices; it only
    /// awaits the refresh, which reports its own failures in the auto-start status text.
    /// </summary>
    private async void OnInitializeAutoStart(object sender, RoutedEventArgs e)
    {
        await RefreshAutoStartAsync();
    }

    /// <summary>
    /// Creates the tray first, because the hide-to-tray check reads _trayIcon.Visible; then starts
    /// the auto-start refresh, update and geo handlers directly, passing a fresh RoutedEventArgs.
    /// </summary>
    internal void ResumePortableServices()
    {
        InitializeTray();
        // Because && short-circuits, the preferences store is created here only when not in layout
        // check, not isolated and the tray icon is visible.
        if (!_layoutCheck && _isolatedStop is null && (_trayIcon?.Visible ?? false) && (_preferences ??= new UiPreferencesStore()).LoadStartMinimizedToTray())
        {
            OnHideToTray(this, new RoutedEventArgs());
        }
        OnInitializeAutoStart(this, new RoutedEventArgs());
        OnStartUpdates(this, new RoutedEventArgs());
        OnInitialGeoLookup(this, new RoutedEventArgs());
        if (!_layoutCheck && _isolatedStop is null)
        {
            // Not awaited; the card method returns quietly if detection throws and leaves the card
            // as it was.
            _ = RefreshLegacyInstallCardAsync();
        }
    }
    /// <summary>
    /// The loading flag covers the whole body, and the finally clears it even if the store throws;
    /// a flag left raised would make later user toggles of these controls save nothing.
    /// </summary>
    private void InitializePreferences()
    {
        _loadingPreferences = true;
        try
        {
            _preferences ??= new UiPreferencesStore();
            DarkThemeInput.IsChecked = _preferences.LoadDarkTheme();
            ApplyTheme(DarkThemeInput.IsChecked == true);
            _closeBehavior = _preferences.LoadCloseBehavior();
            // The cast relies on the combo box items being ordered like the close-behaviour enum
            // values.
            CloseBehaviorInput.SelectedIndex = (int)_closeBehavior;
            if (StartMinimizedInput is not null) StartMinimizedInput.IsChecked = _preferences.LoadStartMinimizedToTray();
            InitializeRoutingMode();
        }
        finally
        {
            _loadingPreferences = false;
        }
    }
    private void OnStartMinimizedChanged(object sender, RoutedEventArgs e)
    {
        // Skips saving while preferences are being loaded, during layout check, or when isolated
        // with no store already created, so an isolated run never creates a store from here.
        if (StartMinimizedInput is null || _loadingPreferences || _layoutCheck || (_isolatedStop is not null && _preferences is null)) return;
        bool enabled = StartMinimizedInput.IsChecked == true;
        try
        {
            (_preferences ??= new UiPreferencesStore()).SaveStartMinimizedToTray(enabled);
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("ui.save_start_minimized", ex);
            // The revert runs under _loadingPreferences so the reverted checkbox does not re-enter this
            // handler and attempt another save.
            _loadingPreferences = true;
            try { StartMinimizedInput.IsChecked = !enabled; }
            finally { _loadingPreferences = false; }
            StatusText.Text = "Не удалось сохранить настройку сворачивания при запуске.";
        }
    }
    /// <summary>
    /// Saves any pending profile edits and rule edits first so the exported file holds them; if the
    /// settings cannot be read or either save fails, nothing is exported.
    /// </summary>
    private void OnExportBackup(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _profiles is null) return;
        // For example, with _dirty true and TryReadSettings failing, the whole condition is true
        // and the handler returns before the dialog opens.
        if (_dirty && !(TryReadSettings(out AppSettings pendingSettings) && SaveProfile(pendingSettings))) return;
        if (_rulesDirty && !SaveRuleInputs(true)) return;
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить резервную копию настроек ProxySwitcher",
            Filter = "Резервная копия ProxySwitcher (*.json)|*.json",
            FileName = $"ProxySwitcher-backup-{DateTime.Now:yyyyMMdd}.json",
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // The result is discarded because ExportBackupToPath already reports success or failure in
        // the notice and status bar.
        _ = ExportBackupToPath(dialog.FileName);
    }
    /// <summary>
    /// Repeats the editability guard because it can be called with a path directly, without the
    /// dialog; only a UserVisibleException message is shown verbatim, any other failure shows fixed
    /// text and is logged.
    /// </summary>
    internal bool ExportBackupToPath(string filePath)
    {
        if (!CanEditProfile() || _profiles is null) return false;
        try
        {
            _profiles.ExportBackupFile(filePath);
            ShowBackupNotice("Резервная копия профилей и правил сохранена (без паролей).", isError: false);
            StatusText.Text = "Резервная копия настроек успешно сохранена.";
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("ui.export_backup", ex);
            string message = ex is UserVisibleException ? ex.Message : "Не удалось сохранить резервную копию.";
            ShowBackupNotice(message, isError: true);
            StatusText.Text = message;
            return false;
        }
    }
    /// <summary>
    /// Unlike export, pending edits are not saved here; ConfirmLeaveProfile must return true before
    /// the file dialog opens.
    /// </summary>
    private void OnImportBackup(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _profiles is null || !ConfirmLeaveProfile()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Восстановить настройки ProxySwitcher из копии",
            Filter = "Резервная копия ProxySwitcher (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        _ = ImportBackupFromPath(dialog.FileName);
    }

    /// <summary>
    /// Imports the file, then reloads the UI with the restored active profile id; if that reload
    /// returns false the method returns false without showing any notice.
    /// </summary>
    internal bool ImportBackupFromPath(string filePath)
    {
        if (!CanEditProfile() || _profiles is null) return false;
        try
        {
            ProfileCollection restored = _profiles.ImportBackupFile(filePath);
            if (!LoadProfiles(restored.ActiveProfileId)) return false;
            ShowBackupNotice($"Восстановлено профилей: {restored.Profiles.Count}, наборов правил: {restored.RuleProfiles.Count}.", isError: false);
            StatusText.Text = "Резервная копия восстановлена. При необходимости укажите пароли прокси.";
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("ui.import_backup", ex);
            string message = ex is UserVisibleException ? ex.Message : "Не удалось восстановить резервную копию.";
            ShowBackupNotice(message, isError: true);
            StatusText.Text = message;
            return false;
        }
    }
    /// <summary>
    /// SetResourceReference resolves the brush dynamically, so the notice colour follows later
    /// theme switches without being set again.
    /// </summary>
    private void ShowBackupNotice(string message, bool isError)
    {
        if (BackupStatusText is null) return;
        BackupStatusText.Visibility = Visibility.Visible;
        BackupStatusText.Text = message;
        BackupStatusText.SetResourceReference(TextBlock.ForegroundProperty, isError ? "ErrorBrush" : "MutedBrush");
    }

    /// <summary>
    /// Detection runs on the thread pool; any exception leaves the card's visibility unchanged.
    /// </summary>
    internal async Task RefreshLegacyInstallCardAsync()
    {
        if (_disposed || _closing || SystemLegacyCleanupCard is null)
        {
            return;
        }
        LegacyInstallationStatus status;
        try
        {
            status = await Task.Run(LegacyInstallationCleaner.Detect);
        }
        catch
        {
            return;
        }
        // Checked again after the await because the window may have started closing while
        // detection ran.
        if (_disposed || _closing)
        {
            return;
        }

        SystemLegacyCleanupCard.Visibility = status.IsPresent ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Asks for confirmation, runs removal on the thread pool, and in every outcome refreshes the
    /// card and controls in the finally block.
    /// </summary>
    private async void OnCleanupLegacyInstall(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this, LegacyInstallationCleaner.ConfirmationMessage, "Очистить старую установку ProxySwitcher", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK)
        {
            return;
        }
        SetLegacyCleanupBusy(true, "Удаляется старое приложение и его служба. Будет запрошено повышение прав.");
        try
        {
            LegacyCleanupResult cleanup = await Task.Run(LegacyInstallationCleaner.Remove);
            SetLegacyCleanupBusy(false, cleanup.Status.Message);
            // Shows the status message while old data is still reported present, otherwise a fixed
            // not-found text.
            StatusText.Text = cleanup.Status.IsPresent ? cleanup.Status.Message : "Старые данные ProxySwitcher не обнаружены.";
            if (cleanup.SystemRestartRequired)
            {
                MessageBox.Show(this, cleanup.Status.Message, "Перезагрузка рекомендована", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            SetLegacyCleanupBusy(false, "Старую установку автоматически удалить не удалось. Данные пользователя сохранены.");
            // Logs a fixed warning without exception details; the user sees the exception message
            // only when it is a UserVisibleException.
            Diagnostics?.Warning("ui.legacy_install", "Legacy cleanup failed; data was preserved.");
            MessageBox.Show(this, ex is UserVisibleException ? ex.Message : "Операция отменена или завершилась с ошибкой. Старые данные оставлены без изменений.", "Очистка не выполнена", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            await RefreshLegacyInstallCardAsync();
            RefreshControls();
        }
    }
    /// <summary>
    /// The theme is applied before the guard, so it takes effect even while preferences load; only
    /// saving is suppressed. A failed save keeps the applied theme, unlike the start-minimized
    /// handler, which reverts.
    /// </summary>
    private void OnThemeChanged(object sender, RoutedEventArgs e)
    {
        if (DarkThemeInput is null) return;
        bool isDark = DarkThemeInput.IsChecked == true;
        ApplyTheme(isDark);
        if (_loadingPreferences || _layoutCheck || (_isolatedStop is not null && _preferences is null)) return;
        try
        {
            (_preferences ??= new UiPreferencesStore()).SaveDarkTheme(isDark);
        }
        catch (Exception saveException)
        {
            Diagnostics?.Exception("ui.save_theme", saveException);
            StatusText.Text = "Тема применена к окну, но не сохранена для следующего запуска. Проверьте доступ к папке профиля Windows.";
        }
    }

    private async void OnRefreshAutoStart(object sender, RoutedEventArgs e)
    {
        // Keeps the running refresh task in _autoStartOperation before awaiting it.
        _autoStartOperation = RefreshAutoStartAsync();
        await _autoStartOperation;
    }

    private async void OnAutoStartChanged(object sender, RoutedEventArgs e)
    {
        // Ignores code-driven changes, toggles while busy or during an update action, states that
        // cannot change, a closing or disposed window, and the indeterminate value.
        if (_loadingAutoStart || _autoStartBusy || _updateAction || !_autoStartCanChange || _closing || _disposed || !AutoStartInput.IsChecked.HasValue) return;
        // Auto-connect is cancelled and awaited before the auto-start setting is changed.
        // _autoStartBusy is raised before that first await, so a second toggle meanwhile returns
        // at the guard above; ChangeAutoStartAsync keeps it raised while it writes.
        _autoStartBusy = true;
        RefreshAutoStartControls();
        try
        {
            await CancelAndWaitAutoConnectAsync();
            // IsChecked is read after the cancel await; RefreshAutoStartControls above disabled
            // the checkbox while busy, so it still holds the user's toggle.
            _autoStartOperation = ChangeAutoStartAsync(AutoStartInput.IsChecked == true);
            await _autoStartOperation;
        }
        finally
        {
            // Also needed when ChangeAutoStartAsync returns early at its availability checks,
            // because those paths never touch _autoStartBusy.
            _autoStartBusy = false;
            RefreshAutoStartControls();
        }
    }

    /// <summary>
    /// Refreshes feature availability, then queries whichever backend exists, preferring
    /// _autoStartManager; with neither, it shows an unavailable state. On failure the confirmed
    /// state is dropped, the checkbox goes indeterminate and changes are blocked until the next
    /// refresh.
    /// </summary>
    private async Task RefreshAutoStartAsync()
    {
        await RefreshFeatureAvailabilityAsync();
        if (_closing || _disposed) return;
        try
        {
            if (_autoStartManager is not null)
            {
                AutoStartState state = await _autoStartManager.QueryAsync();
                ShowAutoStartState(state);
            }
            else if (_portableUserAutoStart is not null)
            {
                // The portable query runs on the thread pool, off the UI thread.
                PortableUserAutoStartState state = await Task.Run(_portableUserAutoStart.Query);
                ShowPortableAutoStartState(state);
            }
            else
            {
                ShowAutoStartState(AutoStartState.Unavailable("Автозапуск недоступен в этой сборке."));
            }
        }
        catch (Exception ex)
        {
            _confirmedAutoStartEnabled = null;
            AutoStartInput.IsChecked = null;
            _autoStartCanChange = false;
            AutoStartStatusText.Text = "Не удалось проверить автозапуск.";
            Diagnostics?.Exception("autostart.refresh", ex);
        }
        finally
        {
            RefreshAutoStartControls();
            ClearAutoStartWaitNotices();
        }
    }

    /// <summary>
    /// Re-checks availability at change time; disabling is allowed even when required components
    /// are incomplete, and only enabling is refused then, so a user can still turn auto-start off.
    /// </summary>
    private async Task ChangeAutoStartAsync(bool enabled)
    {
        await RefreshFeatureAvailabilityAsync();
        if (!_autoStartFeature.Allowed)
        {
            ShowAutoStartState(AutoStartState.Unavailable(_autoStartFeature.Message));
            RefreshAutoStartControls();
            ClearAutoStartWaitNotices();
            return;
        }
        if (enabled && !_autoStartFeature.RequiredComponentsComplete)
        {
            ShowAutoStartState(AutoStartState.Unavailable(PremiumFeatureState.PackageIncompleteMessage));
            RefreshAutoStartControls();
            ClearAutoStartWaitNotices();
            return;
        }
        _autoStartBusy = true;
        RefreshAutoStartControls();
        try
        {
            AutoStartChangeResult result;
            if (_autoStartManager is not null)
            {
                result = await _autoStartManager.ChangeAsync(enabled);
            }
            else if (_portableUserAutoStart is not null)
            {
                // The portable backend returns the resulting state; the message below is chosen by
                // whether that state matches the request, e.g. asking to enable and getting
                // Enabled false yields the could-not-enable text.
                PortableUserAutoStartState state = await Task.Run<PortableUserAutoStartState>(enabled ? _portableUserAutoStart.Enable : _portableUserAutoStart.Disable);
                result = new AutoStartChangeResult(!state.RefreshRequired, enabled == state.Enabled, enabled == state.Enabled ? (enabled ? "Автозапуск вашего пользователя включён." : "Автозапуск вашего пользователя выключен.") : (enabled ? "Не удалось включить автозапуск вашего пользователя." : "Не удалось выключить автозапуск вашего пользователя."), state.RefreshRequired, null);
                ShowPortableAutoStartState(state);
            }
            else
            {
                // Caught by the InvalidOperationException handler below, which shows the message
                // as an unavailable state instead of a dialog.
                throw new InvalidOperationException("Автозапуск недоступен.");
            }
            if (!result.Success)
            {
                MessageBox.Show(this, result.Message, "Автозапуск ProxySwitcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // When the result carries no known value, the manager path queries again; the portable
            // path already showed its state above.
            if (result.StateKnown && result.AutoStartEnabled.HasValue)
            {
                ShowAutoStartState(AutoStartState.Known(result.AutoStartEnabled.Value, result.Message));
            }
            else if (_autoStartManager is not null)
            {
                AutoStartState state = await _autoStartManager.QueryAsync();
                ShowAutoStartState(state);
            }
            StatusText.Text = result.Success ? result.Message : "Настройка автозапуска не выполнена: " + result.Message;
        }
        catch (InvalidOperationException ex)
        {
            ShowAutoStartState(AutoStartState.Unavailable(ex.Message));
            Diagnostics?.Warning("autostart.change", ex.Message);
        }
        catch (Exception ex)
        {
            // Not awaited; re-queries so the checkbox matches the real state after an unexpected
            // failure.
            _ = RefreshAutoStartAsync();
            MessageBox.Show(this, ex is UserVisibleException ? ex.Message : "Не удалось изменить автозапуск. Повторите попытку позже.", "Автозапуск ProxySwitcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            Diagnostics?.Exception("autostart.change", ex);
        }
        finally
        {
            _autoStartBusy = false;
            RefreshAutoStartControls();
            ClearAutoStartWaitNotices();
        }
    }

    /// <summary>
    /// _confirmedAutoStartEnabled changes only for states that can change. E.g. confirmed true
    /// followed by an Unavailable state keeps the box checked and appends the last-confirmed note;
    /// with nothing confirmed yet the box stays indeterminate and no note is added.
    /// </summary>
    private void ShowAutoStartState(AutoStartState state)
    {
        if (state.CanChange) _confirmedAutoStartEnabled = state.Enabled;
        _autoStartCanChange = state.CanChange;
        // The flag makes OnAutoStartChanged ignore this programmatic set.
        _loadingAutoStart = true;
        AutoStartInput.IsChecked = _confirmedAutoStartEnabled;
        _loadingAutoStart = false;
        AutoStartStatusText.Text = state.Message + (!state.CanChange && _confirmedAutoStartEnabled.HasValue ? " Показано последнее подтверждённое состояние; текущее нужно проверить." : "");
    }

    /// <summary>
    /// Обновляет элементы автозапуска.
    /// </summary>
    private void RefreshAutoStartControls()
    {
        // The checkbox needs _autoStartCanChange, but the refresh button does not, so the user can
        // still re-query when changes are blocked.
        if (_disposed || _closing) return;
        AutoStartInput.IsEnabled = !_autoStartBusy && !_updateAction && _autoStartCanChange && (_autoStartManager is not null || _portableUserAutoStart is not null);
        RefreshAutoStartButton.IsEnabled = !_autoStartBusy && !_updateAction && (_autoStartManager is not null || _portableUserAutoStart is not null);
        RefreshAutoConnectControls();
    }

    /// <summary>
    /// Unlike ShowAutoStartState, this always overwrites the confirmed value, including null.
    /// Whether a change is allowed depends on direction: an enabled state uses CanDisable, while
    /// false or null uses CanEnable.
    /// </summary>
    private void ShowPortableAutoStartState(PortableUserAutoStartState state)
    {
        _portableAutoStartState = state;
        _confirmedAutoStartEnabled = state.Enabled;
        _autoStartCanChange = state.Enabled == true ? state.CanDisable : state.CanEnable;
        _loadingAutoStart = true;
        AutoStartInput.IsChecked = state.Enabled;
        _loadingAutoStart = false;
        AutoStartStatusText.Text = state.Message;
        RefreshAutoConnectControls();
    }

    /// <summary>
    /// Clears a notice only while it still holds the auto-start wait text, so any other message set
    /// in the meantime is kept.
    /// </summary>
    private void ClearAutoStartWaitNotices()
    {
        if (_disposed || _closing) return;
        if (_updateNotice == AutoStartUpdateWaitMessage) _updateNotice = null;
        if (StatusText.Text == AutoStartExitWaitMessage)
        {
            StatusText.Text = "Проверка настройки автозапуска завершена. Приложение можно закрыть; результат показан в разделе «Система».";
        }
    }
    /// <summary>
    /// Returns without calling OnRulesEdited when nothing changed, so reopening and confirming the
    /// editor with the same values does not mark the rules edited.
    /// </summary>
    private void UpdateTelegramDraft(bool enabled, string path)
    {
        if (_telegramEnabled == enabled && _telegramPath == path) return;
        _telegramEnabled = enabled;
        _telegramPath = path;
        OnRulesEdited(this, new());
    }
    private void OnConfigureTelegram(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _rule is null) return;
        var editor = new TelegramRuleEditor(_telegramEnabled, _telegramPath) { Owner = this };
        // When the _isolatedTelegramEditor callback is set, it receives the editor after it loads;
        // queued with BeginInvoke, it runs inside the modal dialog's message loop.
        if (_isolatedTelegramEditor is not null) editor.Loaded += (_, _) => editor.Dispatcher.BeginInvoke(() => _isolatedTelegramEditor(editor));
        if (editor.ShowDialog() != true) return;
        UpdateTelegramDraft(editor.TelegramEnabled, editor.TelegramPath);
        RefreshLibrary();
    }

    // === Таб Подключения: график скорости работает всегда (в любой вкладке) ===
    internal void SampleTrafficTick()
    {
        // Runs on every tick whatever tab is shown; only drawing depends on visibility. When the
        // session stops, baselines go to -1 once, on the transition, so the next session's first
        // tick gives a zero rate instead of a jump across sessions.
        if (_disposed || _closing) return;
        bool alive = (_session?.IsRunning ?? false) && _session.Connections.IsAvailable;
        long now = Environment.TickCount64;
        if (!alive)
        {
            if (_wasSessionRunningForChart) { _lastObservedDownloadBytes = -1; _lastObservedUploadBytes = -1; _wasSessionRunningForChart = false; }
            PushTrafficSample(0, 0);
            UpdateTrafficReadout(0, 0, _session?.Connections.DownloadedBytes ?? 0, _session?.Connections.UploadedBytes ?? 0);
            if (IsVisible && MainTabs?.SelectedItem == ConnectionsPage) RenderTrafficChart();
            return;
        }
        _wasSessionRunningForChart = true;
        long dl = _session.Connections.DownloadedBytes;
        long ul = _session.Connections.UploadedBytes;
        double rateDown = 0;
        double rateUp = 0;
        // A baseline of -1 or counters that went backwards give a zero rate for this tick, and the
        // baseline is re-taken below.
        if (_lastObservedDownloadBytes >= 0 && dl >= _lastObservedDownloadBytes && ul >= _lastObservedUploadBytes)
        {
            // The interval is at least 0.25 s: ticks 500 ms apart with 1,048,576 new bytes give
            // 2,097,152 B/s, while ticks 100 ms apart with 1,000 bytes give 4,000 B/s rather than
            // 10,000.
            double dtSeconds = Math.Max(0.25, (now - _lastObservedTicks) / 1000.0);
            rateDown = (dl - _lastObservedDownloadBytes) / dtSeconds;
            rateUp = (ul - _lastObservedUploadBytes) / dtSeconds;
        }
        _lastObservedDownloadBytes = dl;
        _lastObservedUploadBytes = ul;
        _lastObservedTicks = now;
        // The peak tracks download only and is not reset when a session ends; only the synthetic
        // injector clears it.
        if (rateDown > _peakDownloadRate) _peakDownloadRate = rateDown;
        PushTrafficSample(rateDown, rateUp);
        UpdateTrafficReadout(rateDown, rateUp, dl, ul);
        if (IsVisible && MainTabs?.SelectedItem == ConnectionsPage) RenderTrafficChart();
    }

    /// <summary>
    /// Replaces both histories and the peak with the given samples, shows the last sample and the
    /// given totals, and renders regardless of visibility or the selected tab.
    /// </summary>
    internal void InjectSyntheticTrafficSamplesForTest(IReadOnlyList<(double Down, double Up)> samples, long totalDl, long totalUl)
    {
        Array.Clear(_dlRateHistory);
        Array.Clear(_ulRateHistory);
        _peakDownloadRate = 0;
        double lastDl = 0;
        double lastUl = 0;
        foreach ((double dl, double ul) in samples)
        {
            lastDl = dl;
            lastUl = ul;
            if (dl > _peakDownloadRate) _peakDownloadRate = dl;
            PushTrafficSample(dl, ul);
        }
        UpdateTrafficReadout(lastDl, lastUl, totalDl, totalUl);
        RenderTrafficChart();
    }

    /// <summary>
    /// Shifts left by one so index 0 is the oldest and the last index the newest; negative rates
    /// are stored as 0. Both arrays are assumed to be TrafficHistoryCapacity long.
    /// </summary>
    private void PushTrafficSample(double dlBps, double ulBps)
    {
        // сдвиг на один каждый тик — старейшая выпадает, кольцевой буфер не нужен
        Array.Copy(_dlRateHistory, 1, _dlRateHistory, 0, TrafficHistoryCapacity - 1);
        Array.Copy(_ulRateHistory, 1, _ulRateHistory, 0, TrafficHistoryCapacity - 1);
        _dlRateHistory[TrafficHistoryCapacity - 1] = Math.Max(0, dlBps);
        _ulRateHistory[TrafficHistoryCapacity - 1] = Math.Max(0, ulBps);
    }

    private void UpdateTrafficReadout(double dlBps, double ulBps, long totalDl, long totalUl)
    {
        if (LiveDownloadSpeedText is null) return;
        LiveDownloadSpeedText.Text = "↓ " + FormatRate(dlBps);
        LiveUploadSpeedText.Text = "↑ " + FormatRate(ulBps);
        PeakSpeedText.Text = "Пик: ↓ " + FormatRate(_peakDownloadRate);
        SessionTrafficTotalText.Text = "Сеанс: ↓ " + FormatBytes(totalDl) + " · ↑ " + FormatBytes(totalUl);
    }

    /// <summary>
    /// 1023 gives "1023 Б/с", 1536 gives "1.5 КБ/с", 3,145,728 gives "3.00 МБ/с"; the decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatRate(double bytesPerSec)
    {
        if (bytesPerSec < 1024) return $"{bytesPerSec:0} Б/с";
        if (bytesPerSec < 1024 * 1024) return $"{bytesPerSec / 1024.0:0.0} КБ/с";
        return $"{bytesPerSec / 1024.0 / 1024.0:0.00} МБ/с";
    }

    private void OnTrafficChartSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderTrafficChart();
    }

    /// <summary>
    /// Skips canvases of 8 px or less in either dimension. The frozen geometries replace the
    /// previous Data on each call.
    /// </summary>
    private void RenderTrafficChart()
    {
        if (TrafficChartCanvas is null) return;
        double width = TrafficChartCanvas.ActualWidth;
        double height = TrafficChartCanvas.ActualHeight;
        if (width <= 8 || height <= 8) return;
        // Авто-масштабирование: ось Y подстраивается под максимум среди обеих
        // серий с запасом 12%.
        double peak = 0;
        for (int i = 0; i < TrafficHistoryCapacity; i++)
        {
            if (_dlRateHistory[i] > peak) peak = _dlRateHistory[i];
            if (_ulRateHistory[i] > peak) peak = _ulRateHistory[i];
        }
        // The ceiling doubles from 64 KiB until it covers the peak plus 12%, capped at 1 GiB: a
        // peak of 100,000 B/s needs 112,000, so 65,536 becomes 131,072 and the scale reads "128.0
        // КБ/с".
        double ceiling = 65536;
        while (ceiling < peak * 1.12 && ceiling < 1024.0 * 1024.0 * 1024.0) ceiling *= 2;
        if (TrafficChartScaleText is not null)
        {
            TrafficChartScaleText.Text = "Масштаб: " + FormatRate(ceiling) + " · последние 60 сек";
        }
        // Сетка: 25/50/75% по вертикали + базовая линия
        var gridGeometry = new StreamGeometry();
        using (StreamGeometryContext ctx = gridGeometry.Open())
        {
            foreach (double fraction in new[] { 0.25, 0.5, 0.75, 1.0 })
            {
                // Subtracting 0.5 places one-pixel lines on pixel centres so they are drawn crisp.
                double y = Math.Round(height * fraction) - 0.5;
                ctx.BeginFigure(new Point(0, y), false, false);
                ctx.LineTo(new Point(width, y), isStroked: true, isSmoothJoin: false);
            }
        }
        gridGeometry.Freeze();
        TrafficGridPath.Data = gridGeometry;
        BuildSeriesGeometries(_dlRateHistory, width, height, ceiling, out Geometry downDraw, out Geometry downFill);
        TrafficDownloadStroke.Data = downDraw;
        TrafficDownloadFill.Data = downFill;
        BuildSeriesGeometries(_ulRateHistory, width, height, ceiling, out Geometry upDraw, out Geometry upFill);
        TrafficUploadStroke.Data = upDraw;
        TrafficUploadFill.Data = upFill;
    }

    /// <summary>
    /// Points are spaced evenly from x 0 to width, and values above the ceiling are clamped to the
    /// top. With height 100, ceiling 131,072 and value 65,536, normalized is 0.5, valueHeight 96
    /// and y = 100 − 2 − 48 = 50. The fill closes from the bottom-left through every point to the
    /// bottom-right. It needs at least two values, since stepX divides by n − 1.
    /// </summary>
    private static void BuildSeriesGeometries(double[] values, double width, double height, double ceiling,
        out Geometry strokeGeometry, out Geometry fillGeometry)
    {
        const double bottomPad = 2;
        const double verticalPad = 4;
        int n = values.Length;
        double stepX = width / (n - 1);
        double valueHeight = Math.Max(4, height - verticalPad);
        var points = new Point[n];
        for (int i = 0; i < n; i++)
        {
            double normalized = Math.Clamp(values[i] / ceiling, 0, 1);
            points[i] = new Point(i * stepX, height - bottomPad - normalized * valueHeight);
        }
        var stroke = new StreamGeometry();
        using (StreamGeometryContext ctx = stroke.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
            for (int i = 1; i < n; i++)
            {
                ctx.LineTo(points[i], isStroked: true, isSmoothJoin: true);
            }
        }
        stroke.Freeze();
        var fill = new StreamGeometry();
        using (StreamGeometryContext ctx = fill.Open())
        {
            ctx.BeginFigure(new Point(0, height), isFilled: true, isClosed: true);
            for (int i = 0; i < n; i++)
            {
                ctx.LineTo(points[i], isStroked: false, isSmoothJoin: true);
            }
            ctx.LineTo(new Point(width, height), isStroked: false, isSmoothJoin: true);
        }
        fill.Freeze();
        strokeGeometry = stroke;
        fillGeometry = fill;
    }

    private void OnConnectionsViewModeChanged(object sender, RoutedEventArgs e)
    {
        // Returns while either grid is still null; otherwise it switches the visible grid and
        // forces a refresh so the newly shown view is current.
        if (ConnectionsGrid is null || TopAppsGrid is null) return;
        bool topApps = TopAppsViewRadio?.IsChecked == true;
        ConnectionsGrid.Visibility = topApps ? Visibility.Collapsed : Visibility.Visible;
        TopAppsGrid.Visibility = topApps ? Visibility.Visible : Visibility.Collapsed;
        RefreshConnections(force: true);
    }

    /// <summary>
    /// Groups case-insensitively, so chrome.exe and Chrome.exe form one row keyed by the first
    /// spelling seen; blank names share one bucket. Negative byte counts count as zero, a row
    /// routed both ways gets the combined label, and rows sort by total bytes descending, then by
    /// name.
    /// </summary>
    private static IReadOnlyList<TopAppRow> BuildTopAppRows(IEnumerable<ConnectionSnapshot> filtered)
    {
        return filtered
        .GroupBy(x => string.IsNullOrWhiteSpace(x.Process) ? "Не определено" : x.Process, StringComparer.OrdinalIgnoreCase)
        .Select(g =>
        {
            long down = g.Sum(r => Math.Max(0, r.ReceivedBytes));
            long up = g.Sum(r => Math.Max(0, r.SentBytes));
            int active = g.Count(r => !r.ClosedUtc.HasValue);
            int total = g.Count();
            bool anyProxy = g.Any(r => r.Route == ConfigBuilder.ProxyTag);
            bool anyDirect = g.Any(r => r.Route == ConfigBuilder.DirectTag);
            string route = anyProxy && anyDirect ? "Прокси + Напрямую"
                : anyProxy ? "● Прокси"
                : anyDirect ? "○ Напрямую"
                : "Не определён";
            string path = g.Select(r => r.ProcessPath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? "";
            return new TopAppRow(
                g.Key,
                path,
                route,
                $"{active} / {total}",
                FormatBytes(down),
                FormatBytes(up),
                down + up);
        })
        .OrderByDescending(x => x.TotalBytes)
        .ThenBy(x => x.Process, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    private void OnQuickProxyConnectionRow(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LiveRow row }) return;
        ApplyConnectionRowToProxyRules(row);
    }

    /// <summary>
    /// Only names ending in .exe are added as application rules, so the bucket of undetermined
    /// processes always ends in the status message.
    /// </summary>
    private void OnQuickProxyTopAppRow(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TopAppRow row }) return;
        if (!CanEditProfile())
        {
            StatusText.Text = "Отключите активный сеанс прокси перед добавлением нового правила (или добавьте в раздел «Правила» после остановки).";
            return;
        }
        if (row.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            TryAppendApplicationRule(row.Process, true);
        }
        else
        {
            StatusText.Text = "Имя исполняемого файла для этой строки не определено Windows.";
        }
    }

    /// <summary>
    /// Same .exe check as the top-apps button, but it takes the row from the grid selection.
    /// </summary>
    private void OnAddSelectedProcessToRules(object sender, RoutedEventArgs e)
    {
        if (ConnectionsGrid.SelectedItem is not LiveRow row) return;
        if (!CanEditProfile())
        {
            StatusText.Text = "Отключите активный сеанс прокси перед сохранением нового правила.";
            return;
        }
        if (row.Process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            TryAppendApplicationRule(row.Process, true);
        }
        else
        {
            StatusText.Text = "Для выбранного соединения не определено имя .exe.";
        }
    }

    private void OnAddSelectedDomainToRules(object sender, RoutedEventArgs e)
    {
        // Unlike the process handlers, this calls no CanEditProfile check before passing the row
        // on with preferDomainOnly set.
        if (ConnectionsGrid.SelectedItem is LiveRow row) ApplyConnectionRowToProxyRules(row, preferDomainOnly: true);
    }
}
