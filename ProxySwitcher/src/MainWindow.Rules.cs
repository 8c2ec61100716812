/*
 * Lets the user edit rule sets tied to proxy profiles, filters the connection list, and runs the
 * queued startup update. The rule lines live as text in the application and domain text boxes.
 * Quick-add inputs, the running-process picker and chip removal all rewrite that text.
 * RefreshRuleVisuals rebuilds the chips and counters from it, and SaveRuleInputs saves it before
 * OnBindRules links the rule set to the current profile. The update path sets a group of window
 * flags around RunQueuedUpdateFlowAsync, shows its phase reports through ObserveStartupUpdate on
 * the UI thread, and adds retry and continue buttons when the flow reports that an explicit retry
 * is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ProxySwitcher.Core;
using IOPath = System.IO.Path;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    private void OnBindRules(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _profile is null || _rule is null)
            return;
        // Unsaved edits are saved before binding. If that save fails, binding is abandoned, so the
        // profile is never linked to a rule set whose text differs from what was stored.
        if (_rulesDirty && !SaveRuleInputs(allowEmpty: false))
            return;

        try
        {
            // The service returns the updated profile, and it replaces the cached one so later
            // checks such as UpdateRuleBoundVisualState see the new RulesProfileId. On an
            // exception the old _profile is kept, because the assignment never happens.
            _profile = _profiles.SetProfileRules(_profile.Id, _rule.Id);
            AssignedRulesText.Text = "Набор правил: " + _rule.Name;
            RulesSaveText.Text = "Набор связан с текущим прокси. Подключение не запускалось.";
            StatusText.Text = "Связь прокси и набора правил сохранена.";
            RefreshRuleVisuals();
            RefreshLibrary();
            UpdateGlobalStatusIndicators();
            // This is started without awaiting, after all the UI refreshes above.
            SyncOfflineGuardAsync();
        }
        catch (Exception ex)
        {
            // Any failure in the binding or the refreshes is reported under the operation key
            // "ui.bind_rules" instead of escaping the click handler.
            ProfileOperationFailed("ui.bind_rules", ex);
        }
    }

    private void OnConnectionRouteChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new route selection forces a refresh, so the list is refiltered right away.
        RefreshConnections(force: true);
    }

    /// <summary>
    /// Route filter 1 keeps only proxied rows, route filter 2 keeps only direct rows, and any other value keeps
    /// all rows. An empty search matches every row. The search text is looked for in process,
    /// target, route and state together, ignoring case.
    /// </summary>
    private static IEnumerable<ConnectionSnapshot> FilterConnections(
        IReadOnlyList<ConnectionSnapshot> rows,
        int routeFilterIndex,
        bool activeOnly,
        string search)
    {
        // The filters are applied lazily in order: the closed-row check, then the route, then the
        // text search. Nothing is evaluated until the caller enumerates the result. For example, a
        // search of "chrome" matches a row whose Process is "Chrome.exe", because the four fields
        // are joined with spaces and compared ignoring case.
        return rows
            .Where(x => !activeOnly || !x.ClosedUtc.HasValue)
            .Where(x => routeFilterIndex switch
            {
                1 => x.Route == ConfigBuilder.ProxyTag,
                2 => x.Route == ConfigBuilder.DirectTag,
                _ => true
            })
            .Where(x => search.Length == 0 ||
                        ($"{x.Process} {x.Target} {x.Route} {x.State}")
                        .Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshRuleVisuals()
    {
        // The flag stops re-entry: a nested call made while chips are being rebuilt returns at
        // once. The null checks cover calls made before the chip panels exist.
        if (_updatingRuleChips || AppsChipsPanel is null || DomainsChipsPanel is null)
        {
            return;
        }

        _updatingRuleChips = true;
        try
        {
            // The lines are split on CR and LF, trimmed, and empty ones dropped. A chip's index
            // therefore counts only non-empty lines, which is the same numbering RemoveRuleLine
            // uses.
            var appLines = ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var domainLines = DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            AppsCountText.Text = appLines.Length.ToString();
            DomainsCountText.Text = domainLines.Length.ToString();

            AppsEmptyHint.Visibility = appLines.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            DomainsEmptyHint.Visibility = domainLines.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            AppsChipsPanel.Children.Clear();
            for (var i = 0; i < appLines.Length; i++)
            {
                // The loop variable is shared across iterations, so each removal closure needs its
                // own copy. Without it, every chip would remove the line at the final value of i.
                var lineIndex = i;
                AppsChipsPanel.Children.Add(CreateRuleChip(
                    appLines[i],
                    () => RemoveRuleLine(ApplicationsInput, lineIndex)));
            }

            DomainsChipsPanel.Children.Clear();
            // Only the first MaxRenderedDomainChips domains get chips. For example, with 250 lines
            // and a cap of 200, 200 chips are drawn and the button below reads "+ ещё 50".
            var renderedDomainCount = Math.Min(domainLines.Length, MaxRenderedDomainChips);
            for (var i = 0; i < renderedDomainCount; i++)
            {
                var lineIndex = i;
                DomainsChipsPanel.Children.Add(CreateRuleChip(
                    domainLines[i],
                    () => RemoveRuleLine(DomainsInput, lineIndex)));
            }

            if (domainLines.Length > MaxRenderedDomainChips)
            {
                var more = new Button
                {
                    Content = $"+ ещё {domainLines.Length - MaxRenderedDomainChips} (открыть список)",
                    Style = (Style)FindResource("SubtleButton"),
                    Padding = new Thickness(10, 4, 10, 4),
                    MinHeight = 26,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 6)
                };
                // The overflow button turns on the domain text-mode check box, so the full list is
                // viewed as raw text instead of as chips.
                more.Click += (_, _) => DomainsTextModeCheck.IsChecked = true;
                DomainsChipsPanel.Children.Add(more);
            }

            UpdateRuleBoundVisualState();
            UpdateHomeRulesSummary(appLines.Length, domainLines.Length);
        }
        finally
        {
            // The flag is reset in finally, so an exception while building chips does not block
            // every later refresh.
            _updatingRuleChips = false;
        }
    }

    /// <summary>
    /// Builds one rounded chip with the label trimmed at 260 pixels, the full text in a tooltip,
    /// and a remove button. Brushes are set by resource reference, so they follow theme changes.
    /// </summary>
    private UIElement CreateRuleChip(string label, Action onRemove)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 4, 6, 4),
            Margin = new Thickness(0, 0, 6, 6)
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ChipBorderBrush");

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var text = new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            MaxWidth = 260,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(text);

        var removeButton = new Button
        {
            Content = "×",
            Padding = new Thickness(5, 0, 5, 1),
            MinHeight = 20,
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            ToolTip = "Убрать из списка"
        };
        removeButton.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        removeButton.Click += (_, _) =>
        {
            // Edit permission is checked at click time, not when the chip is made. A chip drawn
            // while editing was allowed does nothing once editing is locked.
            if (!CanEditProfile())
                return;
            onRemove();
        };
        panel.Children.Add(removeButton);

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// Uses the same split and trim as the chip builder, so removeIndex selects the chip's line. An
    /// index out of range does nothing. Writing the text back joins the remaining lines with
    /// newlines, which also drops blank lines and surrounding spaces from the rest.
    /// </summary>
    private static void RemoveRuleLine(TextBox box, int removeIndex)
    {
        var lines = box.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (removeIndex < 0 || removeIndex >= lines.Count)
            return;

        lines.RemoveAt(removeIndex);
        box.Text = string.Join(Environment.NewLine, lines);
    }

    private void UpdateRuleBoundVisualState()
    {
        if (RuleBoundBadge is null || RuleBoundBadgeText is null || BindRulesButton is null)
            return;

        // The set counts as bound only when both the rule set and the profile are loaded and the
        // profile's RulesProfileId equals this rule set's Id. The bind button is hidden in that
        // case.
        var bound = _rule is not null && _profile is not null && _rule.Id == _profile.RulesProfileId;
        RuleBoundBadge.SetResourceReference(Border.BackgroundProperty, bound ? "NavSelectedBrush" : "BadgeBrush");
        RuleBoundBadgeText.SetResourceReference(TextBlock.ForegroundProperty, bound ? "AccentBrush" : "MutedBrush");
        RuleBoundBadgeText.Text = bound ? "Активен для текущего прокси" : "Не привязан к текущему прокси";
        BindRulesButton.Visibility = bound ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateHomeRulesSummary(int appCount, int domainCount)
    {
        if (HomeRulesSummaryText is null)
            return;

        // In whole-PC mode the summary ignores the counts and describes full routing.
        if (_proxyAllPc)
        {
            HomeRulesSummaryText.Text = "Весь интернет-трафик ПК (IPv4 TCP) направляется через выбранный прокси.";
            return;
        }

        // Telegram adds one program whenever _telegramEnabled is true or null. Only an explicit
        // false leaves it out. For example, two app lines with the flag null give "программ — 3".
        var tgApps = _telegramEnabled != false ? 1 : 0;
        var total = appCount + tgApps;

        HomeRulesSummaryText.Text = total == 0 && domainCount == 0
            ? "Правила пока не выбраны — откройте «Библиотеку» и включите нужные сервисы."
            : $"В наборе: программ — {total}, доменов — {domainCount}. Остальное работает напрямую.";
    }

    private void OnRulesViewModeChanged(object sender, RoutedEventArgs e)
    {
        // The handler returns while any of the four panels is still null, so a call before they
        // all exist does nothing. Each list switches between chips and raw text on its own check
        // box.
        if (AppsVisualPanel is null || AppsRawPanel is null || DomainsVisualPanel is null || DomainsRawPanel is null)
            return;

        var appsRaw = AppsTextModeCheck.IsChecked == true;
        AppsVisualPanel.Visibility = appsRaw ? Visibility.Collapsed : Visibility.Visible;
        AppsRawPanel.Visibility = appsRaw ? Visibility.Visible : Visibility.Collapsed;

        var domainsRaw = DomainsTextModeCheck.IsChecked == true;
        DomainsVisualPanel.Visibility = domainsRaw ? Visibility.Collapsed : Visibility.Visible;
        DomainsRawPanel.Visibility = domainsRaw ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnQuickAppKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnQuickAddApp(sender, e);
            // Marking Enter as handled stops it from going on to other handlers after the quick
            // add.
            e.Handled = true;
        }
    }

    private void OnQuickAddApp(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || QuickAppInput is null)
            return;

        // Outer spaces are trimmed first, then quotes. A pasted "C:\Apps\tool.exe" with its quotes
        // becomes C:\Apps\tool.exe.
        var raw = QuickAppInput.Text.Trim().Trim('"');
        if (raw.Length == 0)
            return;

        // The input is cleared only on success, and TryAppendApplicationRule also reports success
        // for a duplicate, so invalid text stays in the box for correction.
        if (TryAppendApplicationRule(raw, autoSave: false))
        {
            QuickAppInput.Clear();
        }
    }

    private void OnQuickDomainKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnQuickAddDomain(sender, e);
            e.Handled = true;
        }
    }

    private void OnQuickAddDomain(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || QuickDomainInput is null)
            return;

        var raw = QuickDomainInput.Text.Trim();
        if (raw.Length == 0)
            return;

        // Works like the application quick add, but without stripping quotes. The domain or URL
        // goes to TryAppendDomainRule unchanged apart from trimming.
        if (TryAppendDomainRule(raw, autoSave: false))
        {
            QuickDomainInput.Clear();
        }
    }

    /// <summary>
    /// Добавляет программу в текущий набор без перезаписи существующих строк.
    /// Без автосохранения правила попадают в набор только после нажатия «Сохранить правила».
    /// При autoSave=true список сохраняется сразу.
    /// </summary>
    internal bool TryAppendApplicationRule(string rawEntry, bool autoSave)
    {
        try
        {
            // Normalize throws ArgumentException for an entry it rejects. The catch below turns
            // that into the status message and a false result.
            var normalized = ApplicationRules.Normalize(rawEntry);
            var existing = ApplicationRules.NormalizeAll(
                ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

            // Duplicates are found case-insensitively against the normalized existing lines. A
            // duplicate returns true without changing the text, so callers treat it like a
            // successful add.
            if (existing.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                StatusText.Text = $"Программа «{normalized}» уже есть в правилах.";
                return true;
            }

            var merged = existing.Append(normalized);
            // The result is discarded. The call only checks the merged list, for example the
            // program limit named in the catch message. Because it runs before the text box is
            // written, a rejection leaves the existing text untouched.
            _ = ApplicationRules.NormalizeAll(merged);
            var text = ApplicationsInput.Text.TrimEnd();
            // The entry is appended after the trimmed existing text. Other lines are not rewritten
            // or re-normalized; the normalized form applies only to the new line.
            ApplicationsInput.Text = (text.Length == 0 ? "" : text + Environment.NewLine) + normalized;

            if (autoSave && _profiles is not null)
            {
                // A failed save keeps the message the save shows.
                if (SaveRuleInputs(allowEmpty: true))
                    StatusText.Text = $"Программа «{normalized}» добавлена в правила и сохранена.";
            }
            else
            {
                StatusText.Text = $"Программа «{normalized}» добавлена в список. Нажмите «Сохранить правила».";
            }

            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Укажите корректное имя файла (например, app.exe) или полный путь с буквой диска (не более 64 программ).";
            return false;
        }
    }

    /// <summary>
    /// Добавляет домен в текущий набор без перезаписи существующих строк.
    /// Без автосохранения правила попадают в набор только после нажатия «Сохранить правила».
    /// При autoSave=true список сохраняется сразу.
    /// </summary>
    internal bool TryAppendDomainRule(string rawDomainOrUrl, bool autoSave)
    {
        try
        {
            var normalized = DomainRules.Normalize(rawDomainOrUrl);
            var existing = DomainRules.NormalizeAll(
                DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

            // Duplicate handling matches the application version: the domain is compared
            // case-insensitively after normalization, and true is returned with no edit.
            if (existing.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                StatusText.Text = $"Домен «{normalized}» уже есть в правилах.";
                return true;
            }

            var merged = existing.Append(normalized);
            // The result is discarded. The call only checks the merged domain list before any text
            // changes, so a rejected list leaves DomainsInput as it was.
            _ = DomainRules.NormalizeAll(merged);
            var text = DomainsInput.Text.TrimEnd();
            DomainsInput.Text = (text.Length == 0 ? "" : text + Environment.NewLine) + normalized;

            if (autoSave && _profiles is not null)
            {
                // With autoSave, the success text appears only when the save succeeds. Otherwise
                // the message the save set is kept.
                if (SaveRuleInputs(allowEmpty: true))
                    StatusText.Text = $"Сайт «{normalized}» добавлен в правила и сохранён.";
            }
            else
            {
                StatusText.Text = $"Сайт «{normalized}» добавлен в список. Нажмите «Сохранить правила».";
            }

            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Укажите корректный домен или ссылку HTTP(S) (не более 512 доменов в наборе).";
            return false;
        }
    }

    private async void OnPickRunningProcess(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile())
            return;

        // The process list is gathered on a worker thread. Because the window may close during the
        // await, the closing and disposed flags are checked before a dialog is opened with this
        // window as owner.
        var entries = await Task.Run(CollectRunningUserApplications);
        if (_closing || _disposed)
            return;

        var picker = new RunningProcessPickerDialog(entries)
        {
            Owner = this
        };

        if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedRule))
        {
            // The chosen rule goes through the normal append path without autoSave, so it is
            // validated and checked for duplicates and still needs an explicit save.
            TryAppendApplicationRule(picker.SelectedRule!, autoSave: false);
        }
    }

    private static IReadOnlyList<RunningAppEntry> CollectRunningUserApplications()
    {
        // Names are compared with ProcessName, which has no .exe suffix. This set removes system
        // processes and the application's own processes from the picker.
        var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Idle", "System", "Registry", "Secure System", "Memory Compression",
            "smss", "csrss", "wininit", "services", "lsass", "svchost", "fontdrvhost",
            "dwm", "conhost", "sihost", "taskhostw", "RuntimeBroker", "SearchHost",
            "StartMenuExperienceHost", "ShellExperienceHost", "TextInputHost",
            "ctfmon", "dllhost", "WmiPrvSE", "spoolsv", "audiodg", "AggregatorHost",
            "SecurityHealthService", "ProxySwitcher", "ProxySwitcher.Coordinator",
            "ProxySwitcher.Broker", "sing-box"
        };

        var best = new Dictionary<string, RunningAppEntry>(StringComparer.OrdinalIgnoreCase);
        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch
        {
            // If the process list itself cannot be read, an empty list is returned and the picker
            // opens with no entries.
            return Array.Empty<RunningAppEntry>();
        }

        foreach (var process in processes)
        {
            try
            {
                var name = process.ProcessName;
                if (string.IsNullOrWhiteSpace(name) || hidden.Contains(name))
                    continue;

                // A .exe suffix is added so that entries match the file-name form that application
                // rules use.
                var exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                var title = "";
                // Reading the title or the main module can fail for processes owned by other users
                // or with higher rights. Each read falls back to an empty string instead of
                // dropping the process.
                try { title = process.MainWindowTitle?.Trim() ?? ""; } catch { /* ignored */ }

                string fullPath = "";
                try { fullPath = process.MainModule?.FileName ?? ""; } catch { /* ignored */ }

                // A program under the Windows folder is skipped only when it has no window title.
                // If its path could not be read, the path is empty and the program is kept.
                if (fullPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase) &&
                    title.Length == 0)
                {
                    continue;
                }

                // There is one entry per exe name. A later instance replaces the stored one only
                // when the stored one has no title and the new one has, so the first titled
                // instance wins.
                if (!best.TryGetValue(exe, out var existing) ||
                    (existing.WindowTitle.Length == 0 && title.Length > 0))
                {
                    best[exe] = new RunningAppEntry(exe, title, fullPath);
                }
            }
            catch
            {
                // skip unreadable process
            }
            finally
            {
                // Every Process object is disposed, including ones skipped by continue or by an
                // exception.
                try { process.Dispose(); }
                catch { /* ignored */ }
            }
        }

        // Entries with a window title come first, then the rest, each group sorted by exe name
        // ignoring case.
        return best.Values
            .OrderByDescending(x => x.WindowTitle.Length > 0)
            .ThenBy(x => x.ExeName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal async Task<bool> ApplyQueuedUpdateAtStartupAsync()
    {
        // This is the startup entry point: no explicit retry, startup mode on. It returns true
        // only when the flow reports Complete.
        return await RunQueuedUpdateFlowAsync(false, true) == StartupUpdateDisposition.Complete;
    }

    private async Task<StartupUpdateDisposition> RunQueuedUpdateFlowAsync(bool explicitRetry, bool startup)
    {
        // A flow that is already running, a closing window or a pending portable handoff returns
        // RequiresExplicitRetry without starting anything.
        if (_startupUpdateInProgress || _closing || _disposed || (Application.Current as App)?.PortableUpdateHandoffPending == true)
            return StartupUpdateDisposition.RequiresExplicitRetry;

        _startupUpdateInProgress = true;
        // The OR keeps the held flag set across later non-startup runs. It is cleared only when a
        // run completes.
        _startupServicesHeld |= startup;
        _updateAction = true;
        _portableRestarting = true;
        _readyUpdateNoticeVersion = null;
        // The whole flow is cancelled after ten minutes. The source is exposed through
        // _updateCancellation only while the flow runs.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _updateCancellation = cancellation;
        RefreshControls();
        RefreshAutoStartControls();
        // This throws InvalidOperationException when the current application is not App. The lease
        // disposes the host at method exit if the host is disposable.
        IStartupUpdateHost host = new WindowStartupUpdateHost(this, Application.Current as App
                                       ?? throw new InvalidOperationException());
        using var hostLease = host as IDisposable;
        StartupUpdateDisposition disposition;
        try
        {
            disposition = await StartupUpdateFlow.RunAsync(host, explicitRetry, cancellation.Token);
        }
        finally
        {
            // The busy flags are reset in finally, so an exception from the flow still releases
            // the re-entry guard at the top of this method.
            _updateCancellation = null;
            _updateAction = false;
            _portableRestarting = false;
            _startupUpdateInProgress = false;
        }

        if (disposition == StartupUpdateDisposition.Complete)
        {
            _startupServicesHeld = false;
            _updateNotice = null;
            if (_updateProgressBar is not null)
                _updateProgressBar.Visibility = Visibility.Collapsed;
            if (_updateProgressText is not null)
                _updateProgressText.Visibility = Visibility.Collapsed;
        }
        else if (disposition == StartupUpdateDisposition.RequiresExplicitRetry && !_closing && !_disposed)
        {
            // The retry button is always shown. The continue-with-current-version choice appears
            // only for a startup run.
            EnsureStartupRecoveryButtons();
            _retryStartupUpdateButton.Visibility = Visibility.Visible;
            _continueCurrentButton.Visibility = startup ? Visibility.Visible : Visibility.Collapsed;
        }

        // The controls are refreshed again after the flags reset so they reflect the idle state.
        // This is skipped while the window is closing.
        if (!_closing && !_disposed)
        {
            RefreshControls();
            RefreshAutoStartControls();
        }

        return disposition;
    }

    private void EnsureStartupRecoveryButtons()
    {
        // The buttons are created once. _continueCurrentButton marks that both already exist.
        if (_continueCurrentButton is not null)
            return;

        _retryStartupUpdateButton = new Button
        {
            Content = "Повторить установку",
            Margin = new Thickness(0, 8, 8, 8)
        };
        _retryStartupUpdateButton.Click += async (_, _) =>
        {
            // A retry needs no flow in progress, a window that is still open, the user's
            // confirmation and a readiness check, in that order. Any failure leaves both buttons
            // visible.
            if (_startupUpdateInProgress || _closing || _disposed || !ConfirmPortableUpdateLeave() ||
                !await EnsureReadyToApplyUpdateAsync())
                return;
            _retryStartupUpdateButton.Visibility = Visibility.Collapsed;
            _continueCurrentButton.Visibility = Visibility.Collapsed;
            // The held flag is read before the flow, because a Complete result clears
            // _startupServicesHeld. The App is told to resume its startup gate only when this
            // retry was holding it.
            var wasHeld = _startupServicesHeld;
            var disposition = await RunQueuedUpdateFlowAsync(true, wasHeld);
            if (wasHeld && disposition == StartupUpdateDisposition.Complete)
                (Application.Current as App)?.ResumeAfterStartupUpdateGate(this);
        };
        _continueCurrentButton = new Button
        {
            Content = "Продолжить с текущей версией",
            Margin = new Thickness(0, 0, 0, 8)
        };
        _continueCurrentButton.Click += OnContinueWithCurrentVersion;
        SystemUpdatesPanel.Children.Add(_retryStartupUpdateButton);
        SystemUpdatesPanel.Children.Add(_continueCurrentButton);
    }

    private void ObserveStartupUpdate(StartupUpdateState state)
    {
        // Reports can arrive from any thread. Off the UI thread the call is queued to the
        // dispatcher and this call returns at once.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => ObserveStartupUpdate(state));
            return;
        }

        if (_closing || _disposed)
            return;

        // Each active phase has its own message. Any other phase falls back to a message chosen by
        // the queued update's kind, with a generic failure text when that kind is missing or
        // unknown.
        _updateNotice = state.Phase switch
        {
            StartupUpdatePhase.Checking => "Проверяем сохранённое обновление…",
            StartupUpdatePhase.Queued => "Готовим обновление " + (state.Queue?.Version is { } version ? AppVersionInfo.FormatForDisplay(version) : "") + "…",
            StartupUpdatePhase.Launching => "Открываем окно установки обновления…",
            StartupUpdatePhase.RecordingAttempt => "Сохраняем подтверждённую попытку обновления…",
            StartupUpdatePhase.Waiting => "Ожидаем завершения сетевого компонента…",
            StartupUpdatePhase.Installing => "Устанавливаем обновление. Окно статуса останется открытым до запуска новой версии.",
            StartupUpdatePhase.ConfirmationFailed => "Предыдущая установка не подтвердила завершение. Автоматический повтор остановлен. Можно явно повторить установку или продолжить с текущей версией.",
            StartupUpdatePhase.HandoffUnknown => "Результат передачи неизвестен. Повтор отключён. При закрытии окна координатор может установить обновление; следите за окном установки.",
            StartupUpdatePhase.Accepted => "Обновление принято. Старое окно ещё не закрылось; установка продолжится после его закрытия. Повтор отключён.",
            _ => state.Queue?.Kind switch
            {
                QueuedUpdateKind.Expired => "Срок действия обновления истёк. Продолжите работу и загрузите свежий выпуск в разделе «Система».",
                QueuedUpdateKind.Corrupt => "Сохранённое обновление повреждено или неполно. Оно не установлено; текущая версия сохранена.",
                QueuedUpdateKind.ConfirmationFailed => "Обновление не завершено. Закройте приложение и снова запустите корневой ProxySwitcher.exe для восстановления.",
                _ => "Обновление не удалось подготовить. Текущая версия сохранена; автоматического повтора нет."
            }
        };
        StatusText.Text = _updateNotice;
        // Every phase except Checking switches to the System tab, so the update status is in view.
        if (state.Phase != StartupUpdatePhase.Checking)
            MainTabs.SelectedItem = SystemPage;
        if (_updateStatusText is not null)
            _updateStatusText.Text = _updateNotice;
        if (_updateProgressBar is not null && _updateProgressText is not null)
        {
            // The bar shows real progress only while hashing with a known positive total, which
            // also avoids dividing by zero. For example, 50 MB done of 200 MB gives 25. The clamp
            // keeps the value between 0 and 100 if the done count passes the total.
            var determinate = state.Progress is { Stage: ZipPreparationStage.Hashing, TotalBytes: > 0 };
            _updateProgressBar.Visibility = _updateProgressText.Visibility = Visibility.Visible;
            _updateProgressBar.IsIndeterminate = !determinate;
            if (determinate)
                _updateProgressBar.Value = Math.Clamp(
                    100.0 * state.Progress!.CompletedBytes / state.Progress.TotalBytes, 0, 100);
            _updateProgressText.Text = determinate
                ? $"Подготовлено: {FormatBytes(state.Progress!.CompletedBytes)} из {FormatBytes(state.Progress.TotalBytes)}"
                : _updateNotice;
        }

        // Only reports without progress data are logged, so byte-count ticks during hashing do not
        // each add a diagnostic entry.
        if (state.Progress is null)
        {
            Diagnostics?.Write("updates.startup_gate",
                $"Этап: {state.Phase}; очередь: {state.Queue?.Kind}.");
        }
    }
}
