namespace ProxySwitcher.Core;

public static class ApplicationRules
{
    public static string Normalize(string application) => throw new NotImplementedException();
    public static List<string> NormalizeAll(IEnumerable<string> applications) => throw new NotImplementedException();
}
