/*
 * Drives the home-page hero animation and the Library tab of the main window. A timer tick
 * advances a shared phase value. From it the tick poses the orbit ring and glow, moves a pulse dot
 * along a quadratic Bézier route and grows two radar rings at the route's end. It stops its own
 * timer once the window is closed, hidden or off the home tab, and ApplyStaticHeroPose gives the
 * resting pose. RefreshLibrary parses the domain and application text boxes and paints each preset
 * card from that parse. ToggleLibraryPreset edits those text boxes and the Telegram draft, then
 * tries TryPersistLibraryAutoSave so the edit is stored at once, or kept as a draft if saving
 * fails.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using ProxySwitcher.Core;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// Sets the still pose used when the animation is not running: the rings are brighter while a
    /// session runs, the rotation and scale are reset, and the route dot and radar rings are
    /// hidden. Each element is null-checked, so this can run before the named elements are
    /// assigned.
    /// </summary>
    private void ApplyStaticHeroPose()
    {
        var connected = _session?.IsRunning ?? false;
        if (HeroOrbitRing is not null)
        {
            HeroOrbitRing.Opacity = connected ? 0.55 : 0.24;
            HeroOrbitRotate.Angle = 0;
        }
        if (HeroGlowRing is not null)
        {
            HeroGlowRing.Opacity = connected ? 0.2 : 0.07;
            HeroGlowScale.ScaleX = HeroGlowScale.ScaleY = 1;
        }
        if (RoutePulseDot is not null) RoutePulseDot.Visibility = Visibility.Collapsed;
        if (ProxyRadarRing1 is not null) ProxyRadarRing1.Visibility = Visibility.Collapsed;
        if (ProxyRadarRing2 is not null) ProxyRadarRing2.Visibility = Visibility.Collapsed;
    }

    private void OnHeroAnimationTick(object? sender, EventArgs e)
    {
        // The timer is stopped rather than the tick being skipped, so no further ticks arrive
        // until something starts the timer again.
        if (_disposed || _closing || !IsVisible || MainTabs?.SelectedItem != HomePage)
        {
            _heroAnimTimer.Stop();
            return;
        }

        var connected = _session?.IsRunning ?? false;
        // The phase advances by 0.028 per tick and is not wrapped: no wrap point is a whole period
        // of every animation below, and a double keeps Sin and modulo precise for years of ticks.
        _heroPhase += 0.028;

        // Busy without a connection gives a fast spin of 210 degrees per phase unit, about 5.9
        // degrees per tick. The glow scale then pulses between 0.95 and 1.05 and its opacity
        // between 0.08 and 0.24. Busy while connected takes the connected branch. When neither
        // holds, the ring and glow keep whatever pose they last had.
        if (_busy && !connected)
        {
            HeroOrbitRing.Opacity = 0.85;
            HeroOrbitRotate.Angle = (_heroPhase * 210.0) % 360;
            var pulse = 1 + 0.05 * Math.Sin(_heroPhase * 7);
            HeroGlowScale.ScaleX = HeroGlowScale.ScaleY = pulse;
            HeroGlowRing.Opacity = 0.16 + 0.08 * Math.Sin(_heroPhase * 7);
        }
        else if (connected)
        {
            // Connected gives a slow spin of 42 degrees per phase unit, about 1.18 degrees per
            // tick. The glow breathes between scale 0.94 and 1.06 and opacity 0.09 to 0.27.
            HeroOrbitRing.Opacity = 0.52;
            HeroOrbitRotate.Angle = (_heroPhase * 42.0) % 360;
            var breathe = 1 + 0.06 * Math.Sin(_heroPhase * 3.4);
            HeroGlowScale.ScaleX = HeroGlowScale.ScaleY = breathe;
            HeroGlowRing.Opacity = 0.18 + 0.09 * Math.Sin(_heroPhase * 3.4);
        }

        // The route needs all three points and a visible path. Otherwise the dot and radar rings
        // are hidden and the method returns before touching the path's dash offset.
        if (_routeStartPoint is not { } start ||
            _routeControlPoint is not { } control ||
            _routeEndPoint is not { } end ||
            RouteMapPath.Visibility != Visibility.Visible)
        {
            RoutePulseDot.Visibility = Visibility.Collapsed;
            ProxyRadarRing1.Visibility = Visibility.Collapsed;
            ProxyRadarRing2.Visibility = Visibility.Collapsed;
            return;
        }

        // Shifts the dash pattern by 18 units per phase unit, so the dashes appear to flow along
        // the route.
        RouteMapPath.StrokeDashOffset = -(_heroPhase * 18.0);
        var pulseSpeed = _busy && !connected ? 1.35 : 0.85;
        // linear is the curve parameter in [0, 1). At speed 0.85 one trip takes 1 / (0.85 × 0.028)
        // ≈ 42 ticks; while busy and not connected, speed 1.35 makes it about 26.5 ticks.
        var linear = (_heroPhase * pulseSpeed) % 1.0;
        var inverse = 1 - linear;
        // Quadratic Bézier (1−t)²·start + 2(1−t)t·control + t²·end. At t = 0.5 the point is
        // 0.25·start + 0.5·control + 0.25·end.
        var x = inverse * inverse * start.X + 2 * inverse * linear * control.X + linear * linear * end.X;
        var y = inverse * inverse * start.Y + 2 * inverse * linear * control.Y + linear * linear * end.Y;
        RoutePulseDot.Visibility = Visibility.Visible;
        // The 4.5 offsets treat the curve point as the dot's centre rather than its top-left
        // corner.
        Canvas.SetLeft(RoutePulseDot, x - 4.5);
        Canvas.SetTop(RoutePulseDot, y - 4.5);
        // Fades in and out over each trip: opacity is 0.15 at both ends and sin(π/2)·0.85 + 0.15 =
        // 1.0 at the midpoint.
        RoutePulseDot.Opacity = Math.Sin(linear * Math.PI) * 0.85 + 0.15;

        // Both rings share one cycle of 1 / (0.75 × 0.028) ≈ 47.6 ticks. The second is offset by
        // half a cycle, so one ring is always expanding while the other restarts.
        AnimateRadarRing(ProxyRadarRing1, ProxyRadarScale1, end, (_heroPhase * 0.75) % 1.0);
        AnimateRadarRing(ProxyRadarRing2, ProxyRadarScale2, end, (_heroPhase * 0.75 + 0.5) % 1.0);
    }

    /// <summary>
    /// Positions the ring 8 units up and left of the route end. The ring grows linearly from scale
    /// 0.75 to 2.9 while its opacity falls from 0.65 to 0. At phase 0.5, for example, the scale is
    /// 1.825 and the opacity 0.325.
    /// </summary>
    private static void AnimateRadarRing(System.Windows.Shapes.Ellipse ring, ScaleTransform scale, Point center, double phase)
    {
        ring.Visibility = Visibility.Visible;
        Canvas.SetLeft(ring, center.X - 8);
        Canvas.SetTop(ring, center.Y - 8);
        var size = 0.75 + phase * 2.15;
        scale.ScaleX = scale.ScaleY = size;
        ring.Opacity = (1 - phase) * 0.65;
    }

    private void OnOpenProxiesFromHome(object sender, RoutedEventArgs e) => ProxiesNav.IsChecked = true;

    private void OnOpenRulesFromHome(object sender, RoutedEventArgs e) => RulesNav.IsChecked = true;

    private void OnOpenLibraryFromHome(object sender, RoutedEventArgs e) => LibraryNav.IsChecked = true;

    /// <summary>
    /// Builds a new list on every call: seven fixed presets that have their own cards, then one
    /// entry per ServicePresets.ProcessApplications item. Only the Telegram preset sets the last
    /// flag, which the code reads as IncludesTelegram.
    /// </summary>
    private IReadOnlyList<LibraryPresetSpec> AllLibraryPresets()
    {
        var result = new List<LibraryPresetSpec>
        {
            new("Instagram", "Instagram", DomainRules.Instagram, [], false),
            new("ChatGptCodex", "ChatGPT + Codex", DomainRules.ChatGptCodex, ServicePresets.ChatGptCodexApplications, false),
            new("Claude", "Claude", DomainRules.Claude, ServicePresets.ClaudeApplications, false),
            new("Gemini", "Google Gemini", DomainRules.Gemini, ServicePresets.GeminiApplications, false),
            new("Antigravity", "Google Antigravity", DomainRules.Antigravity, ServicePresets.AntigravityApplications, false),
            new("YouTube", "YouTube", DomainRules.YouTube, [], false),
            new("Telegram", "Telegram", DomainRules.Telegram, [], true)
        };
        foreach (var preset in ServicePresets.ProcessApplications)
            result.Add(new(preset.Id, preset.Name, preset.Domains, preset.Executables, false));
        return result;
    }

    /// <summary>
    /// Returns null for a null or empty id and for an unknown id. Each lookup rebuilds the whole
    /// preset list.
    /// </summary>
    private LibraryPresetSpec? FindLibraryPreset(string id) =>
        string.IsNullOrEmpty(id) ? null : AllLibraryPresets().FirstOrDefault(x => x.Id == id);

    private void RefreshLibrary()
    {
        // Returns early while the Library controls are not yet created.
        if (LibraryRuleProfileInput is null || LibraryCardsPanel is null)
            return;

        // The flag is raised while the selector is repopulated, so handlers that check it can tell
        // these programmatic selection changes apart. The finally block clears it even if an
        // assignment throws. The selection is null when _rule is null or not in the list.
        _syncingLibrary = true;
        try
        {
            LibraryRuleProfileInput.ItemsSource = _allRules;
            LibraryRuleProfileInput.SelectedItem = _allRules.FirstOrDefault(x => x.Id == _rule?.Id);
        }
        finally
        {
            _syncingLibrary = false;
        }

        // The set selector is shown only when more than one rule set exists or there are unsaved
        // edits.
        if (LibrarySelectorCard is not null)
            LibrarySelectorCard.Visibility = _allRules.Count > 1 || _rulesDirty ? Visibility.Visible : Visibility.Collapsed;

        var editable = CanEditProfile() && _rule is not null;
        LibraryEditorPanel.IsEnabled = editable;
        LibraryCardsPanel.IsEnabled = editable;

        if (_rule is null)
            LibraryDraftText.Text = "Выберите набор в разделе «Правила»";
        else if (_rulesDirty)
            LibraryDraftText.Text = "Черновик: нажмите «Сохранить набор»";
        else
            LibraryDraftText.Text = _rule.Id == _profile?.RulesProfileId
                ? "Сохранённый набор · связан с текущим прокси"
                : "Сохранённый набор · не связан с текущим прокси";

        // NormalizeAll throwing ArgumentException marks the text as invalid. The set is then null,
        // and UpdatePresetCard shows every preset needing that kind of item as invalid. Sets
        // compare case-insensitively.
        HashSet<string>? domains;
        try
        {
            domains = DomainRules
                .NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            domains = null;
        }

        HashSet<string>? applications;
        try
        {
            applications = ApplicationRules
                .NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            applications = null;
        }

        // The null-forgiving operator holds because these seven ids are in the fixed part of
        // AllLibraryPresets.
        UpdatePresetCard(FindLibraryPreset("Instagram")!, InstagramLibraryCard, InstagramLibraryStatus, InstagramGuardCheck, InstagramLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("ChatGptCodex")!, ChatGptCodexLibraryCard, ChatGptCodexLibraryStatus, ChatGptCodexGuardCheck, ChatGptCodexLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("Claude")!, ClaudeLibraryCard, ClaudeLibraryStatus, ClaudeGuardCheck, ClaudeLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("Gemini")!, GeminiLibraryCard, GeminiLibraryStatus, GeminiGuardCheck, GeminiLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("Antigravity")!, AntigravityLibraryCard, AntigravityLibraryStatus, AntigravityGuardCheck, AntigravityLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("YouTube")!, YouTubeLibraryCard, YouTubeLibraryStatus, YouTubeGuardCheck, YouTubeLibraryButton, domains, applications, editable);
        UpdatePresetCard(FindLibraryPreset("Telegram")!, TelegramLibraryCard, TelegramLibraryStatus, TelegramGuardCheck, TelegramLibraryButton, domains, applications, editable);
        // Process-based presets get their cards from RefreshProcessLibraryCards. FilterLibrary
        // runs last, after every card has its new state.
        RefreshProcessLibraryCards(domains, applications, editable);
        FilterLibrary();
    }

    /// <summary>
    /// Uses the same counting as UpdatePresetCard, with an enabled Telegram counting as one item.
    /// For example, a preset with 3 domains and 1 executable, of which 2 domains are present, gives
    /// present 2 of required 4 and returns true. It returns false for none or all.
    /// </summary>
    private bool HasPartialPresetItems(
        LibraryPresetSpec spec,
        HashSet<string> domains,
        HashSet<string> applications)
    {
        var domainsPresent = spec.Domains.Count(domains.Contains);
        var applicationsPresent = spec.Executables.Count(applications.Contains);
        var telegramPresent = spec.IncludesTelegram && _telegramEnabled ? 1 : 0;
        var required = spec.Domains.Count + spec.Executables.Count + (spec.IncludesTelegram ? 1 : 0);
        var present = domainsPresent + applicationsPresent + telegramPresent;
        return present > 0 && present < required;
    }

    private void UpdatePresetCard(
        LibraryPresetSpec spec,
        Border cardBorder,
        TextBlock status,
        CheckBox guardCheck,
        Button button,
        HashSet<string>? domains,
        HashSet<string>? applications,
        bool editable)
    {
        // The card is invalid only when the preset needs a kind of item whose text failed to
        // parse. A preset without domains ignores invalid domain text.
        var valid = (spec.Domains.Count == 0 || domains is not null) &&
                    (spec.Executables.Count == 0 || applications is not null);
        var domainsPresent = domains is null ? 0 : spec.Domains.Count(domains.Contains);
        var applicationsPresent = applications is null ? 0 : spec.Executables.Count(applications.Contains);
        var telegramPresent = spec.IncludesTelegram && _telegramEnabled ? 1 : 0;
        var required = spec.Domains.Count + spec.Executables.Count + (spec.IncludesTelegram ? 1 : 0);
        var present = domainsPresent + applicationsPresent + telegramPresent;
        var guarded = _guardedPresetsDraft.Contains(spec.Id);

        // Raised while the guard check box is set, so its change handler can ignore this
        // programmatic update.
        _syncingGuardChecks = true;
        try
        {
            guardCheck.IsChecked = guarded;
            guardCheck.IsEnabled = editable && valid;
            AutomationProperties.SetName(guardCheck, $"Блокировать {spec.DisplayName} без прокси");
        }
        finally
        {
            _syncingGuardChecks = false;
        }

        // The tooltip lists Telegram, then processes, then domains, then guard state, joined by ";
        // ". For example: "Процессы: 1/2; Домены: 3/5".
        var details = new List<string>();
        if (spec.IncludesTelegram)
            details.Add($"Telegram: {(_telegramEnabled ? "вкл" : "выкл")}");
        if (spec.Executables.Count > 0)
            details.Add($"Процессы: {applicationsPresent}/{spec.Executables.Count}");
        if (spec.Domains.Count > 0)
            details.Add($"Домены: {domainsPresent}/{spec.Domains.Count}");
        if (guarded)
            details.Add("Защита без прокси: вкл");
        status.ToolTip = string.Join("; ", details);

        // The states are tested in order: invalid, complete, absent, partial. A preset needing
        // nothing has present == required == 0 and lands in the complete branch.
        if (!valid)
        {
            cardBorder.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
            cardBorder.BorderThickness = new Thickness(1);
            status.Text = "Проверьте правила";
            status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            button.Content = "Добавить";
            // Looking up the implicit Button style resets any AccentButton style a previous
            // refresh gave this reused button.
            button.Style = (Style)FindResource(typeof(Button));
            button.IsEnabled = false;
            AutomationProperties.SetName(button, $"Добавить {spec.DisplayName} в набор правил");
        }
        else if (present == required)
        {
            cardBorder.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            cardBorder.BorderThickness = new Thickness(1.5);
            status.Text = "Добавлено";
            status.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            button.Content = "Убрать";
            button.Style = (Style)FindResource(typeof(Button));
            button.IsEnabled = editable;
            AutomationProperties.SetName(button, $"Убрать {spec.DisplayName} из набора правил");
        }
        else if (present == 0)
        {
            cardBorder.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
            cardBorder.BorderThickness = new Thickness(1);
            status.Text = "Не добавлено";
            status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            button.Content = "Добавить";
            button.Style = (Style)FindResource(typeof(Button));
            button.IsEnabled = editable;
            AutomationProperties.SetName(button, $"Добавить {spec.DisplayName} в набор правил");
        }
        else
        {
            cardBorder.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            cardBorder.BorderThickness = new Thickness(1);
            // Shows the counts, for example "Частично · 2/4". The accent-styled button then adds
            // only the missing items.
            status.Text = $"Частично · {present}/{required}";
            status.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            button.Content = "Дополнить";
            button.Style = (Style)FindResource("AccentButton");
            button.IsEnabled = editable;
            AutomationProperties.SetName(button, $"Дополнить {spec.DisplayName} в наборе правил");
        }
    }

    /// <summary>
    /// A null set fails only presets that need that kind of item. A preset with no domains, no
    /// executables and no Telegram is always complete.
    /// </summary>
    private bool IsPresetComplete(LibraryPresetSpec spec, HashSet<string>? domains, HashSet<string>? applications)
    {
        if (spec.IncludesTelegram && !_telegramEnabled) return false;
        if (spec.Domains.Count > 0 && (domains is null || !spec.Domains.All(domains.Contains))) return false;
        if (spec.Executables.Count > 0 && (applications is null || !spec.Executables.All(applications.Contains))) return false;
        return true;
    }

    private bool TryPersistLibraryAutoSave()
    {
        // Returns false without saving when there is no profile store or rule, or when
        // TryReadRuleInputs rejects the inputs. An empty name falls back to the current rule's
        // name.
        if (_profiles is null || _rule is null) return false;
        if (!TryReadRuleInputs(out var settings, allowEmpty: true)) return false;
        var name = RuleNameInput.Text.Trim();
        if (name.Length == 0) name = _rule.Name;

        try
        {
            var saved = _profiles.SaveRules(new RuleProfile
            {
                Id = _rule.Id,
                Name = name,
                Settings = settings
            });
            // Reloads after saving so that _allRules, _rule and _profile all refer to the reloaded
            // objects. The saved object is used only if its id is missing from the reload.
            var fresh = _profiles.Load();
            _allRules = fresh.RuleProfiles;
            _rule = fresh.RuleProfiles.FirstOrDefault(x => x.Id == saved.Id) ?? saved;
            if (_profile is not null)
            {
                var activeProfile = fresh.Profiles.FirstOrDefault(x => x.Id == _profile.Id);
                if (activeProfile is not null)
                    _profile = activeProfile;
            }

            // Restores the previous value rather than clearing it, so a save made while a profile
            // load is in progress keeps that load's flag.
            var wasLoadingProfile = _loadingProfile;
            _loadingProfile = true;
            try
            {
                RuleProfileInput.ItemsSource = fresh.RuleProfiles;
                RuleProfileInput.SelectedItem = _rule;
            }
            finally
            {
                _loadingProfile = wasLoadingProfile;
            }

            // Clears the dirty state before the dependent views refresh, so they show the set as
            // saved.
            _rulesDirty = false;
            RulesSaveText.Text = "Набор правил сохранён автоматически.";
            RefreshAutoConnectControls();
            RefreshRuleVisuals();
            UpdateGlobalStatusIndicators();
            SyncOfflineGuardAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is reported under the "ui.library_autosave" tag and returns false. The
            // caller then reports the change as draft-only.
            ProfileOperationFailed("ui.library_autosave", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns false only when invalid input stops any change. It returns true after an add or a
    /// remove, whether or not the save succeeds. Lines are trimmed here, so lines kept during a
    /// removal are written back trimmed.
    /// </summary>
    private bool ToggleLibraryPreset(LibraryPresetSpec spec)
    {
        var currentLines = DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var currentApplicationLines = ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Invalid domain text aborts only when this preset has domains. Otherwise the parse
        // failure just leaves the set null, and the domain text is not touched. Applications
        // follow the same rule below.
        List<string>? currentDomains = null;
        if (spec.Domains.Count > 0)
        {
            try
            {
                currentDomains = DomainRules.NormalizeAll(currentLines);
            }
            catch (ArgumentException)
            {
                StatusText.Text = "Набор не изменён. Проверьте домены в разделе «Правила»: до 512 доменов в наборе.";
                return false;
            }
        }
        else
        {
            try
            {
                currentDomains = DomainRules.NormalizeAll(currentLines);
            }
            catch (ArgumentException)
            {
                currentDomains = null;
            }
        }

        List<string>? currentApps = null;
        if (spec.Executables.Count > 0)
        {
            try
            {
                currentApps = ApplicationRules.NormalizeAll(currentApplicationLines);
            }
            catch (ArgumentException)
            {
                StatusText.Text = "Набор не изменён. Проверьте приложения в разделе «Правила»: до 64 EXE, без сетевых путей, параметров и масок.";
                return false;
            }
        }
        else
        {
            try
            {
                currentApps = ApplicationRules.NormalizeAll(currentApplicationLines);
            }
            catch (ArgumentException)
            {
                currentApps = null;
            }
        }

        var domainSet = currentDomains is not null
            ? currentDomains.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        var appSet = currentApps is not null
            ? currentApps.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        // A complete preset is removed. An absent or partial one has only its missing items added.
        var fullyPresent = IsPresetComplete(spec, domainSet, appSet);

        if (fullyPresent)
        {
            // Items of every other complete preset are kept. For example, if two complete presets
            // share a domain, removing one leaves that domain in place. Items of partial presets
            // get no such protection.
            var retainedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var retainedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var other in AllLibraryPresets())
            {
                if (other.Id == spec.Id) continue;
                if (!IsPresetComplete(other, domainSet, appSet)) continue;
                foreach (var d in other.Domains) retainedDomains.Add(d);
                foreach (var a in other.Executables) retainedApps.Add(a);
            }

            var removeDomains = spec.Domains.Where(d => !retainedDomains.Contains(d))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removeApps = spec.Executables.Where(a => !retainedApps.Contains(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (removeDomains.Count > 0)
            {
                // Each line is compared in normalized form, so a line written differently but
                // normalizing to a removed item is also dropped. The remaining lines keep their
                // order.
                var filtered = currentLines.Where(line =>
                    !removeDomains.Contains(DomainRules.Normalize(line))).ToArray();
                DomainsInput.Text = string.Join(Environment.NewLine, filtered);
            }

            if (removeApps.Count > 0)
            {
                var filtered = currentApplicationLines.Where(line =>
                    !removeApps.Contains(ApplicationRules.Normalize(line))).ToArray();
                ApplicationsInput.Text = string.Join(Environment.NewLine, filtered);
            }

            if (spec.IncludesTelegram && _telegramEnabled)
                UpdateTelegramDraft(false, _telegramPath);
            // Removing a preset also turns off its offline guard in the draft.
            _guardedPresetsDraft.Remove(spec.Id);

            var persisted = TryPersistLibraryAutoSave();
            StatusText.Text = persisted
                ? $"«{spec.DisplayName}» убрано из набора правил."
                : $"«{spec.DisplayName}» убрано из черновика набора.";
            return true;
        }

        // A trial normalization of the combined lists checks the limits before any text is edited;
        // its result is discarded. A null current list counts as empty, which only happens when
        // the preset does not need that kind of item.
        try
        {
            if (spec.Domains.Count > 0)
                DomainRules.NormalizeAll((currentDomains ?? []).Concat(spec.Domains));
            if (spec.Executables.Count > 0)
                ApplicationRules.NormalizeAll((currentApps ?? []).Concat(spec.Executables));
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Набор не изменён. Проверьте лимиты в разделе «Правила»: до 512 доменов и 64 EXE, без сетевых путей, параметров и масок.";
            return false;
        }

        if (spec.Domains.Count > 0)
        {
            // domainSet is non-null here: a preset with domains whose text failed to parse has
            // already returned. Only absent items are appended, so a partial preset becomes
            // complete without duplicates.
            var missingDomains = spec.Domains.Where(x => !domainSet!.Contains(x)).ToArray();
            if (missingDomains.Length > 0)
                DomainsInput.Text = AppendLines(DomainsInput.Text, missingDomains);
        }

        if (spec.Executables.Count > 0)
        {
            var missingApplications = spec.Executables.Where(x => !appSet!.Contains(x)).ToArray();
            if (missingApplications.Length > 0)
                ApplicationsInput.Text = AppendLines(ApplicationsInput.Text, missingApplications);
        }

        // Telegram is switched on only when the preset includes it and it is off.
        if (spec.IncludesTelegram && !_telegramEnabled)
            UpdateTelegramDraft(true, _telegramPath);

        var saved = TryPersistLibraryAutoSave();
        StatusText.Text = saved
            ? $"«{spec.DisplayName}» добавлено и сохранено в наборе правил."
            : $"«{spec.DisplayName}» добавлено в черновик набора.";
        return true;
    }
}
