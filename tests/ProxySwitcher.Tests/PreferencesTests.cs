/*
 * Checks that UiPreferencesStore and StartupPreferencesStore read back values saved to a folder,
 * and that never-saved and damaged values fall back to defaults. Also checks that DiagnosticLog
 * masks registered secrets in both the log and the state file, and stays silent when its folder
 * can't be created. Each test uses its own temp folder and deletes it afterwards.
 */
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public class PreferencesTests
{
    private static string TempFolder() => Directory.CreateTempSubdirectory("ps-prefs-").FullName;

    [Fact]
    public void Preferences_RoundTripAndAnswerNullForNeverSavedValues()
    {
        string folder = TempFolder();
        try
        {
            var store = new UiPreferencesStore(folder);
            // A never-saved value reads as null through LoadSaved, while the plain Load gives the
            // effective default, false.
            Assert.Null(store.LoadSavedProxyAllPc());
            Assert.False(store.LoadProxyAllPc());
            Assert.Equal(WindowCloseBehavior.Ask, store.LoadCloseBehavior());

            store.SaveProxyAllPc(true);
            store.SaveCloseBehavior(WindowCloseBehavior.AlwaysMinimize);
            store.SaveDarkTheme(true);
            // A fresh store instance proves the values came from disk, not from memory.
            var reread = new UiPreferencesStore(folder);
            Assert.True(reread.LoadSavedProxyAllPc());
            Assert.Null(reread.LoadSavedSuppressIpv6Dns());
            Assert.False(reread.LoadSuppressIpv6Dns());
            Assert.Equal(WindowCloseBehavior.AlwaysMinimize, reread.LoadCloseBehavior());
            Assert.True(reread.LoadDarkTheme());
            Assert.False(reread.LoadStartMinimizedToTray());

            var startup = new StartupPreferencesStore(folder);
            // The first field reads as validity and the second as opted in; a missing file is
            // valid and opted out.
            Assert.Equal(new StartupPreferences(true, false), startup.Load());
            startup.Save(true);
            Assert.Equal(new StartupPreferences(true, true), new StartupPreferencesStore(folder).Load());
            // A damaged file is reported as not valid and counts as opted out.
            File.WriteAllText(Path.Combine(folder, "startup.json"), "{not json");
            // Reading a damaged file doesn't throw; it returns (false, false).
            Assert.Equal(new StartupPreferences(false, false), startup.Load());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Log_MasksRegisteredSecretsAndWritesNothingWhenUnavailable()
    {
        string folder = TempFolder();
        try
        {
            var log = new DiagnosticLog(Path.Combine(folder, "logs"));
            Assert.True(log.IsAvailable);
            log.RegisterSecret("");
            log.RegisterSecret("hunter2");
            log.Write("ui.connect", "login with hunter2");
            log.Exception("ui.action", new InvalidOperationException("bad hunter2"));
            // The state object is serialized to StatePath with the secret masked.
            log.WriteState(new { Password = "hunter2", Phase = "connected" });

            string text = File.ReadAllText(log.CurrentFilePath!);
            // Each line starts with a UTC timestamp in milliseconds and a Z, then the level, the
            // category and the masked message.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z INFO ui\.connect login with \*\*\*", text);
            Assert.Contains(" ERROR ui.action System.InvalidOperationException: bad ***", text);
            Assert.DoesNotContain("hunter2", text);
            string state = File.ReadAllText(log.StatePath!);
            Assert.Contains("connected", state);
            Assert.DoesNotContain("hunter2", state);

            // A folder that can't be created (a file stands in its place): unavailable, silent.
            string blocked = Path.Combine(folder, "blocked");
            // A file at this path blocks creating a log folder there.
            File.WriteAllText(blocked, "");
            var unavailable = new DiagnosticLog(blocked);
            Assert.False(unavailable.IsAvailable);
            Assert.Null(unavailable.CurrentFilePath);
            unavailable.Write("x", "y");
            unavailable.WriteState(new { A = 1 });
            // Only logs and the blocker exist, so the unavailable log created nothing.
            Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
