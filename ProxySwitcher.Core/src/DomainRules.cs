using System.Globalization;

namespace ProxySwitcher.Core;

/// <summary>
/// Site rules: each entry is a domain or an http(s) URL and is kept as its lower-case ASCII host. The engine
/// matches a rule's domain and its subdomains, so the preset lists name the services' base domains.
/// </summary>
public static class DomainRules
{
    public const int MaxDomains = 512;

    public static readonly string[] Instagram = ["instagram.com", "cdninstagram.com", "instagr.am", "ig.me", "fbcdn.net"];
    public static readonly string[] ChatGptCodex = ["chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com", "chat.com"];
    public static readonly string[] Claude = ["claude.ai", "claude.com", "anthropic.com", "claudeusercontent.com"];
    public static readonly string[] Gemini = ["gemini.google.com", "aistudio.google.com", "makersuite.google.com", "ai.google.dev", "generativelanguage.googleapis.com"];
    public static readonly string[] Antigravity = ["antigravity.google", "cloudcode-pa.googleapis.com", "daily-cloudcode-pa.googleapis.com"];
    public static readonly string[] YouTube = ["youtube.com", "youtu.be", "youtube-nocookie.com", "googlevideo.com", "ytimg.com", "ggpht.com", "youtubei.googleapis.com"];
    public static readonly string[] Telegram = ["telegram.org", "t.me", "telegram.me", "telegra.ph", "telesco.pe", "tdesktop.com"];

    private static readonly IdnMapping Idn = new();

    /// <summary>Returns the lower-case ASCII host of a domain or http(s) URL; anything else throws ArgumentException.</summary>
    public static string Normalize(string domainOrUrl)
    {
        var text = domainOrUrl?.Trim() ?? "";
        if (text.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                throw new ArgumentException("Сайт: домен или адрес http:// либо https://.");
            text = uri.IdnHost;
        }
        if (!TryAsciiHost(text, requireDot: true, out var host))
            throw new ArgumentException($"«{domainOrUrl}» не является доменом или HTTP(S)-URL.");
        return host;
    }

    /// <summary>Normalizes every non-blank entry, drops duplicates keeping the first, and allows at most 512.</summary>
    public static List<string> NormalizeAll(IEnumerable<string> domains)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in domains)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var host = Normalize(entry);
            if (seen.Add(host)) result.Add(host);
        }
        if (result.Count > MaxDomains)
            throw new ArgumentException($"В наборе не больше {MaxDomains} доменов.");
        return result;
    }

    /// <summary>
    /// DNS host name check shared with the proxy host: IDN turned to ASCII, lower case, a trailing dot dropped,
    /// labels of letters, digits and inner hyphens, at most 253 characters, and a top label that is not all
    /// digits (so shorthand IP forms are not taken as names).
    /// </summary>
    internal static bool TryAsciiHost(string text, bool requireDot, out string host)
    {
        host = "";
        text = text.TrimEnd('.');
        if (text.Length == 0) return false;
        string ascii;
        try { ascii = Idn.GetAscii(text).ToLowerInvariant(); }
        catch (ArgumentException) { return false; }
        var labels = ascii.Split('.');
        if (ascii.Length > 253 || requireDot && labels.Length < 2 || labels[^1].All(char.IsAsciiDigit)) return false;
        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-' ||
                !label.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
                return false;
        }
        host = ascii;
        return true;
    }
}
