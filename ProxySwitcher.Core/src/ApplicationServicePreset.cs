/*
 * A named preset that pairs a list of domains with executable names.
 */
namespace ProxySwitcher.Core;

public sealed record ApplicationServicePreset(string Id, string Name, IReadOnlyList<string> Domains, IReadOnlyList<string> Executables);
