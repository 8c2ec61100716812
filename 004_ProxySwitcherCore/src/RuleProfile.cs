namespace ProxySwitcher.Core;

public sealed class RuleProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public AppSettings Settings { get; set; } = new();
}
