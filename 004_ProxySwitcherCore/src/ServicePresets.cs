namespace ProxySwitcher.Core;

public static class ServicePresets
{
    public static readonly IReadOnlyList<string> ChatGptCodexApplications = [];
    public static readonly IReadOnlyList<string> ClaudeApplications = [];
    public static readonly IReadOnlyList<string> GeminiApplications = [];
    public static readonly IReadOnlyList<string> AntigravityApplications = [];
    public static readonly IReadOnlyList<ApplicationServicePreset> ProcessApplications = [];
}
