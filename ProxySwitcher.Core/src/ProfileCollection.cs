/*
 * Snapshot the store hands the window: composed profiles, all rule sets and the active profile's
 * id.
 */
namespace ProxySwitcher.Core;

public sealed class ProfileCollection
{
    public IReadOnlyList<ProxyProfile> Profiles { get; init; } = Array.Empty<ProxyProfile>();
    public IReadOnlyList<RuleProfile> RuleProfiles { get; init; } = Array.Empty<RuleProfile>();
    public Guid? ActiveProfileId { get; init; }
    /// <summary>
    /// Non-null when the store rebound a profile to another rule set.
    /// </summary>
    public string? Warning { get; init; }
}
