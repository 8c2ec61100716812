using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace ProxySwitcher.Core;

/// <summary>
/// Finds and removes the old installed version of ProxySwitcher: its uninstall entry, its Program Files
/// folder, its shortcuts and its service. Profiles and passwords in the user's folder are never touched.
/// Removal needs admin, so the broker runs it. On other systems nothing is ever found.
/// </summary>
public static class LegacyInstallationCleaner
{
    private const string Product = "ProxySwitcher";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    public static string ConfirmationMessage
        => "Будут удалены старая установленная версия ProxySwitcher: её запись в списке приложений Windows, ярлыки, папка в Program Files и служба. "
         + "Ваши профили, правила и пароли сохранятся. Продолжить?";

    private static LegacyInstallationStatus NotFound => new(false, "Старая установленная версия ProxySwitcher не найдена.");

    public static LegacyInstallationStatus Detect()
    {
        if (!OperatingSystem.IsWindows() || Find() is not { } found) return NotFound;
        return new(true, $"Найдена старая установленная версия ProxySwitcher ({found.Describe()}). Её можно удалить; профили и пароли сохранятся.");
    }

    /// <summary>
    /// Removes the services first (they lock the files), then the entry, shortcuts and folder, and
    /// reports what is left. Missing rights end in a <see cref="UserVisibleException"/>.
    /// </summary>
    public static LegacyCleanupResult Remove()
    {
        if (!OperatingSystem.IsWindows() || Find() is not { } found) return new(NotFound, false);
        bool restart = false;
        try
        {
            foreach (string service in found.Services) restart |= DeleteService(service);
            foreach ((RegistryView view, string name) in found.Entries)
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? uninstall = root.OpenSubKey(UninstallKey, writable: true);
                uninstall?.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            }
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            foreach (string shortcut in new[] { Path.Combine(programs, Product + ".lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Product + ".lnk") })
                File.Delete(shortcut);
            if (Directory.Exists(Path.Combine(programs, Product))) Directory.Delete(Path.Combine(programs, Product), recursive: true);
            foreach (string folder in found.Folders)
            {
                // A file still held open (by a service marked for deletion) stays until a restart.
                try { Directory.Delete(folder, recursive: true); }
                catch (IOException) { restart = true; }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
        {
            throw new UserVisibleException("Для удаления старой установки нужны права администратора. Подтвердите запрос UAC и повторите.");
        }
        if (Find() is { } left)
            return new(new(true, $"Старую установку удалить полностью не удалось: осталось {left.Describe()}. Перезагрузите Windows и повторите очистку."), true);
        return new(new(false, restart
            ? "Старая установка ProxySwitcher удалена. Перезагрузите Windows, чтобы завершить удаление её службы и файлов."
            : "Старая установка ProxySwitcher удалена. Профили и пароли сохранены."), restart);
    }

    [SupportedOSPlatform("windows")]
    private static Installation? Find()
    {
        var entries = new List<(RegistryView, string)>();
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? uninstall = root.OpenSubKey(UninstallKey);
            foreach (string name in uninstall?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? entry = uninstall!.OpenSubKey(name);
                if ((entry?.GetValue("DisplayName") as string)?.Trim().StartsWith(Product, StringComparison.OrdinalIgnoreCase) == true && !entries.Contains((view, name)))
                    entries.Add((view, name));
            }
        }
        // The running package is never taken for the old installation, wherever it was unpacked.
        string running = Path.GetFullPath(AppContext.BaseDirectory);
        List<string> folders = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(f => Environment.GetFolderPath(f)).Where(p => p.Length > 0)
            .Select(p => Path.Combine(p, Product)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => Directory.Exists(p) && !running.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var services = new List<string>();
        using (RegistryKey? all = Registry.LocalMachine.OpenSubKey(ServicesKey))
        {
            foreach (string name in all?.GetSubKeyNames() ?? [])
            {
                string image;
                // Some services' keys are closed to a normal user; they are not ours to find.
                try
                {
                    using RegistryKey? service = all!.OpenSubKey(name);
                    image = service?.GetValue("ImagePath") as string ?? "";
                }
                catch (SecurityException) { continue; }
                if (folders.Any(f => image.Contains(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    services.Add(name);
            }
        }
        return entries.Count + folders.Count + services.Count == 0 ? null : new Installation(entries, folders, services);
    }

    /// <summary>Stops and deletes the service; true when Windows only marked it for deletion (restart needed).</summary>
    [SupportedOSPlatform("windows")]
    private static bool DeleteService(string name)
    {
        RunServiceControl("stop", name);
        int exitCode = RunServiceControl("delete", name);
        // 5: access denied, mapped like the other rights failures in Remove.
        if (exitCode == 5) throw new UnauthorizedAccessException();
        if (exitCode != 0) throw new UserVisibleException($"Не удалось удалить службу старой версии ({name}).");
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name);
        return key is not null;
    }

    private static int RunServiceControl(string verb, string service)
    {
        using Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            ArgumentList = { verb, service },
            CreateNoWindow = true,
            UseShellExecute = false,
        })!;
        if (!process.WaitForExit(30_000))
        {
            process.Kill();
            return -1;
        }
        return process.ExitCode;
    }

    private sealed record Installation(List<(RegistryView View, string Key)> Entries, List<string> Folders, List<string> Services)
    {
        public string Describe() => string.Join(", ", new[]
        {
            Entries.Count > 0 ? "запись в списке приложений" : null,
            Folders.Count > 0 ? string.Join(", ", Folders) : null,
            Services.Count > 0 ? "служба " + string.Join(", ", Services) : null,
        }.OfType<string>());
    }
}
