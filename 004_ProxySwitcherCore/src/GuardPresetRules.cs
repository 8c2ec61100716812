namespace ProxySwitcher.Core;

public static class GuardPresetRules
{
    public static List<string> NormalizeAll(IEnumerable<string> presetIds) => throw new NotImplementedException();
}
