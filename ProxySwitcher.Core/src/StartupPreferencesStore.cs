using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>The auto-connect opt-in, kept in <c>startup.json</c> beside the other preferences.</summary>
public sealed class StartupPreferencesStore
{
    private readonly string _path;

    /// <param name="directory">Storage folder; null means %LOCALAPPDATA%\ProxySwitcher.</param>
    public StartupPreferencesStore(string? directory = null)
        => _path = Path.Combine(UiPreferencesStore.ResolveDirectory(directory), "startup.json");

    /// <summary>
    /// No file yet: valid and opted out. A file that exists but can't be read or parsed: not valid,
    /// and opted out, so a damaged file never connects by itself.
    /// </summary>
    public StartupPreferences Load()
    {
        try
        {
            if (!File.Exists(_path)) return new StartupPreferences(true, false);
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
            return stored is null ? new StartupPreferences(false, false) : new StartupPreferences(true, stored.AutoConnectAfterLogon);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new StartupPreferences(false, false);
        }
    }

    /// <summary>Saves the opt-in at once; a failed write throws to the caller.</summary>
    public void Save(bool autoConnectAfterLogon)
        => UiPreferencesStore.WriteAtomically(_path, JsonSerializer.Serialize(new Stored { AutoConnectAfterLogon = autoConnectAfterLogon }));

    private sealed class Stored
    {
        public bool AutoConnectAfterLogon { get; set; }
    }
}
