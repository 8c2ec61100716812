/*
 * Runs the home page and window-closing behaviour of the main window: the close/tray decision, the
 * saved close preference, the home profile picker, a searchable country picker, client-country
 * lookup, the route map, responsive layout, exit-IP text and unsaved-change tracking. Flags such
 * as _syncingHome, _editingCountry and _loadingPreferences are set while code changes a control,
 * so the matching change handlers return early instead of treating it as user input. The geo
 * lookup stores _clientCountry, which UpdateRouteMap pairs with the current profile's country to
 * place points, badges and a curved route on a 460×220 map.
 */
using ProxySwitcher.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.Versioning;
using System.Collections;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// EnsureProcessLibraryCards runs first so _processLibraryCards is filled. Each card's preset
    /// is then copied into a new LibraryPresetSpec whose last argument is false, and passed with
    /// the shared domain and application sets and the editable flag to UpdatePresetCard.
    /// </summary>
    private void RefreshProcessLibraryCards(HashSet<string> domains, HashSet<string> applications, bool editable)
    {
        EnsureProcessLibraryCards();
        foreach (var card in _processLibraryCards.Values)
        {
            var preset = new LibraryPresetSpec(card.Preset.Id, card.Preset.Name, card.Preset.Domains, card.Preset.Executables, false);
            UpdatePresetCard(preset, card.Card, card.Status, card.GuardCheck, card.Button, domains, applications, editable);
        }
    }

    /// <summary>
    /// Returns true only when the window should really close. The choice is taken from the first
    /// source that applies: the stored AlwaysClose or AlwaysMinimize behaviour, then the
    /// _isolatedCloseChoice callback, then Close whenever _isolatedStop is set, and only otherwise
    /// the dialog. Cancel and every minimize outcome return false.
    /// </summary>
    private bool HandleWindowCloseChoice()
    {
        // Read once, before the dialog, so the dialog and the later minimize check both use the
        // same tray state.
        var trayVisible = _trayIcon?.Visible == true;
        WindowCloseChoice choice;
        if (_closeBehavior == WindowCloseBehavior.AlwaysClose)
            choice = WindowCloseChoice.Close;
        else if (_closeBehavior == WindowCloseBehavior.AlwaysMinimize)
            choice = WindowCloseChoice.MinimizeOnce;
        else if (_isolatedCloseChoice is not null)
            choice = _isolatedCloseChoice();
        else if (_isolatedStop is not null)
            choice = WindowCloseChoice.Close;
        else
        {
            // While the dialog is open, _closeChoicePending and _closeChoiceDialog let
            // RequestExitFromTray answer it instead of starting a second Close. The finally clears
            // both even if ShowDialog throws.
            _closeChoicePending = true;
            try
            {
                _closeChoiceDialog = new CloseChoiceDialog(trayVisible) { Owner = this };
                _closeChoiceDialog.ShowDialog();
                choice = _closeChoiceDialog.Choice;
            }
            finally
            {
                _closeChoiceDialog = null;
                _closeChoicePending = false;
            }
        }
        if (choice == WindowCloseChoice.Cancel)
            return false;
        if (choice == WindowCloseChoice.Close)
            return true;

        // Any minimize choice needs a visible tray icon. Without one, the window stays open and
        // the status text explains why.
        if (!trayVisible)
        {
            StatusText.Text = "Трей недоступен. Окно оставлено открытым; выберите закрытие приложения или попробуйте позже.";
            return false;
        }
        // AlwaysMinimize is persisted first. If saving fails, the window neither closes nor hides.
        if (choice == WindowCloseChoice.AlwaysMinimize && !TrySetCloseBehavior(WindowCloseBehavior.AlwaysMinimize))
            return false;

        // The window is hidden to the tray, but false is still returned, so the close does not
        // happen.
        OnHideToTray(this, new RoutedEventArgs());
        return false;
    }

    /// <summary>
    /// The window is restored from the tray and _explicitExit is set before closing. If the close
    /// dialog is already showing, choosing Close ends its ShowDialog so HandleWindowCloseChoice
    /// returns true, rather than calling Close re-entrantly.
    /// </summary>
    private void RequestExitFromTray()
    {
        if (_closing || _disposed)
            return;
        ShowFromTray();
        _explicitExit = true;
        if (_closeChoicePending)
            _closeChoiceDialog?.Choose(WindowCloseChoice.Close);
        else
            Close();
    }

    private void OnCloseBehaviorChanged(object sender, SelectionChangedEventArgs e)
    {
        // _loadingPreferences marks index changes made by code. Indexes 0..2 map onto
        // WindowCloseBehavior by position.
        if (_loadingPreferences || CloseBehaviorInput is null || CloseBehaviorInput.SelectedIndex is < 0 or > 2)
            return;
        TrySetCloseBehavior((WindowCloseBehavior)CloseBehaviorInput.SelectedIndex);
    }

    /// <summary>
    /// The preference is written only outside a layout check, and only when not isolated or when
    /// _preferences already exists. _preferences is created lazily with a null argument.
    /// </summary>
    private bool TrySetCloseBehavior(WindowCloseBehavior value)
    {
        var previous = _closeBehavior;
        try
        {
            if (!_layoutCheck && (_isolatedStop is null || _preferences is not null))
                (_preferences ??= new(null)).SaveCloseBehavior(value);
            // Assigned only after the save succeeds, so a failed write leaves the previous
            // behaviour in force.
            _closeBehavior = value;
            // The index change is bracketed by _loadingPreferences so OnCloseBehaviorChanged
            // ignores it and does not save again.
            _loadingPreferences = true;
            CloseBehaviorInput.SelectedIndex = (int)value;
            _loadingPreferences = false;
            return true;
        }
        catch (Exception exception)
        {
            // On failure the combo box is put back to the previous value under the same guard. The
            // method returns false so callers such as HandleWindowCloseChoice abort.
            _loadingPreferences = true;
            CloseBehaviorInput.SelectedIndex = (int)previous;
            _loadingPreferences = false;
            Diagnostics?.Exception("ui.save_tray_preference", exception);
            StatusText.Text = "Не удалось сохранить поведение окна. Настройка не изменена; проверьте доступ к папке профиля Windows.";
            return false;
        }
    }

    private static ImageSource? CountryFlag(CountryInfo? country)
    {
        if (country is null)
            return null;
        var assemblyName = typeof(App).Assembly.GetName().Name;
        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/" + assemblyName + ";component/" + country.FlagAssetPath, UriKind.Absolute));
    }

    /// <summary>
    /// Rebuilds the home picker items under _syncingHome so setting ItemsSource and SelectedItem
    /// does not trigger OnHomeProfileSelected. A profile with an unknown country code gets
    /// placeholder text and a null flag. If no item has the selected id, SelectedItem becomes null.
    /// </summary>
    private void SyncHomeProfiles(IReadOnlyList<ProxyProfile> profiles, Guid selected)
    {
        _syncingHome = true;
        try
        {
            var items = profiles.Select(profile =>
            {
                var country = CountryCatalog.Find(profile.CountryCode);
                return new ProfileChoice(profile.Id, profile.Name, country?.RussianName ?? "Страна не указана", CountryFlag(country));
            }).ToArray();
            HomeProfileInput.ItemsSource = items;
            HomeProfileInput.SelectedItem = items.FirstOrDefault(x => x.Id == selected);
        }
        finally { _syncingHome = false; }
    }

    /// <summary>
    /// Ignores programmatic changes and reselection of the current profile. Otherwise it forwards
    /// the choice to ProfileInput, then rebuilds the home list and selects the id held in _profile
    /// after that assignment, or Guid.Empty when there is none.
    /// </summary>
    private void OnHomeProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHome || _loadingProfile || HomeProfileInput.SelectedItem is not ProfileChoice selected || selected.Id == _profile?.Id) return;
        var profiles = ProfileInput.ItemsSource!.Cast<ProxyProfile>().ToList();
        ProfileInput.SelectedItem = profiles.FirstOrDefault(x => x.Id == selected.Id);
        SyncHomeProfiles(ProfileInput.ItemsSource!.Cast<ProxyProfile>().ToList(), _profile?.Id ?? Guid.Empty);
    }

    private void InitializeCountryPicker()
    {
        // A ListCollectionView is used so typing can filter the list without replacing
        // ItemsSource.
        _countriesView = new ListCollectionView(CountryCatalog.All.ToList());
        CountryInput.ItemsSource = _countriesView;
        // AddHandler hooks TextChanged from the editable ComboBox's inner text box, because that
        // routed event bubbles up to the ComboBox.
        CountryInput.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnCountrySearchChanged));
    }

    /// <summary>
    /// The filter is cleared first so the found country is in the view and can be selected. An
    /// empty or unknown code leaves no selection and empty text. _editingCountry keeps the search
    /// and selection handlers quiet.
    /// </summary>
    private void ApplyCountryInput(string? countryCode)
    {
        _editingCountry = true;
        try
        {
            _countriesView!.Filter = null;
            CountryInput.SelectedItem = CountryCatalog.Find(countryCode);
            CountryInput.Text = CountryCatalog.Find(countryCode)?.RussianName ?? "";
        }
        finally { _editingCountry = false; }
    }

    private void OnCountrySearchChanged(object sender, TextChangedEventArgs e)
    {
        if (_editingCountry || _loadingProfile || _countriesView is null) return;
        // The text is preferably taken from the inner TextBox that raised the event.
        var text = e.OriginalSource is System.Windows.Controls.TextBox textBox ? textBox.Text : CountryInput.Text;
        _editingCountry = true;
        try
        {
            // Matching is a case-insensitive substring check on the Russian name, English name or
            // code. An empty query matches every country, because Contains with an empty string is
            // true.
            var query = text.Trim();
            // Selection is cleared before and after filtering, and the typed text is written back,
            // so a selected item does not replace what the user is typing.
            CountryInput.SelectedItem = null;
            _countriesView.Filter = item => item is CountryInfo country
                && (country.RussianName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || country.EnglishName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || country.Code.Contains(query, StringComparison.OrdinalIgnoreCase));
            CountryInput.SelectedItem = null;
            CountryInput.Text = text;
            // The drop-down opens only while the picker has keyboard focus.
            CountryInput.IsDropDownOpen = CountryInput.IsKeyboardFocusWithin;
        }
        finally { _editingCountry = false; }
        // Called after _editingCountry is reset, so the edit is always recorded as a pending
        // change.
        OnSettingEdited(sender, e);
    }

    private void OnCountrySelected(object sender, SelectionChangedEventArgs e)
    {
        if (_editingCountry || _loadingProfile) return;
        if (CountryInput.SelectedItem is CountryInfo country)
            CommitCountryDisplay(country);
        OnSettingEdited(sender, e);
    }

    /// <summary>
    /// The name is written both to ComboBox.Text and directly to the template part
    /// PART_EditableTextBox, when the template has one, so both show the full Russian name.
    /// </summary>
    private void CommitCountryDisplay(CountryInfo country)
    {
        _editingCountry = true;
        try
        {
            CountryInput.Text = country.RussianName;
            if (CountryInput.Template.FindName("PART_EditableTextBox", CountryInput) is System.Windows.Controls.TextBox textBox)
                textBox.Text = country.RussianName;
        }
        finally { _editingCountry = false; }
    }

    /// <summary>
    /// Returns "" for an empty field. Otherwise the trimmed text must equal, ignoring case, a
    /// Russian name, English name or code. For example, "de" matches a country whose Code is "DE"
    /// and returns that stored Code. Text that matches nothing throws UserVisibleException.
    /// </summary>
    private string ReadCountryCode()
    {
        var text = CountryInput.Text.Trim();
        if (text.Length == 0)
            return "";
        return CountryCatalog.All.FirstOrDefault(x =>
            x.RussianName.Equals(text, StringComparison.OrdinalIgnoreCase)
            || x.EnglishName.Equals(text, StringComparison.OrdinalIgnoreCase)
            || x.Code.Equals(text, StringComparison.OrdinalIgnoreCase))?.Code
            ?? throw new UserVisibleException("Выберите страну из списка или очистите поле.");
    }

    /// <summary>
    /// The automatic lookup runs at most once per window. It is skipped during a layout check, in
    /// isolated mode, or while portable activation is pending. The flag is set before awaiting, so
    /// a repeated event does not start a second lookup.
    /// </summary>
    private async void OnInitialGeoLookup(object sender, RoutedEventArgs e)
    {
        if (_geoStartupRequested || _layoutCheck || _isolatedStop is not null
            || (Application.Current as App)?.PortableActivationPending == true)
            return;
        _geoStartupRequested = true;
        await RefreshClientCountryAsync();
    }

    private async void OnRefreshGeo(object sender, RoutedEventArgs e) => await RefreshClientCountryAsync();

    private Task RefreshClientCountryAsync()
        => RefreshClientCountryCoreAsync();

    /// <summary>
    /// _geoInProgress stops overlapping lookups, and the refresh button stays disabled for the
    /// duration. Cancellation is swallowed, and other exceptions propagate to the async void
    /// handlers. After the await, a closing or disposed window is left untouched. The finally
    /// re-enables the button only when not closing and skips it once disposed.
    /// </summary>
    private async Task RefreshClientCountryCoreAsync()
    {
        if (_geoInProgress || _closing || _disposed || _layoutCheck || _isolatedStop is not null)
            return;
        _geoInProgress = true;
        RefreshGeoButton.IsEnabled = false;
        ClientGeoText.Text = "Определяем страну клиента…";
        try
        {
            using var lookup = new GeoCountryService();
            _clientCountry = await lookup.GetClientCountryAsync(_geoCancellation.Token);
            if (_disposed || _closing)
                return;
            ClientGeoText.Text = _clientCountry is null
                ? "Страна клиента не определена."
                : "Клиент: " + _clientCountry.RussianName;
            UpdateRouteMap();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _geoInProgress = false;
            if (!_disposed)
                RefreshGeoButton.IsEnabled = !_closing;
        }
    }

    /// <summary>
    /// Equirectangular projection onto a 460×220 canvas. Longitude 0 and latitude 0 give (230,
    /// 110), while longitude -180 and latitude 90 give (0, 0). Missing, non-finite or out-of-range
    /// coordinates return null.
    /// </summary>
    private static Point? MapCoordinate(CountryInfo? country)
    {
        if (country?.Latitude is not { } latitude || country.Longitude is not { } longitude
            || !double.IsFinite(latitude) || !double.IsFinite(longitude)
            || latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            return null;
        return new Point((longitude + 180) / 360 * 460, (90 - latitude) / 180 * 220);
    }

    private void UpdateHomeLayout()
    {
        if (HeroCard is null) return;
        // Before the first layout ActualWidth and ActualHeight are 0, so the requested Width and
        // Height are used instead.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        // Below 620 px high the page tightens padding and hides the subtitle. Below 860 px wide
        // the two-column grids collapse their gap and right columns to zero width and stack the
        // second card in row 1.
        var compactHeight = height < 620;
        var compactWidth = width < 860;

        HomeSubtitle.Visibility = compactHeight ? Visibility.Collapsed : Visibility.Visible;
        HomeHeading.Margin = compactHeight ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 0, 3);
        HeroCard.Padding = compactHeight ? new Thickness(16, 12, 16, 12) : new Thickness(22, 18, 22, 18);
        HeroCard.Margin = new Thickness(0, 0, 0, compactHeight ? 10 : 14);
        HeroGrid.MinHeight = compactHeight ? 124 : 210;
        if (HeroGrid.ColumnDefinitions.Count >= 2)
            HeroGrid.ColumnDefinitions[1].Width = new GridLength(compactWidth ? 214 : 244);
        MapView.Height = compactHeight ? 116 : 186;
        HomeChoiceCard.Padding = compactHeight ? new Thickness(14, 12, 14, 12) : new Thickness(18, 16, 18, 16);
        RoutingModeCard.Padding = compactHeight ? new Thickness(14, 12, 14, 12) : new Thickness(18, 16, 18, 16);
        ExitIpCard.Padding = compactHeight ? new Thickness(14, 10, 14, 10) : new Thickness(18, 14, 18, 14);
        ExitIpCard.Margin = new Thickness(0, compactHeight ? 10 : 14, 0, 0);
        RouteMapText.Margin = new Thickness(2, 4, 2, 0);
        if (HomeBentoGrid is not null)
        {
            if (compactWidth)
            {
                HomeBentoColGap.Width = new GridLength(0);
                HomeBentoColRight.Width = new GridLength(0);
                Grid.SetRow(HomeChoiceCard, 0);
                Grid.SetColumn(HomeChoiceCard, 0);
                Grid.SetRow(RoutingModeCard, 1);
                Grid.SetColumn(RoutingModeCard, 0);
                RoutingModeCard.Margin = new Thickness(0, compactHeight ? 10 : 12, 0, 0);
            }
            else
            {
                HomeBentoColGap.Width = new GridLength(14);
                HomeBentoColRight.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(HomeChoiceCard, 0);
                Grid.SetColumn(HomeChoiceCard, 0);
                Grid.SetRow(RoutingModeCard, 0);
                Grid.SetColumn(RoutingModeCard, 2);
                RoutingModeCard.Margin = new Thickness(0);
            }
        }
        if (SystemBottomBentoGrid is not null)
        {
            if (compactWidth)
            {
                SystemBentoColGap.Width = new GridLength(0);
                SystemBentoColRight.Width = new GridLength(0);
                Grid.SetRow(SystemWindowCard, 0);
                Grid.SetColumn(SystemWindowCard, 0);
                Grid.SetRow(SystemAppearanceCard, 1);
                Grid.SetColumn(SystemAppearanceCard, 0);
                SystemAppearanceCard.Margin = new Thickness(0, 12, 0, 0);
            }
            else
            {
                SystemBentoColGap.Width = new GridLength(14);
                SystemBentoColRight.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(SystemWindowCard, 0);
                Grid.SetColumn(SystemWindowCard, 0);
                Grid.SetRow(SystemAppearanceCard, 0);
                Grid.SetColumn(SystemAppearanceCard, 2);
                SystemAppearanceCard.Margin = new Thickness(0);
            }
        }
        if (TrafficChartCard is not null)
        {
            TrafficChartCard.Padding = compactHeight
                ? new Thickness(12, 8, 12, 8)
                : new Thickness(16, 12, 16, 12);
            // The chart's second row is resized only when the canvas sits directly in a Grid with
            // at least two rows.
            if (TrafficChartCanvas?.Parent is Grid chartGrid && chartGrid.RowDefinitions.Count >= 2)
                chartGrid.RowDefinitions[1].Height = new GridLength(compactHeight ? 52 : 86);
        }
    }

    /// <summary>
    /// The dot matrix is rebuilt first. Every marker, badge and path is then shown only when its
    /// coordinate exists.
    /// </summary>
    private void UpdateRouteMap()
    {
        if (RouteMapPath is null) return;
        BuildWorldMapDotMatrix();
        var proxyCountry = CountryCatalog.Find(_profile?.CountryCode);
        var clientPoint = MapCoordinate(_clientCountry);
        var proxyPoint = MapCoordinate(proxyCountry);
        ClientMapPoint.Visibility = clientPoint is not null ? Visibility.Visible : Visibility.Collapsed;
        ClientMapHalo.Visibility = clientPoint is not null ? Visibility.Visible : Visibility.Collapsed;
        ClientMapBadge.Visibility = clientPoint is not null && _clientCountry is not null ? Visibility.Visible : Visibility.Collapsed;
        ProxyMapPoint.Visibility = proxyPoint is not null ? Visibility.Visible : Visibility.Collapsed;
        ProxyMapBadge.Visibility = proxyPoint is not null && proxyCountry is not null ? Visibility.Visible : Visibility.Collapsed;
        if (clientPoint is { } client)
        {
            // The offsets of 6 and 11 shift the point and halo so they sit around the coordinate.
            Canvas.SetLeft(ClientMapPoint, client.X - 6);
            Canvas.SetTop(ClientMapPoint, client.Y - 6);
            Canvas.SetLeft(ClientMapHalo, client.X - 11);
            Canvas.SetTop(ClientMapHalo, client.Y - 11);
            if (_clientCountry is not null)
            {
                ClientMapBadgeText.Text = _clientCountry.RussianName;
                // Badge X is clamped to the range 4..380. A badge goes above its point when Y >
                // 180 and below it otherwise.
                Canvas.SetLeft(ClientMapBadge, Math.Clamp(client.X - 24, 4, 380));
                Canvas.SetTop(ClientMapBadge, client.Y > 180 ? client.Y - 26 : client.Y + 9);
            }
        }
        if (proxyPoint is { } proxy)
        {
            Canvas.SetLeft(ProxyMapPoint, proxy.X - 6);
            Canvas.SetTop(ProxyMapPoint, proxy.Y - 6);
            if (proxyCountry is not null)
            {
                ProxyMapBadgeText.Text = proxyCountry.RussianName;
                // When the proxy point is within 55 px horizontally and 28 px vertically of the
                // client point, its badge is forced above, but no higher than 4, to reduce overlap
                // with the client badge.
                var proxyBadgeTop = clientPoint is { } clientPosition
                    && Math.Abs(clientPosition.X - proxy.X) < 55
                    && Math.Abs(clientPosition.Y - proxy.Y) < 28
                    ? Math.Max(4, proxy.Y - 26)
                    : proxy.Y > 180 ? proxy.Y - 26 : proxy.Y + 9;
                Canvas.SetLeft(ProxyMapBadge, Math.Clamp(proxy.X - 24, 4, 380));
                Canvas.SetTop(ProxyMapBadge, proxyBadgeTop);
            }
        }
        var canDraw = clientPoint is not null && proxyPoint is not null;
        RouteMapPath.Visibility = canDraw ? Visibility.Visible : Visibility.Collapsed;
        RouteMapGlowPath.Visibility = canDraw ? Visibility.Visible : Visibility.Collapsed;
        // Old geometry and stored route points are cleared first, so a route that can no longer be
        // drawn leaves nothing stale behind.
        RouteMapPath.Data = null;
        RouteMapGlowPath.Data = null;
        _routeStartPoint = null;
        _routeControlPoint = null;
        _routeEndPoint = null;
        if (clientPoint is { } clientRoute && proxyPoint is { } proxyRoute)
        {
            var distance = Math.Abs(proxyRoute.X - clientRoute.X);
            // The control point sits at the mid X and rises above the higher endpoint by min(56,
            // distance/3 + 14), with a floor of 6. For client (100, 80) and proxy (250, 60), the
            // distance is 150 and the lift is min(56, 64) = 56, giving a control point of (175,
            // 6).
            var controlPoint = new Point((clientRoute.X + proxyRoute.X) / 2,
                Math.Max(6, Math.Min(clientRoute.Y, proxyRoute.Y) - Math.Min(56, distance / 3 + 14)));
            var geometry = new PathGeometry([
                new PathFigure(clientRoute, [new QuadraticBezierSegment(controlPoint, proxyRoute, true)], false)
            ]);
            // The frozen geometry is shared by both paths. The three stored points are kept for
            // later use outside this method.
            geometry.Freeze();
            RouteMapPath.Data = geometry;
            RouteMapGlowPath.Data = geometry;
            _routeStartPoint = clientRoute;
            _routeControlPoint = controlPoint;
            _routeEndPoint = proxyRoute;
        }
        // The route text names both countries only when both points exist. Otherwise it says
        // whether the client country is unknown, its coordinates are missing, or the proxy side is
        // missing.
        RouteMapText.Text = clientPoint is not null && proxyPoint is not null
            ? "Маршрут: " + _clientCountry!.RussianName + " → " + proxyCountry!.RussianName
            : clientPoint is null
                ? _clientCountry is null ? "Страна клиента не определена: маршрут на схеме не показан." : "Координаты страны клиента недоступны: маршрут на схеме не показан."
                : "Страна прокси не указана или координаты недоступны: маршрут на схеме не показан.";
        SyncHeroAnimationLoop();
    }

    private void OnExitIpChanged()
    {
        if (_disposed || Dispatcher.HasShutdownStarted)
            return;
        // Work is posted to the window's dispatcher so RefreshExitIp runs on the UI thread.
        // _disposed is checked again because the window may be disposed before the queued action
        // runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_disposed)
                RefreshExitIp();
        }));
    }

    private void RefreshExitIp()
    {
        // Without a session the display falls back to NotDetermined.
        ShowExitIp(_session?.ExitIp ?? new ProxyExitIpObservation(ProxyExitIpStatus.NotDetermined, null));
    }

    private void ShowExitIp(ProxyExitIpObservation observation)
    {
        if (ExitIpText is null)
            return;
        // A Determined status with a null address falls through to "не определён".
        var value = observation.Status switch
        {
            ProxyExitIpStatus.Determining => "определяем…",
            ProxyExitIpStatus.Determined when observation.Address is not null => observation.Address,
            ProxyExitIpStatus.Failed => "не удалось определить",
            _ => "не определён"
        };
        ExitIpText.Text = "Ваш новый IP: " + value;
    }

    private void OnSettingEdited(object sender, RoutedEventArgs e)
    {
        // The && binds tighter than ||, so edits are ignored while loading a profile, during a
        // layout check, or in isolated mode with no profile list.
        if (_loadingProfile || _layoutCheck || _isolatedStop is not null && _profiles is null) return;
        _dirty = true;
        ProfileSaveText.Text = "Есть несохранённые изменения. Они применятся при следующем подключении после сохранения.";
    }
    /// <summary>
    /// True only when no busy, closing, stopping or portable-restart flag is set and the session is
    /// not running. A null session counts as not running.
    /// </summary>
    private bool CanEditProfile() => !_busy && !_closing && !_stopping && !_portableRestarting && _session?.IsRunning != true;
}
