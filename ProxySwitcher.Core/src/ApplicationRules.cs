namespace ProxySwitcher.Core;

/// <summary>
/// Program rules: an .exe name (matched by process name) or a full path with a drive letter (matched by path).
/// Network paths, arguments and masks are refused, as the Rules page says.
/// </summary>
public static class ApplicationRules
{
    public const int MaxApplications = 64;

    /// <summary>Returns the entry trimmed, unquoted, with '\' separators and an upper-case drive letter.</summary>
    public static string Normalize(string application)
    {
        var text = application?.Trim() ?? "";
        // Explorer's "Copy as path" wraps the path in quotes.
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            text = text[1..^1].Trim();
        text = text.Replace('/', '\\');
        if (text.Length is 0 or > 260 || text.Any(c => char.IsControl(c) || c is '*' or '?' or '"' or '<' or '>' or '|') ||
            !text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw Invalid(application);
        var name = text;
        if (text.Contains('\\'))
        {
            // Only "X:\..." counts as a full path; "\\server\share", "\\?\" and relative paths do not.
            if (text.Length < 4 || !char.IsAsciiLetter(text[0]) || text[1] != ':' || text[2] != '\\')
                throw Invalid(application);
            var segments = text[3..].Split('\\');
            if (segments.Any(s => s.Length == 0 || s is "." or ".." || s.Contains(':')))
                throw Invalid(application);
            text = char.ToUpperInvariant(text[0]) + text[1..];
            name = segments[^1];
        }
        else if (text.Contains(':'))
            throw Invalid(application);
        // ".exe" alone has no name; "a.exe -x b.exe" is a command line with arguments.
        if (name.Length == 4 || name[..^4].Contains(".exe ", StringComparison.OrdinalIgnoreCase))
            throw Invalid(application);
        return text;
    }

    /// <summary>Normalizes every non-blank entry, drops case-insensitive duplicates keeping the first, at most 64.</summary>
    public static List<string> NormalizeAll(IEnumerable<string> applications)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in applications)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var normalized = Normalize(entry);
            if (seen.Add(normalized)) result.Add(normalized);
        }
        if (result.Count > MaxApplications)
            throw new ArgumentException($"В наборе не больше {MaxApplications} программ.");
        return result;
    }

    private static ArgumentException Invalid(string? entry) =>
        new($"«{entry}»: укажите имя .exe или полный путь с буквой диска, без сетевых путей, параметров и масок.");
}
