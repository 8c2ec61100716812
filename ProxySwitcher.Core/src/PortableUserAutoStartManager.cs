using Microsoft.Win32;

namespace ProxySwitcher.Core;

/// <summary>
/// Starts the portable package's root launcher (<c>&lt;root&gt;\ProxySwitcher.exe</c>) at the current
/// user's logon through the value <c>ProxySwitcher</c> under HKCU\…\CurrentVersion\Run. No admin is needed.
/// Every call answers the state it reads back afterwards.
/// </summary>
public sealed class PortableUserAutoStartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ProxySwitcher";
    private readonly string _launcher;

    /// <summary>
    /// The root is made absolute, so the stored command and later comparisons do not depend on the
    /// working directory.
    /// </summary>
    public PortableUserAutoStartManager(string portableRoot)
        => _launcher = Path.Combine(Path.GetFullPath(portableRoot), "ProxySwitcher.exe");

    public PortableUserAutoStartState Query()
    {
        if (!OperatingSystem.IsWindows())
            return new(null, false, false, PortableAutoStartError.ReadFailed) { Message = "Автозапуск доступен только в Windows." };
        string? value;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            value = key?.GetValue(ValueName) as string;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new(null, false, false, PortableAutoStartError.ReadFailed) { Message = "Не удалось прочитать настройку автозапуска Windows." };
        }
        // The entry counts as enabled only when it launches this package's launcher.
        bool enabled = value is not null && StartsThisLauncher(value);
        bool launcherPresent = File.Exists(_launcher);
        string message = enabled
            ? "Автозапуск включён: ProxySwitcher запускается при входе в Windows."
            : !launcherPresent
                ? "Файл запуска пакета не найден; включить автозапуск нельзя."
                : value is not null
                    ? "Автозапуск настроен на другую копию ProxySwitcher. Включение переключит его на эту."
                    : "Автозапуск выключен.";
        // Enabling is offered only while autostart is off and the launcher exists on disk.
        return new(enabled, !enabled && launcherPresent, enabled, PortableAutoStartError.None) { Message = message };
    }

    public PortableUserAutoStartState Enable() => Change(true);

    public PortableUserAutoStartState Disable() => Change(false);

    public PortableUserAutoStartState SetEnabled(bool enabled) => Change(enabled);

    private PortableUserAutoStartState Change(bool enabled)
    {
        // Off Windows nothing is written, and the read-only state explains why.
        if (!OperatingSystem.IsWindows()) return Query();
        bool written = true;
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                // The path is quoted so that a root containing spaces is read as one path.
                key.SetValue(ValueName, "\"" + _launcher + "\"", RegistryValueKind.String);
            }
            // Only this package's own entry is deleted; another copy's entry is left alone.
            else if (key.GetValue(ValueName) is string value && StartsThisLauncher(value))
            {
                // A value that vanishes between the read and the delete is not an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            written = false;
        }
        // The state is read back, so a write that had no effect still shows.
        PortableUserAutoStartState state = Query();
        // When the read-back state matches the request, it is returned as is, even if the write
        // threw.
        if (state.Enabled == enabled) return state;
        // On a mismatch, WriteFailed is set only when the write threw; otherwise the read error,
        // or None, stays.
        return state with
        {
            Error = written ? state.Error : PortableAutoStartError.WriteFailed,
            RefreshRequired = true,
            Message = (enabled ? "Автозапуск не включён. " : "Автозапуск не выключен. ") + state.Message,
        };
    }

    // The value may be quoted and may carry arguments after the path.
    private bool StartsThisLauncher(string value)
    {
        // The leading quote is dropped. Example: "C:\P\ProxySwitcher.exe" --x becomes a string
        // that starts with the launcher followed by a quote.
        string command = value.Trim().TrimStart('"');
        // Checking the next character keeps C:\P\ProxySwitcher.exe.bak from matching.
        return command.StartsWith(_launcher, StringComparison.OrdinalIgnoreCase)
            && (command.Length == _launcher.Length || command[_launcher.Length] is '"' or ' ');
    }
}
