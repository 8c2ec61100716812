namespace ProxySwitcher.Core;

/// <summary>Ids of the Library cards whose traffic is blocked while no proxy runs ("Защита без прокси").</summary>
public static class GuardPresetRules
{
    /// <summary>The Library's fixed cards, then the process cards, in the Library's order.</summary>
    internal static IReadOnlyList<string> KnownIds { get; } =
        ["Instagram", "ChatGptCodex", "Claude", "Gemini", "Antigravity", "YouTube", "Telegram",
         .. ServicePresets.ProcessApplications.Select(x => x.Id)];

    /// <summary>Keeps known ids only (spelled as the Library spells them), once each, in the Library's order.</summary>
    public static List<string> NormalizeAll(IEnumerable<string> presetIds)
    {
        var wanted = presetIds.Where(x => x is not null).Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return KnownIds.Where(wanted.Contains).ToList();
    }
}
