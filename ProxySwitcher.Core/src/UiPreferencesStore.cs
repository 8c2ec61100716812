using System.Text;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// The window's own settings (routing options, theme, tray start, close behaviour) in
/// <c>ui-preferences.json</c>. Every Save writes the file at once; every Load reads it again.
/// </summary>
public sealed class UiPreferencesStore
{
    private const string FileName = "ui-preferences.json";
    private readonly string _path;

    /// <param name="directory">Storage folder; null means %LOCALAPPDATA%\ProxySwitcher.</param>
    public UiPreferencesStore(string? directory = null) => _path = Path.Combine(ResolveDirectory(directory), FileName);

    public bool LoadProxyAllPc() => LoadSavedProxyAllPc() ?? false;
    public void SaveProxyAllPc(bool value) => Update(p => p.ProxyAllPc = value);
    /// <summary>The saved value, or null when it was never saved (or the file can't be read).</summary>
    public bool? LoadSavedProxyAllPc() => Read().ProxyAllPc;

    public bool LoadSuppressIpv6Dns() => LoadSavedSuppressIpv6Dns() ?? false;
    public void SaveSuppressIpv6Dns(bool value) => Update(p => p.SuppressIpv6Dns = value);
    /// <summary>The saved value, or null when it was never saved (or the file can't be read).</summary>
    public bool? LoadSavedSuppressIpv6Dns() => Read().SuppressIpv6Dns;

    public bool LoadStartMinimizedToTray() => Read().StartMinimizedToTray ?? false;
    public void SaveStartMinimizedToTray(bool value) => Update(p => p.StartMinimizedToTray = value);

    public bool LoadDarkTheme() => Read().DarkTheme ?? false;
    public void SaveDarkTheme(bool value) => Update(p => p.DarkTheme = value);

    /// <summary>The saved choice; Ask when none is saved or the stored number is out of range.</summary>
    public WindowCloseBehavior LoadCloseBehavior()
        => Read().CloseBehavior is { } value && Enum.IsDefined(value) ? value : WindowCloseBehavior.Ask;
    public void SaveCloseBehavior(WindowCloseBehavior value) => Update(p => p.CloseBehavior = value);

    /// <summary>The given folder, or %LOCALAPPDATA%\ProxySwitcher when null.</summary>
    internal static string ResolveDirectory(string? directory)
        => directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProxySwitcher");

    /// <summary>Writes through a temporary file so a crash never leaves half a file behind.</summary>
    internal static void WriteAtomically(string path, string text) => WriteAtomically(path, Encoding.UTF8.GetBytes(text));

    internal static void WriteAtomically(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }

    private Preferences Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(_path)) ?? new() : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file counts as nothing saved; the next Save rewrites it.
            return new();
        }
    }

    // Read-modify-write, so saving one value keeps the others. A failed write throws to the
    // window, which restores the control and says the setting was not saved.
    private void Update(Action<Preferences> change)
    {
        Preferences preferences = Read();
        change(preferences);
        WriteAtomically(_path, JsonSerializer.Serialize(preferences));
    }

    private sealed class Preferences
    {
        public bool? ProxyAllPc { get; set; }
        public bool? SuppressIpv6Dns { get; set; }
        public bool? StartMinimizedToTray { get; set; }
        public bool? DarkTheme { get; set; }
        public WindowCloseBehavior? CloseBehavior { get; set; }
    }
}
