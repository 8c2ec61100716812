namespace ProxySwitcher.Core;

public static class DomainRules
{
    public static readonly string[] Instagram = [];
    public static readonly string[] ChatGptCodex = [];
    public static readonly string[] Claude = [];
    public static readonly string[] Gemini = [];
    public static readonly string[] Antigravity = [];
    public static readonly string[] YouTube = [];
    public static readonly string[] Telegram = [];

    public static string Normalize(string domainOrUrl) => throw new NotImplementedException();
    public static List<string> NormalizeAll(IEnumerable<string> domains) => throw new NotImplementedException();
}
