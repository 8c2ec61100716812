/*
 * Code-behind for the profile editor, the diagnostics log, the live connections grid, the tray
 * icon and the home-page status visuals of the main window. Profile actions (select, save, new,
 * delete, import, export) change the profile store first and then call LoadProfiles, which
 * rebuilds the selector, home list, cards, editor fields and rule list from what the store
 * returns. The _loadingProfile flag is raised around programmatic selection changes so that
 * OnProfileSelected ignores them. Diagnostic lines go into a queue capped at 300 entries, and the
 * text box shows either all of them or only the problem lines.
 */
using Microsoft.Win32;
using ProxySwitcher.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Linq;
using System.Windows.Media;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// Returns false instead of throwing; in that case the editor holds an unsaved default profile
    /// and callers skip their success message.
    /// </summary>
    private bool LoadProfiles(Guid? selected = null, Guid? editingRules = null)
    {
        try
        {
            // The store is created on the first call only and reused afterwards.
            _profiles ??= new ProfileStore();
            var collection = _profiles.Load();
            // Target order: the requested id, then the stored active id, then the first profile.
            // If the list is empty, First throws and the catch branch builds a fallback profile.
            var target = collection.Profiles.FirstOrDefault(x => x.Id == (selected ?? collection.ActiveProfileId)) ?? collection.Profiles.First();
            // While this flag is set, OnProfileSelected returns at once, so filling the selector
            // below does not start a profile switch.
            _loadingProfile = true;
            ProfileInput.ItemsSource = collection.Profiles;
            ProfileInput.SelectedItem = target;
            SyncHomeProfiles(collection.Profiles, target.Id);
            RefreshProfileCards(collection.Profiles, target.Id);
            ApplyProfile(target);
            // The rule editor stays on the rule set being edited when the caller passes one;
            // otherwise it shows the target profile's own rules.
            RefreshRuleList(collection, editingRules ?? target.RulesProfileId);
            _loadingProfile = false;
            if (!string.IsNullOrEmpty(collection.Warning)) StatusText.Text = collection.Warning;
            SyncOfflineGuardAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Cleared first in case the exception was thrown while the flag was still raised in
            // the try block.
            _loadingProfile = false;
            Diagnostics?.Exception("ui.load_profiles", ex);
            StatusText.Text = "Профили не прочитаны. Подключение не запущено. Проверьте доступ к папке профиля Windows.";
            // This default profile exists only in memory; nothing is written to the store here.
            _profile = ProxyProfile.CreateDefault("Новый прокси");
            _loadingProfile = true;
            ProfileInput.ItemsSource = new[] { _profile };
            ProfileInput.SelectedItem = _profile;
            SyncHomeProfiles(new[] { _profile }, _profile.Id);
            RefreshProfileCards(new[] { _profile }, _profile.Id);
            ApplyProfile(_profile);
            _loadingProfile = false;
            return false;
        }
    }

    private void ApplyProfile(ProxyProfile profile)
    {
        // Any previously revealed password is hidden and the old exit IP is discarded before the
        // fields switch to the new profile.
        SetPasswordRevealed(false);
        _session?.ClearExitIp();
        RefreshExitIp();
        _profile = profile;
        ProfileNameInput.Text = profile.Name;
        ProxyHostInput.Text = profile.Host;
        ApplyCountryInput(profile.CountryCode);
        ApplyProtocolInputs(profile);
        // Invariant culture keeps the port free of group separators, whatever the UI culture.
        ProxyPortInput.Text = profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UsernameInput.Text = profile.Username;
        // The password is never taken from the profile object; the field is emptied and refilled
        // only from the store below.
        PasswordInput.Clear();
        RememberPasswordInput.IsChecked = profile.HasSavedPassword;
        RouteViaVpnInput.IsChecked = profile.RouteViaVpn;
        // Cleared once the controls match the stored profile, so switching profiles does not by
        // itself count as an unsaved edit.
        _dirty = false;
        ProfileSaveText.Text = profile.Host.Length == 0 ? "Профиль ещё не настроен. Укажите свой сервер, порт и при необходимости реквизиты, затем сохраните." : profile.UseTls ? "Профиль загружен. TLS, авторизация и маршрут ещё не проверены." : "Профиль загружен. До прокси выбран транспорт без TLS; авторизация и маршрут ещё не проверены.";
        if (profile.HasSavedPassword)
        {
            // If the read fails, the message replaces the load text in both places and the
            // password field stays empty.
            var password = _profiles!.ReadPassword(profile.Id);
            if (password.Success) PasswordInput.Password = password.Password ?? "";
            else ProfileSaveText.Text = StatusText.Text = password.Message;
        }
        // Runs after the saved password is loaded, so that value is registered as well.
        RegisterCredentialValues();
        UpdateDashboard();
    }

    /// <summary>
    /// Registers the visible username and password, plus their Base64 "user:password" form as used
    /// by HTTP Basic authentication. For user "a" and password "b" the extra value is "YTpi". The
    /// extra value is added only when both parts are non-empty.
    /// </summary>
    private void RegisterCredentialValues()
    {
        Diagnostics?.RegisterSecret(UsernameInput.Text);
        Diagnostics?.RegisterSecret(PasswordInput.Password);
        if (UsernameInput.Text.Length > 0 && PasswordInput.Password.Length > 0)
            Diagnostics?.RegisterSecret(Convert.ToBase64String(Encoding.UTF8.GetBytes(UsernameInput.Text + ":" + PasswordInput.Password)));
    }

    /// <summary>
    /// True when proxy fields or rules have unsaved edits, except during a layout check, which
    /// never prompts.
    /// </summary>
    private bool NeedsProfileConfirmation => (_dirty || _rulesDirty) && !_layoutCheck;

    private bool ConfirmLeaveProfile()
    {
        // The && binds first: the prompt is skipped when nothing is dirty, or when _isolatedStop
        // is set and no confirmation delegate is given.
        if (!NeedsProfileConfirmation || _isolatedStop is not null && _isolatedProfileConfirmation is null) return true;
        // A confirmation delegate, when set, replaces the message box.
        var result = _isolatedProfileConfirmation?.Invoke() ?? MessageBox.Show(this, "Сохранить изменения прокси и текущего набора правил?\n\n«Нет» — продолжить без сохранения; «Отмена» — остаться в профиле.", "Изменения профиля", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.No) return true;
        // "Yes" lets the caller go on only when the settings parse and the save succeeds;
        // otherwise the caller stays on the current profile.
        return TryReadSettings(out var settings) && SaveProfile(settings);
    }

    private void OnProfileSelected(object? sender, System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        // Returns for selection changes made by code, for non-profile items, and for picking the
        // profile already open.
        if (_loadingProfile || ProfileInput.SelectedItem is not ProxyProfile selected || selected.Id == _profile?.Id) return;
        var previous = _profile;
        if (!CanEditProfile() || !ConfirmLeaveProfile())
        {
            // The selector is put back on the previous profile under _loadingProfile, so this
            // change does not call back into the handler.
            _loadingProfile = true;
            ProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            SyncHomeProfiles(((IEnumerable<ProxyProfile>)ProfileInput.ItemsSource).ToList(), previous?.Id ?? Guid.Empty);
            return;
        }
        try
        {
            _profiles!.SetActive(selected.Id);
            // A false result becomes an exception so the catch branch restores the previous
            // selection and status.
            if (!LoadProfiles(selected.Id))
                throw new IOException();
            StatusText.Text = "Выбран другой профиль. Подключение и проверки не запускались.";
        }
        catch (Exception ex)
        {
            _loadingProfile = false;
            Diagnostics?.Exception("ui.select_profile", ex);
            _loadingProfile = true;
            ProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            SyncHomeProfiles(((IEnumerable<ProxyProfile>)ProfileInput.ItemsSource).ToList(), previous?.Id ?? Guid.Empty);
            StatusText.Text = "Не удалось выбрать профиль. Проверьте доступ к папке профиля Windows.";
        }
    }

    /// <summary>
    /// Saves the rules first, then the profile and password, marks the profile active and reloads
    /// the editor from the store. Returns false on invalid input or on any failure.
    /// </summary>
    private bool SaveProfile(AppSettings settings)
    {
        // Registration happens before anything that can log, including the exception path.
        RegisterCredentialValues();
        try
        {
            if (_profiles is null || _profile is null) throw new IOException();
            // If the rule set has unsaved edits and saving them fails, the profile itself is not
            // saved.
            if (_rulesDirty && !SaveRuleInputs(false))
                return false;
            var name = ProfileNameInput.Text.Trim();
            // Example: "  Home  " is saved as "Home"; a name that is blank after trimming or
            // contains a tab or newline is rejected.
            if (name.Length == 0 || name.Any(char.IsControl))
            {
                StatusText.Text = "Укажите название профиля без управляющих символов.";
                return false;
            }
            // Id and RulesProfileId come from the current profile, so the store receives an update
            // of the same profile with the same rule set. Host and port come from the parsed
            // settings, the rest from the controls.
            var next = new ProxyProfile
            {
                Id = _profile.Id,
                Name = name,
                Host = settings.ProxyHost,
                Port = settings.ProxyPort,
                Username = UsernameInput.Text.Trim(),
                CountryCode = ReadCountryCode(),
                Protocol = ReadProtocol(),
                UseTls = ProxyTlsInput.IsChecked == true,
                RouteViaVpn = RouteViaVpnInput.IsChecked == true,
                Settings = settings,
                RulesProfileId = _profile.RulesProfileId
            };
            var saved = _profiles.Save(next, PasswordInput.Password, RememberPasswordInput.IsChecked == true);
            _profiles.SetActive(saved.Id);
            // Kept because the reload below clears the password field and refills it only when the
            // password was saved; without this, an unsaved in-memory password would be lost.
            var currentPassword = PasswordInput.Password;
            // Passing the open rule id keeps the rule editor on the same rule set after the
            // reload.
            if (!LoadProfiles(saved.Id, _rule?.Id))
                throw new IOException();
            _loadingProfile = true;
            PasswordInput.Password = currentPassword;
            _loadingProfile = false;
            // Cleared again after the password is restored, so the restored value does not count
            // as an edit.
            _dirty = false;
            ProfileSaveText.Text = saved.HasSavedPassword ? "Профиль и пароль сохранены. Пароль защищён текущим пользователем Windows." : "Профиль сохранён. Пароль остаётся только в памяти этого запуска.";
            StatusText.Text = "Настройки сохранены. Сетевое подключение не проверено.";
            RefreshAutoConnectControls();
            Diagnostics?.Write("ui.profile_saved", "Профиль сохранён без записи реквизитов в журнал.");
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics?.Exception("ui.save_profile", ex);
            // Only UserVisibleException messages reach the user; other errors get a generic text
            // and go to diagnostics.
            StatusText.Text = ex is UserVisibleException ? ex.Message : "Не удалось сохранить профиль. Проверьте поля и доступ к папке профиля Windows.";
            return false;
        }
    }

    private void OnSaveProfile(object? sender, RoutedEventArgs? e)
    {
        // TryReadSettings validates the form first; when it fails, nothing is saved.
        if (CanEditProfile() && TryReadSettings(out var settings)) SaveProfile(settings);
    }

    private void OnNewProfile(object? sender, RoutedEventArgs? e)
    {
        if (!CanEditProfile() || !ConfirmLeaveProfile()) return;
        try
        {
            // The draft is made active and then loaded, so it opens in the editor.
            var profile = _profiles!.CreateDraft("Новый профиль");
            _profiles.SetActive(profile.Id);
            if (LoadProfiles(profile.Id))
                StatusText.Text = "Создан новый профиль. Укажите название, сервер и реквизиты; настройте правила.";
        }
        catch (Exception ex)
        {
            ProfileOperationFailed("ui.new_profile", ex);
        }
    }

    private void OnDeleteProfile(object? sender, RoutedEventArgs? e)
    {
        if (!CanEditProfile() || _profile is null) return;
        // No unsaved-changes prompt here, because the open profile is the one being removed.
        if (MessageBox.Show(this, "Удалить выбранный профиль и его сохранённый пароль? Это действие нельзя отменить.", "Удаление профиля", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            _profiles!.Delete(_profile.Id);
            // With no id given, LoadProfiles opens the store's active profile, or the first one.
            if (LoadProfiles())
                StatusText.Text = "Профиль и сохранённый пароль удалены. Если профилей больше не осталось, открыт пустой профиль для настройки.";
        }
        catch (Exception ex)
        {
            ProfileOperationFailed("ui.delete_profile", ex);
        }
    }

    private void OnImportProfile(object? sender, RoutedEventArgs? e)
    {
        if (!CanEditProfile() || !ConfirmLeaveProfile()) return;
        var dialog = new OpenFileDialog { Title = "Импорт профиля без реквизитов", Filter = "Профиль ProxySwitcher (*.json)|*.json", CheckFileExists = true, Multiselect = false };
        // A cancelled dialog leaves the open profile unchanged, even though the leave prompt above
        // may already have saved it.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var profile = _profiles!.ImportFile(dialog.FileName);
            _profiles.SetActive(profile.Id);
            if (LoadProfiles(profile.Id))
                StatusText.Text = "Профиль импортирован. Введите логин и пароль; подключение не запускалось.";
        }
        catch (Exception ex)
        {
            ProfileOperationFailed("ui.import_profile", ex);
        }
    }

    private void OnExportProfile(object? sender, RoutedEventArgs? e)
    {
        // The profile is saved before the dialog opens, so the export matches the form; if the
        // save fails, nothing is exported. Cancelling the dialog afterwards still leaves the save
        // in place.
        if (!CanEditProfile() || _profile is null || !TryReadSettings(out var settings) || !SaveProfile(settings)) return;
        var dialog = new SaveFileDialog { Title = "Экспорт профиля без логина и пароля", Filter = "Профиль ProxySwitcher (*.json)|*.json", FileName = "ProxySwitcher-profile.json", AddExtension = true, DefaultExt = ".json", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _profiles!.ExportFile(_profile.Id, dialog.FileName);
            StatusText.Text = "Профиль экспортирован без логина и пароля. Файл содержит сервер и правила, включая пути программ.";
        }
        catch (Exception ex)
        {
            ProfileOperationFailed("ui.export_profile", ex);
        }
    }

    /// <summary>
    /// Shared failure path for the profile actions: the error is logged under the given code and
    /// the status text is set as in SaveProfile.
    /// </summary>
    private void ProfileOperationFailed(string code, Exception error)
    {
        Diagnostics?.Exception(code, error);
        StatusText.Text = error is UserVisibleException ? error.Message : "Не удалось выполнить действие с профилем. Проверьте доступ к файлам и формат профиля.";
    }

    private void OnBrowseApplication(object? sender, RoutedEventArgs? e)
    {
        var dialog = new OpenFileDialog { Title = "Выберите программу для прокси", Filter = "Программы (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
        // Adds the chosen path on a new line after trimming trailing whitespace. Example: "a.exe
        // " plus "C:\b.exe" gives "a.exe", a newline, then "C:\b.exe"; an empty box gets just the
        // path.
        if (dialog.ShowDialog(this) == true)
            ApplicationsInput.Text = (ApplicationsInput.Text.TrimEnd() is { Length: > 0 } text ? text + Environment.NewLine : "") + dialog.FileName;
    }

    private void AppendHistory(string text)
    {
        // Each entry carries the local time. Once the queue holds more than 300 entries, the
        // oldest are dropped first.
        _history.Enqueue(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
        while (_history.Count > 300) _history.Dequeue();
        RefreshDiagnosticHistoryView(scrollToBottom: true);
    }

    /// <summary>
    /// Показывает весь журнал (до 300 строк) или только строки с явными признаками проблемы.
    /// </summary>
    private void RefreshDiagnosticHistoryView(bool scrollToBottom)
    {
        // Returns early if the text box does not exist yet, for example before the window's
        // content is built.
        if (DiagnosticHistoryInput is null) return;
        bool problemsOnly = DiagnosticsProblemsOnlyCheck?.IsChecked == true;
        IEnumerable<string> lines = _history;
        if (problemsOnly)
            lines = lines.Where(IsProblemDiagnosticLine);
        DiagnosticHistoryInput.Text = string.Join(Environment.NewLine, lines);
        if (scrollToBottom) ScrollDiagnosticsToBottom();
    }

    /// <summary>
    /// Case-insensitive match on Russian word stems for error, failed, rejected, unknown, warning,
    /// cancel and stop. Any line with one of them counts, including routine stop or cancel
    /// messages.
    /// </summary>
    private static bool IsProblemDiagnosticLine(string line)
    {
        const StringComparison cmp = StringComparison.OrdinalIgnoreCase;
        return line.Contains("ошиб", cmp) || line.Contains("не удал", cmp) || line.Contains("отклон", cmp) ||
            line.Contains("неизвестн", cmp) || line.Contains("предупрежд", cmp) || line.Contains("отмен", cmp) ||
            line.Contains("останов", cmp);
    }

    internal void ScrollDiagnosticsToBottom()
    {
        if (DiagnosticHistoryInput is null) return;
        DiagnosticHistoryInput.CaretIndex = DiagnosticHistoryInput.Text.Length;
        DiagnosticHistoryInput.ScrollToEnd();
        // No follow-up is queued once the window is disposed or the dispatcher is shutting down.
        if (_disposed || Dispatcher.HasShutdownStarted) return;
        // После обновления текста прокрутка может не удержаться — дожимаем конец после layout.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // Checked again because the window may be disposed before the queued callback runs.
            if (_disposed || DiagnosticHistoryInput is null) return;
            DiagnosticHistoryInput.CaretIndex = DiagnosticHistoryInput.Text.Length;
            DiagnosticHistoryInput.ScrollToEnd();
        }));
    }

    private void OnScrollDiagnosticsBottomClick(object? sender, RoutedEventArgs? e) => ScrollDiagnosticsToBottom();

    private void OnClearDiagnosticsHistoryClick(object? sender, RoutedEventArgs? e)
    {
        // Both are cleared: the queue, so later refreshes do not bring old lines back, and the box
        // directly.
        _history.Clear();
        DiagnosticHistoryInput?.Clear();
    }

    private void OnDiagnosticsFilterChanged(object? sender, RoutedEventArgs? e) => RefreshDiagnosticHistoryView(scrollToBottom: true);

    private void OnConnectionFilterChanged(object? sender, RoutedEventArgs? e) => RefreshConnections(true);

    /// <summary>
    /// Rebuilds the connection rows and the top-apps list from a snapshot of the session's
    /// connections. A forced call skips the visibility and pause checks and also redraws the
    /// traffic chart.
    /// </summary>
    private void RefreshConnections(bool force = false)
    {
        if (_session is null || _disposed || ConnectionsGrid is null) return;
        // Layout checks and isolated mode also bypass the visible-tab check, but not the pause
        // box.
        if (!force && !_layoutCheck && _isolatedStop is null)
        {
            if (!IsVisible || MainTabs?.SelectedItem != ConnectionsPage) return;
        }
        if (!force && PauseConnectionsInput?.IsChecked == true) return;
        var snapshot = _session.Connections.Snapshot();
        var query = ConnectionFilterInput.Text.Trim();
        var filtered = FilterConnections(snapshot, RouteFilterInput.SelectedIndex, ActiveOnlyInput.IsChecked == true, query).ToList();
        // Route tags become labels: proxy, direct and "reject" get markers; any other tag is shown
        // as it is.
        var rows = filtered
            .Select(x => new LiveRow(x.Process, x.Target, x.Route switch { ConfigBuilder.ProxyTag => "● Прокси", ConfigBuilder.DirectTag => "○ Напрямую", "reject" => "■ Блокировка", _ => x.Route }, x.State, x.StartedUtc.ToLocalTime().ToString("HH:mm:ss"), FormatBytes(x.SentBytes), FormatBytes(x.ReceivedBytes), x.Detail))
            .ToList();
        // The selection is kept by row position, not by connection, and only when that index still
        // exists in the new rows.
        int selected = ConnectionsGrid.SelectedIndex;
        ConnectionsGrid.ItemsSource = rows;
        if (selected >= 0 && selected < rows.Count) ConnectionsGrid.SelectedIndex = selected;
        if (TopAppsGrid is not null) TopAppsGrid.ItemsSource = BuildTopAppRows(filtered);
        if (force) RenderTrafficChart();
        // "Shown" counts filtered rows, while the total and active counts use the whole snapshot;
        // a connection is active while its ClosedUtc is null.
        ConnectionSummaryText.Text = $"Показано: {rows.Count} из {snapshot.Count} · Активных: {snapshot.Count(x => x.ClosedUtc is null)} · " + $"Сеанс: ↑ {FormatBytes(_session.Connections.UploadedBytes)}  ↓ {FormatBytes(_session.Connections.DownloadedBytes)}";
    }

    /// <summary>
    /// Negative values show as a dash. Example: 1536 gives 1.5 KB and 1048576 gives 1.0 MB, with
    /// the decimal separator of the current culture.
    /// </summary>
    private static string FormatBytes(long value) => value is < 0 ? "—" : value switch
    { < 1024 => value + " Б", < 1024 * 1024 => (value / 1024D).ToString("0.0") + " КБ", < 1024L * 1024 * 1024 => (value / 1048576D).ToString("0.0") + " МБ", _ => (value / 1073741824D).ToString("0.00") + " ГБ" };

    private void InitializeTray()
    {
        // A second call does nothing while a tray icon already exists.
        if (_trayIcon is not null) return;
        try
        {
            // Each tray callback goes through Dispatcher.BeginInvoke, so the handlers run on the
            // WPF thread that ShowFromTray requires.
            _trayIcon = new TrayIcon(
                "ProxySwitcher",
                () => Dispatcher.BeginInvoke(new Action(ShowFromTray)),
                () => Dispatcher.BeginInvoke(new Action(() => OnStop(this, new RoutedEventArgs()))),
                () => Dispatcher.BeginInvoke(new Action(RequestExitFromTray)));
        }
        catch (Exception ex)
        {
            // A partly built icon is released and the field cleared, so the window simply works
            // without a tray.
            DisposeTray();
            Diagnostics?.Exception("ui.tray", ex);
        }
    }

    private void OnHideToTray(object? sender, RoutedEventArgs? e)
    {
        if (_closing || _disposed) return;
        // The window is not hidden when the tray icon is missing, so it cannot end up with no way
        // back.
        if (_trayIcon?.Visible != true) { StatusText.Text = "Значок трея недоступен. Окно оставлено открытым."; return; }
        // The refresh timer is stopped while hidden; ShowFromTray starts it again.
        _connectionTimer.Stop();
        Hide();
        ShowInTaskbar = false;
        Diagnostics?.Write("ui.tray_hide", "Окно скрыто в трей; сеанс продолжает работать.");
    }

    /// <summary>Вызывается из трея. Доступ только из потока диспетчера WPF.</summary>
    internal void ShowFromTray()
    {
        if (_closing || _disposed) return;
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero) SetForegroundWindowNative(hwnd);
        }
        catch
        {
            // Активация используется только для возврата окна, поверх другого уже исчезнувшего окна порождать вторую ошибку не нужно.
        }
        // In layout-check or isolated mode the window is shown, but the timer is not restarted.
        if (_layoutCheck || _isolatedStop is not null) return;
        _connectionTimer.Start();
        if (MainTabs?.SelectedItem == ConnectionsPage) RefreshConnections(true);
    }

    private void DisposeTray()
    {
        // The field is cleared before Dispose, so a call during disposal sees no icon and returns.
        var tray = _trayIcon;
        _trayIcon = null;
        if (tray is null) return;
        tray.Dispose();
    }

    /// <summary>
    /// Builds the map dots once and ties the animation timer to window visibility and closing.
    /// </summary>
    private void InitializeHeroVisuals()
    {
        BuildWorldMapDotMatrix();
        _heroAnimTimer.Tick += OnHeroAnimationTick;
        IsVisibleChanged += (_, _) => SyncHeroAnimationLoop();
        Closed += (_, _) => _heroAnimTimer.Stop();
    }

    private void BuildWorldMapDotMatrix()
    {
        // Runs once; it also returns while the map path geometry or the dots path is missing.
        if (_worldDotsInitialized || WorldMapContinentsPath?.Data is not { } continents || WorldMapDotsPath is null)
            return;
        _worldDotsInitialized = true;
        const double stepY = 6.5;
        var dotGroup = new GeometryGroup();
        for (double y = 10; y <= 206; y += stepY)
        {
            // Odd rows are shifted half a step. Example: y=10 gives row 1, so x starts at 11.25;
            // y=16.5 gives row 2, so x starts at 8.
            var rowOffset = (int)(y / stepY) % 2 == 1 ? stepY / 2 : 0;
            for (double x = 8 + rowOffset; x <= 452; x += stepY)
            {
                var point = new Point(x, y);
                // A dot is kept only where the continents geometry covers the grid point.
                if (continents.FillContains(point))
                    dotGroup.Children.Add(new EllipseGeometry(point, 1.15, 1.15));
            }
        }
        // Frozen, so the finished geometry can no longer change after it is assigned.
        dotGroup.Freeze();
        WorldMapDotsPath.Data = dotGroup;
    }

    private void UpdateGlobalStatusIndicators()
    {
        bool running = _session?.IsRunning == true;
        bool blocked = running && _session?.GatewayState == "blocked";
        bool protectedActive = running && _session?.GatewayState == "authorized" && _session?.PhaseName == "connected";
        int svcCount = _profile?.Settings.GuardedPresets.Count ?? 0;
        // Colour priority: blocked gateway, then protected connection, then running or busy, then
        // guarded presets without a running session, then muted.
        var statusKey = blocked ? "ErrorBrush" : protectedActive ? "SuccessBrush" : running || _busy ? "AccentBrush" : svcCount > 0 ? "AccentBrush" : "MutedBrush";
        if (SidebarStatusDot is not null) SidebarStatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, statusKey);
        if (FooterStatusDot is not null) FooterStatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, statusKey);
        if (SidebarStatusText is not null)
        {
            // Text order differs from the colour: busy is checked before running, so "Connecting"
            // wins over "Checking" while both hold.
            SidebarStatusText.Text = blocked ? "Ошибка прокси" : protectedActive ? "Защищено" : _busy ? "Подключение…" : running ? "Проверка…" : svcCount > 0 ? "Защита без прокси" : "Не подключено";
            SidebarStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, protectedActive ? "SuccessBrush" : blocked ? "ErrorBrush" : "MutedBrush");
        }
        if (HomeGuardPill is not null && HomeGuardPillText is not null)
        {
            // The pill is shown only when the profile has guarded presets and shows their count.
            if (svcCount > 0)
            {
                HomeGuardPill.Visibility = Visibility.Visible;
                HomeGuardPillText.Text = $"Защита без прокси · сервисов: {svcCount}";
            }
            else
            {
                HomeGuardPill.Visibility = Visibility.Collapsed;
            }
        }

        SyncHeroAnimationLoop();
    }

    /// <summary>Анимация на Главной идёт, пока окно на виду и либо идёт подключение, либо сеанс запущен. Иначе — спокойная статичная поза.</summary>
    private void SyncHeroAnimationLoop()
    {
        if (_disposed || _closing || _layoutCheck)
        {
            _heroAnimTimer.Stop();
            ApplyStaticHeroPose();
            return;
        }

        bool onHome = IsVisible && MainTabs?.SelectedItem == HomePage;
        // The orbit runs only on the visible home tab while connecting or while the session runs.
        bool needOrbit = onHome && (_busy || _session?.IsRunning == true);
        if (needOrbit)
        {
            // Start is called only when the timer is stopped, so repeated syncs do not restart it.
            if (!_heroAnimTimer.IsEnabled)
            {
                _heroAnimTimer.Start();
            }
        }
        else
        {
            _heroAnimTimer.Stop();
            ApplyStaticHeroPose();
        }
    }
}
