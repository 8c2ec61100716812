/*
 * Runs the service-library page of the main window and some nearby settings controls. The page
 * filters preset cards by search text and category, adds presets to the current rule profile, and
 * turns the per-preset "block without proxy" guard on and off. The file also swaps the theme
 * brushes, decides whether a portable update can be prepared, deferred or restarted, and keeps the
 * proxy protocol list and the TLS checkbox in step. Several flags (_syncingLibrary,
 * _loadingProfile, _syncingGuardChecks, _loadingProtocol) are raised while the code sets controls
 * itself. The change handlers see these flags and return early, so the code's own changes don't
 * re-enter them. Each search or category change recomputes the visibility of every card, group
 * panel and header from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    private void OnLibraryRuleProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes the code makes itself and a re-pick of the profile already active.
        // Otherwise it selects the profile with the same Id in RuleProfileInput, so the rules page
        // follows this picker. FirstOrDefault yields null if that Id is not in _allRules.
        if (_syncingLibrary || _loadingProfile || LibraryRuleProfileInput.SelectedItem is not RuleProfile selected || selected.Id == _rule?.Id)
            return;
        RuleProfileInput.SelectedItem = _allRules.FirstOrDefault(x => x.Id == selected.Id);
        RefreshLibrary();
    }

    private void OnOpenLibraryRules(object sender, RoutedEventArgs e) => RulesNav.IsChecked = true;

    private void OnLibrarySearchChanged(object sender, TextChangedEventArgs e) => FilterLibrary();

    private void OnLibraryCategoryChanged(object sender, RoutedEventArgs e)
    {
        // The category comes from the RadioButton's Tag. A sender with no string Tag leaves the
        // current filter as it is.
        if (sender is RadioButton { Tag: string category })
        {
            _libraryCategory = category;
            FilterLibrary();
        }
    }

    /// <summary>
    /// "all" passes every card. "added" passes a card whose status text is exactly the added
    /// marker, or starts with the partial marker (ordinal comparison), or whose guard box is
    /// checked. Any other tag must equal the card category exactly, case included.
    /// </summary>
    private static bool MatchesCardCategory(string filterTag, string cardCategory, TextBlock status, CheckBox guardCheck)
    {
        if (filterTag == "all") return true;
        if (filterTag == "added")
        {
            return status.Text == "Добавлено" || status.Text.StartsWith("Частично", StringComparison.Ordinal)
                || guardCheck.IsChecked == true;
        }
        return filterTag == cardCategory;
    }

    private void FilterLibrary()
    {
        // Returns if these named controls don't exist yet, since a TextChanged event can arrive
        // before they are created.
        if (LibrarySearchInput is null || InstagramLibraryCard is null || LibraryEmptyText is null) return;
        // Every character that is not a letter or digit becomes a separator, so "chat-gpt" gives
        // the tokens "chat" and "gpt". An empty or punctuation-only query gives no tokens, and All
        // over no tokens is true, so every card passes the search.
        var searchTokens = new string(LibrarySearchInput.Text.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each static card has hand-written search text that holds English and Russian keywords
        // plus category words. Its category string must match a RadioButton Tag for the category
        // filter to select it.
        var staticCards = new (Border Card, TextBlock Status, CheckBox GuardCheck, string Category, string SearchText)[]
        {
            (InstagramLibraryCard, InstagramLibraryStatus, InstagramGuardCheck, "video",
                "instagram инстаграм общение видео и соцсети сервисы"),
            (ChatGptCodexLibraryCard, ChatGptCodexLibraryStatus, ChatGptCodexGuardCheck, "ai",
                "chatgpt codex openai чатгпт кодекс ии и разработка сервисы"),
            (ClaudeLibraryCard, ClaudeLibraryStatus, ClaudeGuardCheck, "ai",
                "claude anthropic клод ии и разработка сервисы"),
            (GeminiLibraryCard, GeminiLibraryStatus, GeminiGuardCheck, "ai",
                "google gemini джемини гемини гугл bard aistudio notebooklm ии и разработка сервисы"),
            (AntigravityLibraryCard, AntigravityLibraryStatus, AntigravityGuardCheck, "ai",
                "google antigravity антигравити agy ide гугл ии и разработка сервисы"),
            (YouTubeLibraryCard, YouTubeLibraryStatus, YouTubeGuardCheck, "video",
                "youtube ютуб ютюб видео видеосервисы видео и соцсети сервисы")
        };
        foreach (var (card, status, guardCheck, cardCategory, searchText) in staticCards)
        {
            // A card passes only if every token is a substring of its search text, ignoring case.
            // For example, "google ai" keeps Gemini ("ai" occurs inside "aistudio") but not
            // Antigravity, whose text holds "google" but no "ai".
            var matchesSearch = searchTokens.All(token =>
                searchText.Contains(token, StringComparison.OrdinalIgnoreCase));
            var matchesCategory = MatchesCardCategory(_libraryCategory, cardCategory, status, guardCheck);
            card.Visibility = matchesSearch && matchesCategory ? Visibility.Visible : Visibility.Collapsed;
        }
        // The Telegram card sits outside the array and is tested on its own, with the fixed
        // category "messengers".
        var telegramMatches = searchTokens.All(token =>
            "telegram телеграм мессенджеры общение".Contains(token, StringComparison.OrdinalIgnoreCase));
        var telegramMatchesCategory = MatchesCardCategory(_libraryCategory, "messengers",
            TelegramLibraryStatus, TelegramGuardCheck);
        TelegramLibraryCard.Visibility = telegramMatches && telegramMatchesCategory
            ? Visibility.Visible : Visibility.Collapsed;
        // The service header looks only at the six static cards; the Telegram card does not affect
        // it.
        if (LibraryServiceHeader is not null)
            LibraryServiceHeader.Visibility = staticCards.All(x => x.Card.Visibility == Visibility.Collapsed)
                ? Visibility.Collapsed : Visibility.Visible;

        foreach (var entry in _processLibraryCards.Values)
        {
            // The category is fixed by preset Id. Every Id not listed here, unknown ones included,
            // falls into "messengers".
            var category = entry.Preset.Id switch
            {
                "Chrome" => "browsers",
                "Firefox" => "browsers",
                "Edge" => "browsers",
                "YandexBrowser" => "browsers",
                "Steam" => "games",
                "BleachRebirthOfSouls" => "games",
                _ => "messengers"
            };
            var matchesSearch = searchTokens.All(token => entry.SearchText.Contains(token, StringComparison.OrdinalIgnoreCase));
            var matchesCategory = MatchesCardCategory(_libraryCategory, category, entry.Status, entry.GuardCheck);
            entry.Card.Visibility = matchesSearch && matchesCategory ? Visibility.Visible : Visibility.Collapsed;
        }
        // A group panel collapses when all its cards are collapsed. A group with no cards also
        // collapses, because All over an empty list is true.
        foreach (var (_, panel, cards) in _processLibraryGroups)
            panel.Visibility = cards.All(x => x.Visibility == Visibility.Collapsed)
                ? Visibility.Collapsed : Visibility.Visible;

        // The empty-result text appears only when every static, Telegram and process card is
        // hidden.
        LibraryEmptyText.Visibility = staticCards.All(x => x.Card.Visibility == Visibility.Collapsed)
            && TelegramLibraryCard.Visibility == Visibility.Collapsed
            && _processLibraryCards.Values.All(x => x.Card.Visibility == Visibility.Collapsed)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAddLibraryService(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored when the profile can't be edited or no rule is loaded. The library is
        // refreshed only if the toggle reports success.
        if (!CanEditProfile() || _rule is null || sender is not Button button) return;
        var preset = FindLibraryPreset(button.Tag?.ToString());
        if (preset is null || !ToggleLibraryPreset(preset)) return;
        RefreshLibrary();
    }

    private void OnLibraryGuardChanged(object sender, RoutedEventArgs e)
    {
        // Returns while code is setting checkboxes, syncing the library, loading a profile or
        // running the layout check, so setting IsChecked from code never runs this logic again.
        if (_syncingGuardChecks || _syncingLibrary || _loadingProfile || _layoutCheck) return;
        if (sender is not CheckBox guardCheck || guardCheck.Tag?.ToString() is not string id) return;
        var preset = FindLibraryPreset(id);
        if (preset is null) return;
        // When editing is not allowed, the box is reset to the state recorded in the draft.
        // _syncingGuardChecks stays raised during the reset, so the reset itself is ignored by
        // this handler.
        if (!CanEditProfile() || _rule is null)
        {
            _syncingGuardChecks = true;
            try
            {
                guardCheck.IsChecked = _guardedPresetsDraft.Contains(preset.Id);
            }
            finally
            {
                _syncingGuardChecks = false;
            }
            return;
        }
        if (guardCheck.IsChecked == true)
        {
            HashSet<string> draftDomains, draftEndpoints;
            try
            {
                // Reads the unsaved text of the rules editors, one entry per non-empty line, into
                // sets that ignore case. An ArgumentException from either normalizer unchecks the
                // box and leaves the draft unchanged.
                draftDomains = DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                draftEndpoints = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                _syncingGuardChecks = true;
                try { guardCheck.IsChecked = false; }
                finally { _syncingGuardChecks = false; }
                StatusText.Text = "Набор не изменён. Проверьте корректность доменов и EXE в разделе «Правила».";
                return;
            }
            // ToggleLibraryPreset is called only when the draft does not yet hold all of the
            // preset's domains and EXE entries. If that call fails, the check is undone and the
            // guard is not recorded.
            if (!IsPresetComplete(preset, draftDomains, draftEndpoints) && !ToggleLibraryPreset(preset))
            {
                _syncingGuardChecks = true;
                try { guardCheck.IsChecked = false; }
                finally { _syncingGuardChecks = false; }
                return;
            }
            // The guard is recorded in the draft, any pending auto-connect is cancelled, and then
            // an autosave is tried. If the save fails, the rules are marked dirty so the change
            // stays as an unsaved edit.
            _guardedPresetsDraft.Add(preset.Id);
            CancelAutoConnect();
            var savedGuard = TryPersistLibraryAutoSave();
            if (!savedGuard) _rulesDirty = true;
            StatusText.Text = savedGuard
                ? $"Для «{preset.DisplayName}» включена и сохранена блокировка без прокси."
                : $"Для «{preset.DisplayName}» включена блокировка без прокси.";
        }
        else
        {
            // Unchecking removes only the guard; the preset's rules stay in the profile.
            _guardedPresetsDraft.Remove(preset.Id);
            CancelAutoConnect();
            var savedGuard = TryPersistLibraryAutoSave();
            if (!savedGuard) _rulesDirty = true;
            StatusText.Text = savedGuard
                ? $"Для «{preset.DisplayName}» снята блокировка без прокси."
                : $"Для «{preset.DisplayName}» снята блокировка без прокси в черновике.";
        }
        RefreshLibrary();
    }

    /// <summary>
    /// Writes every themed brush into the application resources, so the change applies to the whole
    /// app. The keys and the two palettes are parallel arrays matched by index, with 31 entries
    /// each, so all three must keep the same length and order.
    /// </summary>
    private static void ApplyTheme(bool dark)
    {
        string[] lightPalette =
        [
            "#087F8C", "#152C43", "#697D8D", "#E1E9EF", "#F3F6FA", "#FFFFFF", "#EBF1F5", "#D7E2EA",
            "#EDF7F7", "#DDF1F1", "#52697B", "#E7EDF2", "#E1F2F2", "#EDF3F7", "#F4F7FA", "#61778A",
            "#F9FBFC", "#D8E0E8", "#FDFEFE", "#DCE9F0", "#9BBAC9", "#087F8C", "#7CB82F", "#DFF2EF",
            "#F0F4F7", "#B34141", "#149E73", "#E3F6EF", "#E3F3F5", "#F2F6FA", "#D7E3EC"
        ];
        string[] darkPalette =
        [
            "#62D6C6", "#EDF3F8", "#9DAFC0", "#2D3947", "#11171F", "#1B2430", "#293644", "#3C4C5D",
            "#253D43", "#2A4C50", "#B0C0CE", "#31404F", "#24464A", "#253440", "#24313E", "#B4C4D3",
            "#202C38", "#374959", "#1D2834", "#263948", "#4A6B82", "#62D6C6", "#B9D963", "#244C4B",
            "#263542", "#FF9292", "#4ADE9B", "#1E3B35", "#1F353D", "#161E28", "#2D3B4B"
        ];
        string[] brushKeys =
        [
            "AccentBrush", "InkBrush", "MutedBrush", "LineBrush", "WindowBrush", "SurfaceBrush",
            "ButtonBrush", "InputLineBrush", "HoverBrush", "SelectionBrush", "LabelBrush", "CardLineBrush",
            "NavSelectedBrush", "NavHoverBrush", "HeaderBrush", "HeaderInkBrush", "AlternateBrush",
            "GridLineBrush", "HeroBrush", "MapBrush", "MapDotBrush", "MapRouteBrush", "MapNodeBrush",
            "HeroButtonBrush", "BadgeBrush", "ErrorBrush", "SuccessBrush", "SuccessSoftBrush",
            "AccentSoftBrush", "ChipBrush", "ChipBorderBrush"
        ];
        var palette = dark ? darkPalette : lightPalette;
        for (var i = 0; i < brushKeys.Length; i++)
            Application.Current.Resources[brushKeys[i]] =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i]));
    }

    /// <summary>
    /// Yields null when the current application is not App or when its PortableRoot is null.
    /// </summary>
    private string PortableUpdateRoot() => (Application.Current as App)?.PortableRoot;

    /// <summary>
    /// Returns true only when no other work blocks the update. Closing or disposal returns false
    /// with no notice. An auto-start change or a busy/stopping state sets a notice, shown through
    /// RefreshUpdateControls, before returning false.
    /// </summary>
    private bool CanPreparePortableUpdate()
    {
        if (_closing || _disposed) return false;
        if (_autoStartChanging)
            _updateNotice = AutoStartUpdateWaitMessage;
        else if (_busy || _stopping)
            _updateNotice = "Дождитесь завершения текущего действия перед загрузкой обновления.";
        else
            return true;
        RefreshUpdateControls();
        return false;
    }

    private bool ConfirmPortableUpdateLeave() => ConfirmLeaveProfile();

    private void DeferPortableUpdate()
    {
        // Acts only when no update action is running, the monitor reports ReadyToInstall and no
        // handoff is pending. It saves the available version together with the notice.
        if (_updateAction || _closing || _disposed
            || _updates is not IPortableUpdateMonitor monitor
            || monitor.Observation.Status != UpdateStatus.ReadyToInstall
            || (Application.Current as App)?.PortableUpdateHandoffPending == true)
            return;
        _updateNotice = "Обновление сохранено. Оно установится при следующем запуске, в том числе при автозапуске Windows. Сейчас можно продолжить работу.";
        _readyUpdateNoticeVersion = monitor.Observation.AvailableVersion;
        RefreshUpdateControls();
    }

    private async Task RestartPortableUpdateAsync(IPortableUpdateMonitor monitor)
    {
        if (_updateAction || PortableUpdateRoot() is null) return;
        // Auto-connect is cancelled and awaited first. _updateAction and the ready state are then
        // checked again, because they can change during the awaits. Only after that does the user
        // confirm leaving the profile and the final readiness check run.
        await CancelAndWaitAutoConnectAsync();
        if (_updateAction
            || !await monitor.RestoreReadyAsync(CancellationToken.None)
            || monitor.Observation.Status != UpdateStatus.ReadyToInstall
            || !ConfirmPortableUpdateLeave()
            || !await EnsureReadyToApplyUpdateAsync())
            return;
        await RunQueuedUpdateFlowAsync(true, false);
    }

    private ProxyProtocol ReadProtocol()
    {
        // Throws ArgumentException when nothing is selected or the item's Tag does not parse as a
        // protocol name.
        if (ProtocolInput.SelectedItem is not ComboBoxItem item
            || !Enum.TryParse<ProxyProtocol>(item.Tag?.ToString(), out var protocol))
            throw new ArgumentException("Выберите протокол прокси.");
        return protocol;
    }

    private void ApplyProtocolInputs(ProxyProfile profile)
    {
        // The flag keeps the selection and TLS changes below from reaching the edit handlers.
        // Single throws if zero or several items carry the profile's protocol name.
        _loadingProtocol = true;
        try
        {
            ProtocolInput.SelectedItem = ProtocolInput.Items.Cast<ComboBoxItem>()
                .Single(x => x.Tag?.ToString() == profile.Protocol.ToString());
            ProxyTlsInput.IsChecked = profile.UseTls;
            // Passing false means loading a profile never clears the saved password.
            UpdateProtocolDescription(false);
        }
        finally
        {
            _loadingProtocol = false;
        }
    }

    private void OnProtocolChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns during loading, or before the TLS and label controls exist.
        if (_loadingProtocol || _loadingProfile || ProxyTlsInput is null || UsernameLabel is null) return;
        _loadingProtocol = true;
        try
        {
            var protocol = ReadProtocol();
            // Https forces TLS on and Http forces it off; the SOCKS protocols keep whatever TLS
            // setting is there. Setting IsChecked raises OnProxyTlsChanged, which returns at once
            // while _loadingProtocol is set.
            if (protocol == ProxyProtocol.Https)
                ProxyTlsInput.IsChecked = true;
            else if (protocol == ProxyProtocol.Http)
                ProxyTlsInput.IsChecked = false;
            // Passing true means a user switch to SOCKS4 clears the password and the remember
            // option.
            UpdateProtocolDescription(true);
        }
        finally
        {
            _loadingProtocol = false;
        }
        // Runs after the flag is cleared, so one edit notification is sent per user change.
        OnSettingEdited(sender, e);
    }

    private void OnProxyTlsChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingProtocol || _loadingProfile || ProtocolInput is null || UsernameLabel is null) return;
        _loadingProtocol = true;
        try
        {
            var protocol = ReadProtocol();
            // For the HTTP pair, the TLS box picks the protocol: checking TLS while Http is
            // selected switches the list to Https. SOCKS selections are left alone.
            if (protocol is ProxyProtocol.Https or ProxyProtocol.Http)
            {
                var target = ProxyTlsInput.IsChecked == true ? ProxyProtocol.Https : ProxyProtocol.Http;
                ProtocolInput.SelectedItem = ProtocolInput.Items.Cast<ComboBoxItem>()
                    .Single(x => x.Tag?.ToString() == target.ToString());
            }
            UpdateProtocolDescription(false);
        }
        finally
        {
            _loadingProtocol = false;
        }
        OnSettingEdited(sender, e);
    }

    private void UpdateProtocolDescription(bool clearIncompatiblePassword)
    {
        // SOCKS4 carries only a user ID, so the password field, its reveal controls and the
        // remember option are disabled.
        var socks4 = ReadProtocol() == ProxyProtocol.Socks4;
        UsernameLabel.Text = socks4 ? "User ID SOCKS4 (необязательно)" : "Логин прокси (пусто — без авторизации)";
        PasswordLabel.IsEnabled = !socks4;
        PasswordInput.IsEnabled = !socks4;
        SyncPasswordRevealControls(!socks4);
        RememberPasswordInput.IsEnabled = !socks4;
        if (socks4 && clearIncompatiblePassword)
        {
            PasswordInput.Clear();
            RememberPasswordInput.IsChecked = false;
        }
        // The default branch covers SOCKS5 and any other protocol value.
        ProtocolHelpText.Text = ReadProtocol() switch
        {
            ProxyProtocol.Https => "HTTP CONNECT внутри TLS с проверкой сертификата. Сервер должен поддерживать HTTPS-прокси; автоматической смены протокола нет.",
            ProxyProtocol.Http => "HTTP CONNECT без TLS: сервер и посредники видят логин, пароль и адреса целей. TLS внутри самих сайтов сохраняется.",
            ProxyProtocol.Socks4 => "SOCKS4a: только User ID, без пароля; домены разрешает прокси. TLS можно включить, только если сервер его поддерживает.",
            _ => "SOCKS5 CONNECT: логин и пароль либо оба поля пустые. TLS можно включить, только если сервер его поддерживает. UDP не поддерживается."
        };
    }
}
