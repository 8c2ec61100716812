/*
 * Sets up the main window and drives the proxy session from its buttons. The constructor runs the
 * UI setup and loads profiles, creates the session and hooks its events, starts the connection
 * timer, the tray and power handlers, and then starts auto-connect. Check and connect read the
 * form into AppSettings, point the session at a proxy endpoint, and run the work through
 * RunActionAsync. RunActionAsync and StopSessionAsync share _busy, _stopping, _activeAction and
 * _actionCancellation: a stop cancels the running action, waits for it, and only then stops the
 * session, with stops serialized by _stopGate. The isolatedStop and isolatedConnect delegates
 * replace the session for stop and connect when they are supplied.
 */
using Microsoft.Win32;
using ProxySwitcher.Core;
using MessageBox=System.Windows.MessageBox;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Button=System.Windows.Controls.Button;
using Color=System.Windows.Media.Color;

namespace ProxySwitcher;

public partial class MainWindow:Window
{
 /// <summary>
 /// A true layoutCheck or a non-null isolatedStop selects a reduced mode. ApplyTheme(false) runs
 /// instead of InitializePreferences, and the constructor returns early, so no window sizing,
 /// profiles, session, timer, tray, power hook or auto-connect is set up.
 /// </summary>
 private MainWindow(bool layoutCheck,Func<Task>? isolatedStop=null,Func<AppSettings,string,string,CancellationToken,Task>? isolatedConnect=null)
 {
  _layoutCheck=layoutCheck;
  _isolatedStop=isolatedStop;
  _isolatedConnect=isolatedConnect;
  InitializeComponent();
  InitializeSystem();
  InitializeUpdates();
  InitializeCountryPicker();
  InitializeHeroVisuals();
  // The home layout is recomputed on every resize and once more after the theme is chosen.
  SizeChanged+=(_,_)=>UpdateHomeLayout();
  if(layoutCheck||isolatedStop is not null)ApplyTheme(false);
  else InitializePreferences();
  UpdateHomeLayout();
  // The log text falls back to the "unavailable" message when Diagnostics is null or reports it is
  // not available.
  Title = "ProxySwitcher";LogLocationText.Text=Diagnostics?.IsAvailable==true?"Журналы: " + Path.GetDirectoryName(Diagnostics.CurrentFilePath):"Журнал недоступен: проверьте доступ к папке профиля Windows.";
  if(layoutCheck||isolatedStop is not null)return;
  // Each side is capped at the work area minus 32 but never below its minimum. For example, with
  // Width 1400, MinWidth 900 and a 1366-wide work area, min(1400, max(900, 1334)) gives 1334.
  Width=Math.Min(Width,Math.Max(MinWidth,SystemParameters.WorkArea.Width-32));
  Height=Math.Min(Height,Math.Max(MinHeight,SystemParameters.WorkArea.Height-32));
  LoadProfiles();
  // The geo lookup waits for Loaded, so it runs once the window is shown rather than during
  // construction.
  Loaded+=OnInitialGeoLookup;
  // The broker comes from the running App and is null when Application.Current is not an App.
  _session=new(RuntimePaths.EnginePath,Diagnostics,(System.Windows.Application.Current as App)?.Broker);
  // On each timer tick, traffic is sampled and the connection list refreshed without forcing.
  _session.StatusChanged+=OnSessionStatus;_session.ExitIpChanged+=OnExitIpChanged;_connectionTimer.Tick+=(_,_)=>{SampleTrafficTick();RefreshConnections(false);};_connectionTimer.Start();
  // No tray icon is created while a portable activation is still pending.
  if((System.Windows.Application.Current as App)?.PortableActivationPending is not true)InitializeTray();
  // The flag records that the handler was attached to the static SystemEvents.PowerModeChanged
  // event.
  Microsoft.Win32.SystemEvents.PowerModeChanged+=OnPowerModeChanged;_powerEventsSubscribed=true;Diagnostics?.Write("ui.ready","Главное окно готово.");
  // Auto-connect starts last, after the session, its handlers and the profiles are in place.
  InitializeAutoConnect();BeginAutoConnectOnce();
 }
 /// <summary>
 /// Status may be raised off the UI thread, so it is posted to the dispatcher. _disposed is checked
 /// again inside the callback because disposal can happen in between. Bumping _statusVersion tells
 /// RunActionAsync that a newer status exists.
 /// </summary>
 private void OnSessionStatus(string text){if(_disposed||Dispatcher.HasShutdownStarted)return;Dispatcher.BeginInvoke(()=>{if(_disposed)return;_statusVersion++;StatusText.Text=text;AppendHistory(text);RefreshControls();});}
 /// <summary>
 /// Every editing control follows CanEditProfile. The backup buttons are null-checked before their
 /// state is set.
 /// </summary>
 private void RefreshControls()
 {var edit=CanEditProfile();SettingsPanel.IsEnabled=edit;RulesPanel.IsEnabled=edit;if(ExportBackupButton is not null)ExportBackupButton.IsEnabled=edit;if(ImportBackupButton is not null)ImportBackupButton.IsEnabled=edit;RefreshLibrary();CheckButton.IsEnabled=edit;UpdateDashboard();UpdateGlobalStatusIndicators();RefreshRuleVisuals();HomeProfileInput.IsEnabled=edit;ProxyAllPcInput.IsEnabled=edit;SuppressIpv6DnsInput.IsEnabled=edit;RefreshRoutingMode();RefreshExitIp();RefreshUpdateControls();}
 /// <summary>
 /// ArgumentException covers a bad host, port or protocol; TryReadRuleInputs reports its own rule errors.
 /// Any other failure gets the generic message.
 /// </summary>
 private bool TryReadSettings(out AppSettings settings)
 {settings=new AppSettings();try{settings.ProxyProtocol=ReadProtocol();settings.ProxyUseTls=ProxyTlsInput.IsChecked==true;ProxyProtocolRules.Validate(settings.ProxyProtocol,settings.ProxyUseTls);settings.ProxyHost=ConfigBuilder.ValidateProxyHost(ProxyHostInput.Text.Trim());if(!int.TryParse(ProxyPortInput.Text,out var port)||port<1||port>65535)throw new ArgumentException("Порт должен быть от 1 до 65535.");settings.ProxyPort=port;settings.RouteViaVpn=RouteViaVpnInput.IsChecked==true;if(!TryReadRuleInputs(out var rules,false))return false;settings.TelegramEnabled=rules.TelegramEnabled;settings.TelegramPath=rules.TelegramPath;settings.ProxyApplications=rules.ProxyApplications;settings.Domains=rules.Domains;settings.ProxyAllPc=_proxyAllPc;settings.SuppressIpv6Dns=_suppressIpv6Dns;return true;}catch(ArgumentException){StatusText.Text="Проверьте сервер и порт, список сайтов и приложений. Сайты: домен или HTTP(S)-URL. Приложения: имя .exe или полный путь без параметров и масок.";return false;}catch{StatusText.Text="Не удалось прочитать настройки. Проверьте путь Telegram и список сайтов.";return false;}}
 /// <summary>
 /// For SOCKS4 (a User ID, no password) this passes only when the password is empty, and it sets no status text. Otherwise
 /// both fields must be empty, or the username must not be blank and the password non-empty.
 /// </summary>
 private bool HasCredentials()
 {if(ReadProtocol()==ProxyProtocol.Socks4)return PasswordInput.Password.Length==0;if(UsernameInput.Text.Length==0&&PasswordInput.Password.Length==0)return true;if(string.IsNullOrWhiteSpace(UsernameInput.Text)||PasswordInput.Password.Length==0){StatusText.Text="Введите логин и пароль вместе либо оставьте оба поля пустыми для подключения без авторизации.";return false;}return true;}
 /// <summary>
 /// Waits for any auto-connect to cancel first, so a check never overlaps it. Unlike connect, a
 /// check saves no profile and needs no broker.
 /// </summary>
 private async void OnCheck(object sender,RoutedEventArgs e)
 {await CancelAndWaitAutoConnectAsync();if(_busy||_stopping||_closing||_session?.IsRunning==true||!TryReadSettings(out var settings)||!HasCredentials())return;RegisterCredentialValues();_session.ConfigureProxy(ProxyEndpoint.Create(settings.ProxyHost,settings.ProxyPort,settings.ProxyProtocol,settings.ProxyUseTls));Diagnostics?.Write("ui.check","Пользователь запустил проверку подключения.");await RunActionAsync(ct=>_session.CheckAsync(UsernameInput.Text.Trim(),PasswordInput.Password,ct));}
 /// <summary>
 /// Validation runs first, then the profile save, then the credential check, so a credential error
 /// still leaves the profile saved. After saving, settings are re-read from the saved profile and
 /// combined with the window's all-PC, IPv6-DNS and VPN-route values. If the broker previously
 /// declined elevation, connect asks for UAC once more and aborts if that fails, the window closes,
 /// or the broker is still not ready.
 /// </summary>
 private async void OnConnect(object sender,RoutedEventArgs e)
 {await CancelAndWaitAutoConnectAsync();if(_busy||_stopping||_closing||_updateAction||_portableRestarting||!BrokerAllowsConnect||_session?.IsRunning==true||!TryReadSettings(out var settings))return;RegisterCredentialValues();Diagnostics?.Write("ui.connect","Пользователь нажал «Подключить».");if(!SaveProfile(settings))return;if(!HasCredentials())return;var declinedBroker=CurrentPortableBroker;if(declinedBroker is not null&&!declinedBroker.IsReady&&declinedBroker.CanRetryDeclinedElevation){Diagnostics?.Write("broker.retry_requested","Повторный запрос UAC по нажатию «Подключить».");if(!await declinedBroker.TryRetryDeclinedElevationAsync()||_closing||_disposed||!declinedBroker.IsReady)return;}settings=_profile!.Settings;settings.ProxyAllPc=_proxyAllPc;settings.SuppressIpv6Dns=_suppressIpv6Dns;settings.RouteViaVpn=_profile.RouteViaVpn;if(_isolatedConnect is not null){await RunActionAsync(ct=>_isolatedConnect(settings,UsernameInput.Text.Trim(),PasswordInput.Password,ct));return;}_session.ConfigureProxy(ProxyEndpoint.Create(settings.ProxyHost,settings.ProxyPort,settings.ProxyProtocol,settings.ProxyUseTls));await RunActionAsync(ct=>_session.ConnectAsync(settings,UsernameInput.Text.Trim(),PasswordInput.Password,ct));}
 /// <summary>
 /// Each action gets its own cancellation source, which StopSessionAsync cancels. On failure, the
 /// generic message appears only if no status arrived during the action. For example, if the
 /// version is 5 at the start and the session reports its own error (making it 6), that error stays
 /// on screen.
 /// </summary>
 private async Task RunActionAsync(Func<CancellationToken,Task> action)
 {_busy=true;_actionCancellation=new();var initialStatusVersion=_statusVersion;RefreshControls();try{_activeAction=action(_actionCancellation.Token);await _activeAction;}
 catch(OperationCanceledException){StatusText.Text="Действие отменено. Повторное подключение выполняется только вручную.";}catch(Exception error){Diagnostics?.Exception("ui.action",error);if(_statusVersion==initialStatusVersion)StatusText.Text="Не удалось завершить действие. Проверьте подключение к сети, логин и пароль; не повторяйте запросы часто.";}
 finally{_activeAction=null;_actionCancellation.Dispose();_actionCancellation=null;_busy=false;RefreshControls();if(_session?.IsRunning!=true)SyncOfflineGuardAsync();}}
 /// <summary>
 /// The stop message depends on whether the profile has guarded presets that stay blocked without a
 /// proxy.
 /// </summary>
 private async void OnStop(object sender,RoutedEventArgs e){await CancelAndWaitAutoConnectAsync();Diagnostics?.Write("ui.stop","Пользователь запросил остановку.");await StopSessionAsync((_profile?.Settings.GuardedPresets.Count??0)>0?"Отключено. Защита без прокси активна: отмеченные в «Библиотеке» сервисы заблокированы от прямого выхода.":"Отключено. Выбранные приложения могут подключаться напрямую. Автоматического повторного подключения нет.");}
 /// <summary>
 /// Returns false only when the session's StopAsync throws; returns true when there is nothing to
 /// stop. _disposed is re-checked after the gate because it can change while waiting. The running
 /// action is awaited and its exception ignored before _busy is set, so the session is never
 /// stopped while an action still uses it. The offline guard is synced afterwards unless the window
 /// is closing, disposed, restarting, or updating.
 /// </summary>
 private async Task<bool> StopSessionAsync(string message)
 {if(_isolatedStop is not null){await _isolatedStop();return true;}if(_session is null||_disposed)return true;await _stopGate.WaitAsync();try{if(_disposed)return true;_stopping=true;_actionCancellation?.Cancel();RefreshControls();var action=_activeAction;if(action is not null){try{await action;}catch{}}_busy=true;RefreshControls();try{await _session.StopAsync();StatusText.Text=message;return true;}catch(Exception error){Diagnostics?.Exception("ui.stop",error);StatusText.Text="Не удалось подтвердить остановку ядра. Закройте приложение и проверьте сетевые адаптеры Windows перед повторным подключением.";return false;}}finally{_busy=false;_stopping=false;_stopGate.Release();RefreshControls();if(!_closing&&!_disposed&&!_portableRestarting&&!_updateAction)if(_session?.IsRunning!=true)SyncOfflineGuardAsync();}}
 /// <summary>
 /// Only suspend and resume matter, and both stop the session. Auto-connect is cancelled at once on
 /// the event's thread, while the stop itself is posted to the dispatcher.
 /// </summary>
 private void OnPowerModeChanged(object sender,PowerModeChangedEventArgs e){if(e.Mode!=PowerModes.Suspend&&e.Mode!=PowerModes.Resume)return;CancelAutoConnect();Diagnostics?.Write("ui.power",e.Mode==PowerModes.Suspend?"Windows переходит в сон.":"Windows вышла из сна.");Dispatcher.BeginInvoke(async()=>{if(_closing||_disposed)return;await StopSessionAsync("Сеанс остановлен после сна. Выбранные приложения могут подключаться напрямую. Закройте их; для продолжения нажмите «Подключить» вручную.");});}
 /// <summary>
 /// Each missing piece (diagnostics, file path, directory) throws, so the single catch logs it and
 /// shows one message. UseShellExecute lets the shell open the folder.
 /// </summary>
 private void OnOpenLogs(object sender,RoutedEventArgs e){try{var diagnostics=Diagnostics;if(diagnostics is null)throw new IOException();if(string.IsNullOrEmpty(diagnostics.CurrentFilePath))throw new IOException();var directory=Path.GetDirectoryName(diagnostics.CurrentFilePath)!;if(!Directory.Exists(directory))throw new DirectoryNotFoundException();Process.Start(new ProcessStartInfo(directory){UseShellExecute=true});diagnostics.Write("ui.open_logs","Пользователь открыл папку журналов.");}catch(Exception error){Diagnostics?.Exception("ui.open_logs",error);StatusText.Text="Не удалось открыть папку журналов. Её адрес указан ниже; проверьте доступ к папке профиля Windows.";}}
 /// <summary>
 /// The copied text holds only states and file paths, never the username or password.
 /// Clipboard.SetText can throw when another process holds the clipboard, which the catch reports.
 /// </summary>
 private void OnCopyDiagnostics(object sender,RoutedEventArgs e){try
 {var sb=new StringBuilder();sb.AppendLine("ProxySwitcher 1.0.2");sb.AppendLine("Время UTC: "+DateTimeOffset.UtcNow.ToString("O"));sb.AppendLine("PID: "+Environment.ProcessId);sb.AppendLine("Состояние: "+StatusText.Text);sb.AppendLine("Процесс ядра запущен: "+(_session?.IsRunning==true?"да":"нет"));sb.AppendLine("Действие выполняется: "+(_busy?"да":"нет"));sb.AppendLine("Остановка: "+(_stopping?"да":"нет"));sb.AppendLine("Журнал: "+(Diagnostics?.CurrentFilePath??"недоступен"));sb.AppendLine("Снимок состояния: "+(Diagnostics?.StatePath??"недоступен"));System.Windows.Clipboard.SetText(sb.ToString());Diagnostics?.Write("ui.copy_diagnostics","Пользователь скопировал состояние и пути к журналам без реквизитов.");}catch(Exception error){Diagnostics?.Exception("ui.copy_diagnostics",error);StatusText.Text="Не удалось скопировать диагностику: буфер обмена занят. Повторите действие вручную или откройте логи.";}}
 /// <summary>
 /// Normalizing the combined list serves only as validation: its result is discarded, but an
 /// ArgumentException there leaves the draft untouched. Additions are matched case-insensitively
 /// against the normalized existing lines. For example, existing "example.com" plus preset
 /// {"Example.com","a.org"} appends only "a.org". Returns true only when the draft text changed;
 /// nothing is saved.
 /// </summary>
 private bool AddPreset(IEnumerable<string> preset)
 {if(!CanEditProfile())return false;try{var normalized=DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries));DomainRules.NormalizeAll(normalized.Concat(preset));var additions=preset.Where(x=>!normalized.Contains(x,StringComparer.OrdinalIgnoreCase)).ToArray();if(additions.Length==0){StatusText.Text="Все домены сервиса уже есть в редактируемом наборе.";return false;}var current=DomainsInput.Text.TrimEnd();DomainsInput.Text=(current.Length==0?"":current+Environment.NewLine)+string.Join(Environment.NewLine,additions);StatusText.Text="Сервис добавлен в черновик. Сохраните набор правил; подключение не запускалось.";return true;}catch(ArgumentException){StatusText.Text="Черновик не изменён. Проверьте домены в разделе «Правила»: до 512 доменов в наборе.";return false;}}
}
