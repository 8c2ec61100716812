namespace ProxySwitcher.Core;

/// <summary>
/// A named rule set (programs, sites, Telegram, guarded Library cards). Profiles bind to one by id; a set that
/// a profile uses cannot be deleted.
/// </summary>
public sealed class RuleProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public AppSettings Settings { get; set; } = new();

    /// <summary>Rule-set pickers show the name.</summary>
    public override string ToString() => Name;
}
