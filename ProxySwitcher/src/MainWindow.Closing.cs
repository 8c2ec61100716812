/*
 * Shuts the window down in stages, launches a downloaded update installer on user request, and
 * keeps the portable broker's offline guard in step with the profile. Window_Closing cancels every
 * close it does not let through. On the teardown path it stops the session, waits for broker
 * shutdown, releases resources, then queues a second Close with _allowClose set so the handler
 * lets it through. OnInstallUpdate sets _explicitExit before calling Close, so that close skips
 * the close-choice dialog. Shared flags such as _closing, _disposed and _updateAction keep
 * overlapping clicks and closes from running the same work twice.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The handler is async void, so e.Cancel must be set before the first await; WPF reads it as
    /// soon as the handler yields.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // _allowClose is set only by the deferred Close at the end of teardown, so that second
        // pass returns without cancelling and the window really closes.
        if (_allowClose || _layoutCheck)
            return;

        // During the startup update, a plain close is refused and only requests cancellation; the
        // user has to close again once the stage ends.
        if (_startupUpdateInProgress && !_explicitExit)
        {
            e.Cancel = true;
            _updateCancellation?.Cancel();
            StatusText.Text = "Ожидаем завершения текущего этапа обновления. " + "Результат передачи координатору не повторяется.";
            return;
        }

        CancelAutoConnect();
        e.Cancel = true;
        // A close that arrives while teardown or the choice dialog is already running is cancelled
        // and otherwise ignored.
        if (_closing || _closeChoicePending)
            return;
        // The explicit-exit flag is consumed here, so it applies to this one close attempt only.
        var explicitExit = _explicitExit;
        _explicitExit = false;
        if (!explicitExit && !HandleWindowCloseChoice())
            return;
        _explicitExit = false;
        if (_autoStartChanging)
        {
            StatusText.Text = AutoStartExitWaitMessage;
            return;
        }
        if (!ConfirmLeaveProfile())
            return;

        // _closing is set before any await, so repeated close requests during teardown stop at the
        // reentrancy check above.
        _closing = true;
        _updateCancellation?.Cancel();
        _connectionTimer.Stop();
        _geoCancellation.Cancel();
        Diagnostics?.Write("ui.close", "Остановка перед закрытием окна.");
        RefreshControls();

        var stopped = await StopSessionAsync("Остановка перед закрытием…");
        // If the session could not be stopped, the closing state is undone and the timer
        // restarted, leaving the window usable.
        if (!stopped)
        {
            _closing = false;
            _connectionTimer.Start();
            RefreshControls();
            return;
        }

        StatusText.Text = "Ожидается завершение сетевого компонента и запроса Windows…";
        // The window closes only after broker shutdown is confirmed; otherwise it stays open, as
        // the status text tells the user.
        if (!await ConfirmBrokerShutdownForExitAsync())
        {
            Diagnostics?.Write(
                "broker.close_unconfirmed",
                "Остановка сетевого компонента не подтверждена; окно оставлено открытым.");
            StatusText.Text = "Остановка сетевого компонента не подтверждена. " + "Окно оставлено открытым; повторного запроса прав не будет.";
            _closing = false;
            _connectionTimer.Start();
            RefreshControls();
            return;
        }

        DisposeTray();
        DetachPortableBrokerObserver();
        if (_session is not null)
        {
            // Session events are detached before disposal so late status or exit-IP callbacks do
            // not reach a window that is going away; a dispose failure is logged and teardown
            // continues.
            _session.StatusChanged -= OnSessionStatus;
            _session.ExitIpChanged -= OnExitIpChanged;
            try
            {
                await _session.DisposeAsync();
            }
            catch (Exception ex)
            {
                Diagnostics?.Exception("ui.dispose", ex);
            }
        }
        if (_powerEventsSubscribed)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _powerEventsSubscribed = false;
        }
        // Password text is hidden and cleared from both inputs before the window is marked
        // disposed.
        SetPasswordRevealed(false);
        PasswordInput.Clear();
        PasswordRevealInput?.Clear();
        _disposed = true;

        // The real close is queued on the dispatcher rather than run inside this handler; with
        // _allowClose set, the re-entered handler returns at its first check.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            _allowClose = true;
            Close();
        });
    }

    private async void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        // _updateAction blocks a second click while an install is already in progress.
        if (_updateAction || _updates is null)
            return;

        // Portable monitors take their own path: restart when the update is ready to install,
        // otherwise install.
        if (_updates is IPortableUpdateMonitor portableMonitor)
        {
            if (portableMonitor.Observation.Status == UpdateStatus.ReadyToInstall)
            {
                await RestartPortableUpdateAsync(portableMonitor);
                return;
            }

            await InstallPortableUpdateAsync(portableMonitor);
            return;
        }

        await CancelAndWaitAutoConnectAsync();
        // _updateAction is checked again because awaiting auto-connect cancellation lets other
        // clicks run in between.
        if (_updateAction || !ConfirmLeaveProfile() || !await EnsureReadyToApplyUpdateAsync())
            return;

        _updateNotice = null;
        _updateAction = true;
        RefreshUpdateControls();
        RefreshAutoStartControls();
        VerifiedUpdatePackage? package = null;
        try
        {
            // The version seen before downloading is kept so a change during the download can be
            // detected.
            var reviewedVersion = _updates.Observation.AvailableVersion;
            package = await ((UpdateMonitor)_updates).DownloadAsync(
                new UpdatePackageCache(),
                CancellationToken.None);
            if (package is null || !CanInstallUpdate())
                return;
            if (_updates.Observation.Status != UpdateStatus.ReadyToInstall || _updates.Observation.AvailableVersion != reviewedVersion)
            {
                _updateNotice = "Состояние обновлений изменилось. Проверьте новый выпуск перед установкой.";
                return;
            }
            if (!ConfirmLeaveProfile() || !CanInstallUpdate())
                return;
            // The state is compared a second time because ConfirmLeaveProfile and CanInstallUpdate
            // run between the two checks; the installer starts only if the version is still the
            // reviewed one.
            if (_updates.Observation.Status != UpdateStatus.ReadyToInstall ||
                _updates.Observation.AvailableVersion != reviewedVersion)
            {
                _updateNotice = "Состояние обновлений изменилось. Проверьте новый выпуск перед установкой.";
                return;
            }
            // A failed launch is turned into an exception so the catch block sets the user-facing
            // notice.
            if (!package.LaunchInstallerForCurrentProcess())
                throw new InvalidOperationException();
            // Ownership moves to _installingPackage; nulling the local keeps the finally block
            // from disposing a package whose installer is running.
            _installingPackage = package;
            package = null;
            _dirty = false;
            _rulesDirty = false;
            // Clearing the dirty flags and setting _explicitExit lets the following Close skip the
            // close-choice dialog.
            _explicitExit = true;
            Diagnostics?.Write("updates.installer_started",
                "Проверенный установщик запущен по кнопке пользователя; ожидает закрытия текущего процесса.");
            Close();
        }
        catch
        {
            _updateNotice = "Не удалось запустить проверенный установщик. Приложение оставлено открытым.";
            Diagnostics?.Write("updates.install_failed", "Установка не запущена; приложение оставлено открытым.");
        }
        finally
        {
            if (package is not null)
                package.Dispose();
            _updateAction = false;
            // Update controls are not refreshed once the window is closing or disposed; auto-start
            // controls are refreshed in every case.
            if (!_closing && !_disposed)
                RefreshUpdateControls();
            RefreshAutoStartControls();
        }
    }

    /// <summary>
    /// Sends the guard configuration only when no session is running and the broker is ready.
    /// Settings are passed only if they contain guarded presets: with zero presets, null is sent,
    /// which switches the guard off. Failures are logged and not rethrown.
    /// </summary>
    private async Task SyncOfflineGuardAsync()
    {
        if (_layoutCheck || _isolatedStop is not null || _closing || _disposed || _portableRestarting)
            return;
        if (_session?.IsRunning ?? false)
            return;
        var broker = CurrentPortableBroker;
        if (broker is null || !broker.IsReady)
            return;

        try
        {
            var settings = _profile?.Settings;
            var guarded = settings is not null && settings.GuardedPresets.Count > 0 ? settings : null;
            await broker.ConfigureGuardAsync(guarded, CancellationToken.None);
            Diagnostics?.Write("guard.sync", guarded is null
                ? "Блокировка без прокси выключена."
                : $"Блокировка без прокси активна (карточек: {guarded.GuardedPresets.Count}).");
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("guard.sync_failed", ex);
        }
    }
}

/// <summary>
/// Modal dialog that records the user's choice for closing. Choice starts as Cancel, so closing it
/// from the title bar reports Cancel.
/// </summary>
internal sealed class CloseChoiceDialog : Window
{
    internal WindowCloseChoice Choice { get; private set; } = WindowCloseChoice.Cancel;
    internal Dictionary<WindowCloseChoice, Button> Buttons { get; } = [];

    internal CloseChoiceDialog(bool trayAvailable)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Закрыть ProxySwitcher?";
        Width = 450;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Что сделать с окном?",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var text = new TextBlock
        {
            Text = "В трее соединение и несохранённые изменения сохраняются. Закрытие приложения останавливает прокси.",
            Margin = new Thickness(0, 0, 0, 18)
        };
        text.SetResourceReference(StyleProperty, "HelpText");
        panel.Children.Add(text);
        var actions = new[]
        {
            ("Закрыть приложение", WindowCloseChoice.Close),
            ("Свернуть в трей один раз", WindowCloseChoice.MinimizeOnce),
            ("Всегда сворачивать в трей", WindowCloseChoice.AlwaysMinimize),
            ("Отмена", WindowCloseChoice.Cancel)
        };
        foreach (var (label, action) in actions)
        {
            var button = new Button
            {
                Content = label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 8),
                IsEnabled = trayAvailable ||
                            action is WindowCloseChoice.Close or WindowCloseChoice.Cancel
            };
            button.Click += (_, _) => Choose(action);
            panel.Children.Add(button);
            Buttons.Add(action, button);
        }
        if (!trayAvailable)
        {
            var trayText = new TextBlock { Text = "Значок трея недоступен. Сворачивание сейчас невозможно." };
            trayText.SetResourceReference(StyleProperty, "HelpText");
            panel.Children.Add(trayText);
        }
        // Escape selects Cancel and marks the key as handled.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not Key.Escape)
                return;
            Choose(WindowCloseChoice.Cancel);
            e.Handled = true;
        };
    }

    internal void Choose(WindowCloseChoice choice)
    {
        Choice = choice;
        // Any choice except Cancel gives a true DialogResult; setting DialogResult also ends a
        // dialog shown with ShowDialog.
        DialogResult = choice != WindowCloseChoice.Cancel;
    }
}

internal sealed record RunningAppEntry(string ExeName, string WindowTitle, string FullPath)
{
    /// <summary>
    /// For example, ExeName "app.exe" with title "Main" shows "app.exe — Main"; with an empty title
    /// only "app.exe" is shown.
    /// </summary>
    public string DisplayTitle => WindowTitle.Length > 0 ? ExeName + " — " + WindowTitle : ExeName;
    public string Subtitle => FullPath.Length > 0 ? FullPath : "Только по имени процесса";
}
