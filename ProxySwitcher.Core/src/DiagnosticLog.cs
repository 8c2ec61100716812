using System.Text;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// A daily log file (<c>proxyswitcher-yyyyMMdd.log</c>, UTC) and a state snapshot file (<c>state.json</c>).
/// Each line holds the UTC time, the level and a code. Registered secrets are masked in everything
/// written. When the folder can't be written, <see cref="IsAvailable"/> is false and writing does
/// nothing; no call ever throws to the caller.
/// </summary>
public sealed class DiagnosticLog
{
    private const string Mask = "***";
    private readonly object _sync = new();
    private readonly HashSet<string> _secrets = new(StringComparer.Ordinal);
    private readonly string _directory;

    /// <param name="directory">Log folder; null means %LOCALAPPDATA%\ProxySwitcher\logs.</param>
    public DiagnosticLog(string? directory = null)
    {
        _directory = directory ?? Path.Combine(UiPreferencesStore.ResolveDirectory(null), "logs");
        try
        {
            Directory.CreateDirectory(_directory);
            // Opening today's file for append proves the folder can be written.
            using (new FileStream(DailyPath(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
            IsAvailable = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            IsAvailable = false;
        }
    }

    public bool IsAvailable { get; }

    /// <summary>Today's log file, or null when the log is unavailable.</summary>
    public string? CurrentFilePath => IsAvailable ? DailyPath() : null;

    /// <summary>The state snapshot file, or null when the log is unavailable.</summary>
    public string? StatePath => IsAvailable ? Path.Combine(_directory, "state.json") : null;

    /// <summary>Masks <paramref name="secret"/> in everything written from now on; empty values are ignored.</summary>
    public void RegisterSecret(string secret)
    {
        if (string.IsNullOrEmpty(secret)) return;
        lock (_sync) _secrets.Add(secret);
    }

    public void Write(string code, string message) => Append("INFO", code, message);

    public void Warning(string code, string message) => Append("WARN", code, message);

    public void Exception(string code, Exception exception) => Append("ERROR", code, exception.ToString());

    /// <summary>Replaces the state snapshot file with <paramref name="state"/> as JSON.</summary>
    public void WriteState(object state)
    {
        if (!IsAvailable) return;
        try
        {
            string json = JsonSerializer.Serialize(state, state.GetType(), new JsonSerializerOptions { WriteIndented = true });
            lock (_sync) UiPreferencesStore.WriteAtomically(StatePath!, MaskSecrets(json));
        }
        catch
        {
            // Diagnostics must never break the caller; a failed snapshot is simply missing.
        }
    }

    private void Append(string level, string code, string message)
    {
        if (!IsAvailable) return;
        try
        {
            // Continuation lines (stack traces) are indented so every entry starts with its time.
            string line = $"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fff'Z'} {level} {code} {message.ReplaceLineEndings(Environment.NewLine + "    ")}{Environment.NewLine}";
            lock (_sync) File.AppendAllText(DailyPath(), MaskSecrets(line), Encoding.UTF8);
        }
        catch
        {
            // Same as above: a lost log line is preferable to a failed user action.
        }
    }

    // Longer secrets first, so a secret containing a shorter one is masked whole. Called under _sync.
    private string MaskSecrets(string text)
    {
        foreach (string secret in _secrets.OrderByDescending(s => s.Length))
            text = text.Replace(secret, Mask, StringComparison.Ordinal);
        return text;
    }

    private string DailyPath() => Path.Combine(_directory, $"proxyswitcher-{DateTime.UtcNow:yyyyMMdd}.log");
}
