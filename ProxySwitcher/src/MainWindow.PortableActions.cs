/*
 * Handles three user actions in the main window: turning auto-start on or off, preparing a
 * portable update, and removing traces of an older installed version. Each action sets a busy flag
 * before its first await, disables the affected controls, and runs the slow work off the UI thread
 * or through a helper object. Each then clears its flag in finally, and touches controls only if
 * the window is neither closing nor disposed. The auto-start and update actions check each other's
 * flags, so only one of them runs at a time.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// One display row per process. Counts and byte sizes are preformatted strings, and TotalBytes
    /// keeps the raw numeric total alongside them.
    /// </summary>
    private sealed record TopAppRow(
        string Process,
        string ProcessPath,
        string RouteSummary,
        string ConnectionsCount,
        string Received,
        string Sent,
        long TotalBytes);

    /// <summary>
    /// Uses the portable per-user helper whenever it exists and falls back to _autoStartManager
    /// only when it is null.
    /// </summary>
    private async Task SetAutoStartAsync(bool enabled)
    {
        // Because && binds tighter than ||, the first clause means both mechanisms are missing.
        // Any busy flag, a locked setting, or a closing window also makes the call do nothing.
        if (_autoStartManager is null && _portableUserAutoStart is null
            || _autoStartBusy || _updateAction || !_autoStartCanChange || _closing || _disposed)
            return;
        // Enabling requires CanEnable and disabling requires CanDisable, so a request the current
        // portable state forbids is dropped silently.
        if (_portableUserAutoStart is not null
            && (enabled ? !_portableAutoStartState.CanEnable : !_portableAutoStartState.CanDisable))
            return;
        // Both flags are set before the first await, so a repeated click during the write returns
        // at the guard above.
        _autoStartBusy = true;
        _autoStartChanging = true;
        AutoStartInput.IsEnabled = RefreshAutoStartButton.IsEnabled = false;
        RefreshUpdateControls();
        AutoStartStatusText.Text = enabled ? "Включаем автозапуск…" : "Отключаем автозапуск…";
        try
        {
            if (_portableUserAutoStart is not null)
            {
                // The write runs on a pool thread, and the continuation returns to the UI context.
                // The window may have closed meanwhile, so it is checked again before showing the
                // result.
                var portableState = await Task.Run(() => _portableUserAutoStart.SetEnabled(enabled));
                if (!_closing && !_disposed)
                    ShowPortableAutoStartState(portableState);
            }
            else
            {
                var state = await Task.Run(() => _autoStartManager!.SetEnabled(enabled));
                if (!_closing && !_disposed)
                    ShowAutoStartState(state);
            }
        }
        catch
        {
            // On failure a synthetic state is shown, so the controls reflect the failed write
            // instead of the old value.
            if (!_closing && !_disposed)
            {
                if (_portableUserAutoStart is not null)
                    ShowPortableAutoStartState(new PortableUserAutoStartState(null, false, false, PortableAutoStartError.WriteFailed));
                else
                    ShowAutoStartState(new AutoStartState(false, false, "Не удалось изменить автозапуск. Проверьте настройку повторно."));
            }
            // The failure is logged even when the window is already closing.
            Diagnostics?.Write("ui.autostart_write_failed", "Не удалось изменить настройку автозапуска.");
        }
        finally
        {
            // The flags are cleared unconditionally, while the UI refresh happens only for a live
            // window.
            _autoStartBusy = false;
            _autoStartChanging = false;
            if (!_closing && !_disposed)
            {
                ClearAutoStartWaitNotices();
                RefreshAutoStartControls();
                RefreshUpdateControls();
            }
        }
    }

    // Downloading, checking and staging the package happen before exit; the running release and
    // engine stay untouched until the user approves the restart.
    private async Task InstallPortableUpdateAsync(IPortableUpdateMonitor monitor)
    {
        var portableRoot = PortableUpdateRoot();
        if (portableRoot is null || _updateAction)
            return;
        // Auto-connect is cancelled and awaited first. The guard is then checked again because
        // another action could have started during that await.
        await CancelAndWaitAutoConnectAsync();
        if (_updateAction || !CanPreparePortableUpdate())
            return;
        _updateAction = true;
        _updateNotice = null;
        _readyUpdateNoticeVersion = null;
        // The finally block clears _updateCancellation before the using declaration disposes the
        // source at method exit, so no disposed token stays published.
        using var preparation = new CancellationTokenSource();
        _updateCancellation = preparation;
        RefreshUpdateControls();
        RefreshAutoStartControls();
        try
        {
            // The version is captured before queuing. If the monitor becomes ready with a
            // different version, for example 2.2 after 2.1 was captured, no ready notice is set.
            var version = monitor.Observation.AvailableVersion;
            // QueueAsync takes the monitor's queue lock and lets a running check finish first, so a
            // second download waits its turn instead of racing for the pending folder.
            if (await monitor.QueueAsync(new PortableUserUpdateTransaction(portableRoot), preparation.Token)
                && !_closing && !_disposed
                && monitor.Observation.Status == UpdateStatus.ReadyToInstall
                && monitor.Observation.AvailableVersion == version)
            {
                _readyUpdateNoticeVersion = version;
                _updateNotice = "Обновление готово. Нажмите «Перезапустить сейчас» (активный прокси отключится автоматически) или продолжите работу.";
            }
        }
        catch (OperationCanceledException) when (preparation.IsCancellationRequested)
        {
            // The filter catches only cancellation of this preparation's own token. Any other
            // OperationCanceledException goes to the general catch.
            _updateNotice = "Загрузка отменена. Текущая версия не изменена.";
        }
        catch
        {
            _updateNotice = "Не удалось подготовить обновление. Текущая версия сохранена; приложение оставлено открытым.";
            Diagnostics?.Write("updates.prepare_failed", "Обновление не подготовлено; текущая версия сохранена.");
        }
        finally
        {
            _updateCancellation = null;
            _updateAction = false;
            if (!_closing && !_disposed)
            {
                RefreshUpdateControls();
                RefreshAutoStartControls();
            }
        }
    }

    /// <summary>
    /// This async void handler catches exceptions from the cleanup itself inside its try block.
    /// </summary>
    private async void CleanupLegacyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cleaningLegacyInstall || _closing || _disposed
            || CleanupLegacyButton is null || LegacyCleanupStatusText is null)
            return;
        var broker = CurrentPortableBroker;
        // A declined elevation is retried once before readiness is checked. If it is still not
        // ready, the user gets the UAC hint.
        if (broker is not null && !broker.IsReady && broker.CanRetryDeclinedElevation)
        {
            await broker.TryRetryDeclinedElevationAsync();
        }
        if (broker is null || !broker.IsReady)
        {
            LegacyCleanupStatusText.Visibility = Visibility.Visible;
            LegacyCleanupStatusText.Text =
                "Для удаления системной записи нужны права администратора сетевого компонента. Подтвердите запрос UAC или перезапустите приложение.";
            LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            return;
        }
        _cleaningLegacyInstall = true;
        CleanupLegacyButton.IsEnabled = false;
        LegacyCleanupStatusText.Visibility = Visibility.Visible;
        LegacyCleanupStatusText.Text =
            "Очищаем старую запись установки, ярлыки и папку в Program Files…";
        LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        try
        {
            var removed = await broker.CleanupLegacyInstallationAsync();
            // After the await the window may be gone, so the method leaves without touching
            // controls.
            if (_disposed || _closing) return;
            // On success the button stays disabled with new text. On failure it is re-enabled so
            // the user can retry.
            if (removed)
            {
                CleanupLegacyButton.Content = "Старая установка удалена";
                LegacyCleanupStatusText.Text =
                    "Готово: запись старой версии в Windows, ярлыки и остатки в Program Files удалены. Ваши профили и пароли сохранены.";
                LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                StatusText.Text = "Следы старой установленной версии ProxySwitcher успешно удалены.";
                Diagnostics?.Write("system.legacy_cleanup",
                    "Старая запись установки ProxySwitcher удалена через сетевой компонент.");
            }
            else
            {
                CleanupLegacyButton.IsEnabled = true;
                LegacyCleanupStatusText.Text =
                    "Не удалось полностью удалить запись старой установки. Закройте окно «Параметры Windows» и повторите попытку.";
                LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            }
        }
        catch (Exception exception)
        {
            // The exception is logged before the closing check, so it is recorded even during
            // shutdown.
            Diagnostics?.Exception("system.legacy_cleanup_failed", exception);
            if (_disposed || _closing) return;
            CleanupLegacyButton.IsEnabled = true;
            LegacyCleanupStatusText.Text = "Ошибка при очистке старой установки. Повторите попытку позже.";
            LegacyCleanupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
        }
        finally { _cleaningLegacyInstall = false; }
    }
}
