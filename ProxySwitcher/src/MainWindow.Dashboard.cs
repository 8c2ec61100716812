/*
 * Builds and drives the dashboard parts of the main window: profile cards that pick a profile in
 * the combo box, filling the proxy form from a pasted string, a show/hide toggle that mirrors the
 * PasswordBox into a plain TextBox, sidebar radio buttons kept in step with the tab control, the
 * hero connect button and its status text, and the rule-set editor that reads, saves, creates,
 * deletes and switches rule profiles through _profiles. The flags _loadingProfile,
 * _syncingPasswordBoxes and _changingNavigation are raised while code sets controls itself, so
 * handlers that check them return early instead of treating those sets as user edits. Rule edits
 * set _rulesDirty, and ConfirmLeaveRules must pass before another rule set replaces the editor
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the panel on every call, one Button per profile in list order, with the profile Id
    /// in Tag for OnProfileCardClicked. A card counts as selected only when its Id equals
    /// selectedId, so an id that matches no profile leaves every card unselected.
    /// </summary>
    private void RefreshProfileCards(IReadOnlyList<ProxyProfile> profiles, Guid selectedId)
    {
        if (ProfileCardsPanel == null)
            return;
        // Clearing first stops repeated refreshes from stacking duplicate cards.
        ProfileCardsPanel.Children.Clear();
        foreach (var entry in profiles)
        {
            var isSelected = entry.Id == selectedId;
            var country = CountryCatalog.Find(entry.CountryCode);
            var flag = CountryFlag(country);
            var button = new Button
            {
                Tag = entry.Id,
                Padding = new Thickness(11, 7, 12, 7),
                MinHeight = 46,
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(isSelected ? 1.5 : 1)
            };
            // Brushes are bound by resource key rather than assigned, so the cards follow later
            // changes to those resources.
            button.SetResourceReference(Control.BackgroundProperty,
                isSelected ? "NavSelectedBrush" : "ChipBrush");
            button.SetResourceReference(Control.BorderBrushProperty,
                isSelected ? "AccentBrush" : "CardLineBrush");
            button.Click += OnProfileCardClicked;
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            if (flag != null)
            {
                stack.Children.Add(new Image
                {
                    Source = flag,
                    Width = 24,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 9, 0)
                });
            }
            else
            {
                // Without a flag image, a rounded Border of about the same size keeps the text
                // column aligned with the cards that have flags.
                var placeholder = new Border
                {
                    Width = 22,
                    Height = 16,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                placeholder.SetResourceReference(Border.BackgroundProperty, "ButtonBrush");
                stack.Children.Add(placeholder);
            }
            var textColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = entry.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                MaxWidth = 170,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (isSelected)
            {
                var selected = new TextBlock
                {
                    Text = " · выбран",
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                selected.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                nameRow.Children.Add(selected);
            }
            textColumn.Children.Add(nameRow);
            // With no host the card shows a not-set text. Otherwise it shows the upper-cased
            // protocol, then the country's Russian name, falling back to the host when no country
            // is found. For example, Socks5 with host "example.org" and no catalog match gives
            // "SOCKS5 · example.org".
            var detail = string.IsNullOrWhiteSpace(entry.Host)
                ? "Сервер не указан"
                : $"{entry.Protocol.ToString().ToUpperInvariant()} · {country?.RussianName ?? entry.Host}";
            var detailBlock = new TextBlock { Text = detail, FontSize = 11.5 };
            detailBlock.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            textColumn.Children.Add(detailBlock);
            stack.Children.Add(textColumn);
            button.Content = stack;
            ProfileCardsPanel.Children.Add(button);
        }
    }

    private void OnProfileCardClicked(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a profile is loading, from senders whose Tag is not a Guid, and on
        // the card of the current profile.
        if (_loadingProfile || sender is not Button { Tag: Guid id } || id == _profile?.Id)
            return;
        // The card only sets ProfileInput.SelectedItem to the item with the same Id from its
        // ItemsSource. If none matches, nothing changes.
        if (ProfileInput.ItemsSource is IEnumerable<ProxyProfile> profiles &&
            profiles.FirstOrDefault(x => x.Id == id) is { } selected)
        {
            ProfileInput.SelectedItem = selected;
        }
    }

    private void OnPasteProxyFromClipboard(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile())
            return;
        string raw;
        // Reading the Windows clipboard can throw while another process holds it, so any failure
        // becomes a status message. A clipboard without text is passed on as an empty string.
        try
        {
            raw = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch
        {
            StatusText.Text = "Не удалось прочитать буфер обмена Windows. Попробуйте скопировать строку ещё раз.";
            return;
        }
        TryApplyProxyString(raw);
    }

    /// <summary>
    /// Returns whether the form was filled. On a parse failure the parser's message goes to both
    /// status lines and no field is touched.
    /// </summary>
    internal bool TryApplyProxyString(string raw)
    {
        if (!CanEditProfile())
            return false;
        if (!ProxyStringParser.TryParse(raw, out var parsed, out var message) || parsed == null)
        {
            StatusText.Text = message;
            ProfileSaveText.Text = message;
            return false;
        }
        // Fields are written under _loadingProfile, which other handlers here check to skip
        // reacting. Restoring the previous value rather than false keeps a caller that was already
        // loading in that state.
        var previousLoading = _loadingProfile;
        _loadingProfile = true;
        try
        {
            if (string.IsNullOrWhiteSpace(ProxyHostInput.Text) &&
                ProfileNameInput.Text is "" or "Основной прокси" or "Новый профиль" or "Новый прокси")
            {
                ProfileNameInput.Text = "Прокси " + parsed.Host;
            }
            ProxyHostInput.Text = parsed.Host;
            // Invariant culture writes the port as plain digits with no culture-specific
            // formatting.
            ProxyPortInput.Text = parsed.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Requires every item to be a ComboBoxItem and exactly one of them to have a Tag whose
            // text equals the enum name, as Cast and Single demand.
            ProtocolInput.SelectedItem = ProtocolInput.Items.Cast<ComboBoxItem>()
                .Single(x => x.Tag?.ToString() == parsed.Protocol.ToString());
            ProxyTlsInput.IsChecked = parsed.UseTls;
            UpdateProtocolDescription(false);
            UsernameInput.Text = parsed.Username;
            PasswordInput.Password = parsed.Password;
            // While the plain-text box is showing, it gets the pasted password too, so both views
            // agree.
            if (_passwordRevealed && PasswordRevealInput != null)
                PasswordRevealInput.Text = parsed.Password;
            // Remember-password is switched on only when both username and password are present
            // and the protocol is not Socks5. It is never switched off here.
            if (parsed.Username.Length > 0 &&
                parsed.Password.Length > 0 &&
                parsed.Protocol != ProxyProtocol.Socks5)
            {
                RememberPasswordInput.IsChecked = true;
            }
        }
        finally
        {
            _loadingProfile = previousLoading;
        }
        // These run once for the whole paste, after the loading flag is restored: credentials are
        // registered, the form is marked unsaved and any pending auto-connect is cancelled.
        RegisterCredentialValues();
        _dirty = true;
        CancelAutoConnect();
        ProfileSaveText.Text = "Параметры прокси вставлены из строки. Проверьте страну при желании и нажмите «Сохранить профиль».";
        StatusText.Text = "Строка прокси распознана и заполнена. Нажмите «Сохранить профиль» или «Проверить подключение».";
        return true;
    }

    private void OnTogglePasswordReveal(object sender, RoutedEventArgs e)
    {
        if (PasswordInput == null || PasswordRevealInput == null || RevealPasswordButton == null)
            return;
        SetPasswordRevealed(!_passwordRevealed);
    }

    /// <summary>
    /// Revealing is refused while PasswordInput is disabled, but hiding is always allowed.
    /// </summary>
    private void SetPasswordRevealed(bool revealed)
    {
        if (PasswordInput == null || PasswordRevealInput == null || RevealPasswordButton == null)
            return;
        if (revealed && !PasswordInput.IsEnabled)
            return;
        _passwordRevealed = revealed;
        // _syncingPasswordBoxes stops OnRevealedPasswordChanged from copying the text back while
        // PasswordRevealInput.Text is being set.
        _syncingPasswordBoxes = true;
        try
        {
            if (revealed)
            {
                PasswordRevealInput.Text = PasswordInput.Password;
                PasswordInput.Visibility = Visibility.Collapsed;
                PasswordRevealInput.Visibility = Visibility.Visible;
                RevealPasswordButton.Content = "Скрыть";
            }
            else
            {
                PasswordRevealInput.Visibility = Visibility.Collapsed;
                PasswordInput.Visibility = Visibility.Visible;
                // Clearing on hide keeps no plain-text copy of the password in the collapsed
                // TextBox.
                PasswordRevealInput.Clear();
                RevealPasswordButton.Content = "Показать";
            }
        }
        finally
        {
            _syncingPasswordBoxes = false;
        }
    }

    /// <summary>
    /// Copies what the user types in the visible box into PasswordInput. This happens only while
    /// revealed and not during a programmatic sync, and the flag is raised so the copy does not
    /// echo.
    /// </summary>
    private void OnRevealedPasswordChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPasswordBoxes || !_passwordRevealed || PasswordRevealInput == null)
            return;
        _syncingPasswordBoxes = true;
        try
        {
            PasswordInput.Password = PasswordRevealInput.Text;
        }
        finally
        {
            _syncingPasswordBoxes = false;
        }
        RegisterCredentialValues();
    }

    private void SyncPasswordRevealControls(bool enabled)
    {
        if (RevealPasswordButton != null)
            RevealPasswordButton.IsEnabled = enabled;
        // Disabling also forces the password hidden, matching SetPasswordRevealed's refusal to
        // reveal a disabled box.
        if (!enabled && _passwordRevealed)
            SetPasswordRevealed(false);
    }

    /// <summary>
    /// Pairs each sidebar radio button with its tab. The array is built anew on each read, and
    /// entries can be null before the controls exist.
    /// </summary>
    private (RadioButton Navigation, TabItem Page)[] NavigationPages => new[]
    {
        (HomeNav, HomePage), (ProxiesNav, ProxiesPage), (RulesNav, RulesPage),
        (ConnectionsNav, ConnectionsPage), (DiagnosticsNav, DiagnosticsPage),
        (LibraryNav, LibraryPage), (SystemNav, SystemPage)
    };

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the target TabItem. Selecting it raises OnPageChanged, which
        // checks the matching radio button.
        if (_changingNavigation || MainTabs == null || sender is not RadioButton { Tag: TabItem target })
            return;
        MainTabs.SelectedItem = target;
    }

    private void OnPageChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tabs, such as combo boxes, so only
        // events whose OriginalSource is MainTabs are handled.
        if (e.OriginalSource != MainTabs || _changingNavigation || HomeNav == null ||
            MainTabs.SelectedItem is not TabItem active)
        {
            return;
        }
        // Held while IsChecked is set on the radio buttons, so OnNavigate returns early if those
        // changes reach it.
        _changingNavigation = true;
        try
        {
            foreach (var (navigation, page) in NavigationPages)
            {
                if (navigation != null)
                    navigation.IsChecked = active == page;
            }
            // Opening Connections sets the route filter to index 1 and redraws the connection list
            // and traffic chart. Diagnostics scrolls to the end and Library is refreshed.
            if (active == ConnectionsPage)
            {
                if (RouteFilterInput != null)
                    RouteFilterInput.SelectedIndex = 1;
                RefreshConnections(true);
                RenderTrafficChart();
            }
            if (active == DiagnosticsPage)
                ScrollDiagnosticsToBottom();
            if (active == LibraryPage)
                RefreshLibrary();
            SyncHeroAnimationLoop();
        }
        finally { _changingNavigation = false; }
    }

    private void OnHeroConnect(object sender, RoutedEventArgs e)
    {
        // One button toggles: it stops when a session runs or an action is busy, and connects
        // otherwise.
        if (_session?.IsRunning == true || _busy)
            OnStop(sender, e);
        else
            OnConnect(sender, e);
    }

    private void UpdateDashboard()
    {
        if (HeroStateText == null)
            return;
        var running = _session?.IsRunning == true;
        // Never enabled while closing or stopping. When running or busy it stays usable to
        // disconnect. Otherwise connecting also needs no update action, no portable restart, and
        // BrokerAllowsConnect.
        HeroConnectButton.IsEnabled = !_closing && !_stopping &&
                                      (running || _busy ||
                                       (!_updateAction && !_portableRestarting && BrokerAllowsConnect));
        HeroActionText.Text = running || _busy ? "Отключить" : "Подключить";
        HeroStateText.Text = DescribeHeroState(_busy, running, _session?.GatewayState ?? "",
            _session?.PhaseName ?? "");
        var broker = CurrentPortableBroker;
        // A broker failure text overrides the session description. When idle with a broker that is
        // not ready, the broker state is shown instead.
        var brokerFailure = PortableBrokerStatusText.FailureText(
            broker?.State ?? AppLifetimeBrokerState.Idle,
            broker?.HasBeenReady == true,
            BrokerSessionPhase, BrokerSessionError);
        if (brokerFailure != null)
            HeroStateText.Text = brokerFailure;
        else if (!running && !_busy && broker is { IsReady: false })
            HeroStateText.Text = DescribeCurrentBroker(broker.State, broker);
        // Only a "blocked" gateway state turns the text to the error brush.
        HeroStateText.SetResourceReference(TextBlock.ForegroundProperty,
            _session?.GatewayState == "blocked" ? "ErrorBrush" : "MutedBrush");
        HeroProfileText.Text = _profile == null
            ? "Профиль не выбран"
            : string.IsNullOrWhiteSpace(_profile.Host)
                ? "Профиль ещё не настроен"
                : $"{_profile.Name} · {_profile.Host}:{_profile.Port}";
        UpdateRouteMap();
        // The rule set name is looked up in _allRules by the current profile's RulesProfileId. No
        // profile or no match gives the not-chosen text.
        var assigned = _allRules.FirstOrDefault(x => x.Id == _profile?.RulesProfileId);
        AssignedRulesText.Text = assigned == null
            ? "Набор правил не выбран"
            : "Набор правил: " + assigned.Name;
        UpdateGlobalStatusIndicators();
        RefreshRuleVisuals();
    }

    /// <summary>
    /// Checks run in order: blocked wins, confirmed needs both "authorized" and phase "connected",
    /// any other running state is unconfirmed, and busy is reported only when not running.
    /// </summary>
    private static string DescribeHeroState(bool busy, bool running, string gatewayState, string phase)
    {
        if (running && gatewayState == "blocked")
            return "Доступ через прокси остановлен";
        if (running && gatewayState == "authorized" && phase == "connected")
            return "Подключено · авторизация принята";
        if (running)
            return "Ядро запущено · маршрут не подтверждён";
        if (busy)
            return "Выполняется действие…";
        return "Не подключено";
    }

    private void OnRulesEdited(object sender, RoutedEventArgs e)
    {
        // Visuals are always redrawn. Because && binds tighter than ||, marking the rules dirty is
        // skipped while loading, during a layout check, or when _isolatedStop is set and _profiles
        // is null.
        RefreshRuleVisuals();
        if (_loadingProfile || _layoutCheck || _isolatedStop != null && _profiles == null)
            return;
        CancelAutoConnect();
        _rulesDirty = true;
        RulesSaveText.Text = "Есть изменения набора правил. Они применятся при следующем подключении после сохранения.";
        RefreshLibrary();
    }

    /// <summary>
    /// settings is always assigned, even when false is returned. Blank lines are dropped, domains
    /// are sorted case-insensitively, and any ArgumentException from validation or normalizing
    /// becomes one generic rules message. allowEmpty skips the check that at least one rule is
    /// present.
    /// </summary>
    private bool TryReadRuleInputs(out AppSettings settings, bool allowEmpty = false)
    {
        settings = new AppSettings();
        try
        {
            settings.TelegramEnabled = _telegramEnabled;
            settings.TelegramPath = ConfigBuilder.ValidateTelegramPath(_telegramPath);
            settings.ProxyApplications = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(
                new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            settings.Domains = DomainRules.NormalizeAll(DomainsInput.Text.Split(
                    new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x)))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            settings.GuardedPresets = GuardPresetRules.NormalizeAll(_guardedPresetsDraft);
            if (!allowEmpty && !settings.TelegramEnabled && settings.ProxyApplications.Count == 0 &&
                settings.Domains.Count == 0 && settings.GuardedPresets.Count == 0)
            {
                StatusText.Text = "Выберите сервис в «Библиотеке», добавьте программу или хотя бы один сайт для прокси.";
                return false;
            }
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Проверьте правила: домен или HTTP(S)-URL; имя .exe или полный путь с буквой диска. Сетевые пути, параметры и маски не поддерживаются.";
            return false;
        }
    }

    /// <summary>
    /// Replaces _allRules, then selects the requested set, falling back to the first when the id is
    /// null or unknown. An empty collection clears _rule and the dirty flag. The selection is made
    /// under _loadingProfile so OnRuleProfileSelected ignores it.
    /// </summary>
    private void RefreshRuleList(ProfileCollection collection, Guid? selected)
    {
        _allRules = collection.RuleProfiles;
        var previousLoading = _loadingProfile;
        _loadingProfile = true;
        try
        {
            RuleProfileInput.ItemsSource = collection.RuleProfiles;
            var rule = collection.RuleProfiles.FirstOrDefault(x => x.Id == selected) ??
                       collection.RuleProfiles.FirstOrDefault();
            RuleProfileInput.SelectedItem = rule;
            if (rule != null)
                ApplyRules(rule);
            else
            {
                _rule = null;
                _rulesDirty = false;
            }
            var assigned = collection.RuleProfiles.FirstOrDefault(x => x.Id == _profile?.RulesProfileId);
            AssignedRulesText.Text = assigned == null
                ? "Набор правил не выбран"
                : "Набор правил: " + assigned.Name;
        }
        finally { _loadingProfile = previousLoading; }
        // Called after the flag is restored, so the library sees the final state.
        RefreshLibrary();
    }

    /// <summary>
    /// Overwrites every editor field from the stored set, rebuilding the preset draft through
    /// normalization. Clearing _rulesDirty at the end marks the editor as matching the stored set.
    /// </summary>
    private void ApplyRules(RuleProfile rule)
    {
        _rule = rule;
        RuleNameInput.Text = rule.Name;
        _telegramEnabled = rule.Settings.TelegramEnabled;
        _telegramPath = rule.Settings.TelegramPath;
        _guardedPresetsDraft.Clear();
        foreach (var id in GuardPresetRules.NormalizeAll(rule.Settings.GuardedPresets))
            _guardedPresetsDraft.Add(id);
        ApplicationsInput.Text = string.Join(Environment.NewLine, rule.Settings.ProxyApplications);
        DomainsInput.Text = string.Join(Environment.NewLine, rule.Settings.Domains);
        _rulesDirty = false;
        RulesSaveText.Text = rule.Id == _profile?.RulesProfileId
            ? "Этот набор связан с текущим прокси. Изменения не затрагивают уже запущенный сеанс."
            : "Открыт редактор другого набора. Для использования нажмите «Связать с текущим прокси».";
        RefreshRuleVisuals();
    }

    private bool ConfirmLeaveRules()
    {
        // Returns true to let the caller proceed. There is no prompt when nothing changed, during
        // a layout check, or when _isolatedStop is set with no confirmation callback, which, when
        // set, answers in place of the message box.
        if (!_rulesDirty || _layoutCheck || _isolatedStop != null && _isolatedRulesConfirmation == null)
            return true;
        var result = _isolatedRulesConfirmation?.Invoke() ?? MessageBox.Show(this,
            "Сохранить изменения текущего набора правил?",
            "Изменения правил", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No discards the changes. Yes proceeds only if the save succeeds, so a failed save or
        // Cancel keeps the caller where it is.
        return result == MessageBoxResult.No || result == MessageBoxResult.Yes && SaveRuleInputs();
    }

    private void OnRuleProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to a user choice of a different set. Programmatic selections under
        // _loadingProfile and reselecting the current set return early.
        if (_loadingProfile || RuleProfileInput.SelectedItem is not RuleProfile
            { Id: var selectedId } selected || selectedId == _rule?.Id)
        {
            return;
        }
        var previous = _rule;
        // When editing is not allowed or the user cancels, the combo is put back on the previous
        // set under _loadingProfile, so this handler is not entered again.
        if (!CanEditProfile() || !ConfirmLeaveRules())
        {
            _loadingProfile = true;
            RuleProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            return;
        }
        // The set is reloaded from storage rather than taken from the combo item, so the editor
        // shows stored data. A load failure reverts the selection the same way.
        try { RefreshRuleList(_profiles.Load(), selected.Id); }
        catch (Exception failure)
        {
            _loadingProfile = true;
            RuleProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            ProfileOperationFailed("ui.select_rules", failure);
        }
    }

    /// <summary>
    /// Returns true only after the set is stored and the editor is reloaded.
    /// </summary>
    private bool SaveRuleInputs(bool allowEmpty = false)
    {
        if (!TryReadRuleInputs(out var settings, allowEmpty))
            return false;
        try
        {
            // A missing store is turned into an IOException so it is reported through the same
            // failure path as storage errors.
            if (_profiles == null)
                throw new IOException();
            var name = RuleNameInput.Text.Trim();
            if (name.Length == 0)
            {
                StatusText.Text = "Укажите название набора правил.";
                return false;
            }
            // The current set's Id is reused, so saving updates it in place. A new Guid is made
            // only when no set is open.
            var saved = _profiles.SaveRules(new RuleProfile
            {
                Id = _rule?.Id ?? Guid.NewGuid(),
                Name = name,
                Settings = settings
            });
            // _profile is replaced by the reloaded instance so later reads of its fields see the
            // stored data.
            var updated = _profiles.Load();
            if (_profile != null &&
                updated.Profiles.FirstOrDefault(x => x.Id == _profile.Id) is { } currentProfile)
            {
                _profile = currentProfile;
            }
            RefreshRuleList(updated, saved.Id);
            _rulesDirty = false;
            RulesSaveText.Text = "Набор правил сохранён. Связанные профили используют его при следующем подключении.";
            RefreshAutoConnectControls();
            UpdateGlobalStatusIndicators();
            SyncOfflineGuardAsync();
            return true;
        }
        catch (Exception failure) { ProfileOperationFailed("ui.save_rules", failure); return false; }
    }

    private void OnSaveRules(object sender, RoutedEventArgs e)
    {
        if (CanEditProfile())
            SaveRuleInputs();
    }

    private void OnNewRules(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || !ConfirmLeaveRules())
            return;
        try
        {
            // The new set is stored at once with a default name and then opened, so the editor
            // always edits a set that exists.
            var saved = _profiles.SaveRules(new RuleProfile { Name = "Новые правила" });
            RefreshRuleList(_profiles.Load(), saved.Id);
            StatusText.Text = "Создан независимый набор. Назовите его, добавьте правила и свяжите с нужным прокси.";
        }
        catch (Exception failure)
        {
            ProfileOperationFailed("ui.new_rules", failure);
        }
    }

    private void OnDeleteRules(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _rule == null)
            return;
        // Deletion needs an explicit OK. Errors from DeleteRules go to ProfileOperationFailed.
        if (MessageBox.Show(this,
                "Удалить этот набор правил? Связанные с прокси наборы удалить нельзя; сначала выберите для этих прокси другой набор.",
                "Удаление набора", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            _profiles.DeleteRules(_rule.Id);
            // After deletion the current profile's linked set is opened, or the first set when it
            // has none.
            RefreshRuleList(_profiles.Load(), _profile?.RulesProfileId);
            StatusText.Text = "Набор правил удалён.";
        }
        catch (Exception failure)
        {
            ProfileOperationFailed("ui.delete_rules", failure);
        }
    }
}
