namespace ProxySwitcher.Core;

/// <summary>The Library's programs: the services' own desktop apps and the process cards (browsers, games).</summary>
public static class ServicePresets
{
    /// <summary>ChatGPT for Windows and the Codex CLI.</summary>
    public static readonly IReadOnlyList<string> ChatGptCodexApplications = ["ChatGPT.exe", "codex.exe"];
    /// <summary>Claude for Windows and Claude Code share the process name.</summary>
    public static readonly IReadOnlyList<string> ClaudeApplications = ["claude.exe"];
    /// <summary>Gemini has no Windows program of its own (its CLI runs inside node.exe, which would take every Node program), so the card holds domains only.</summary>
    public static readonly IReadOnlyList<string> GeminiApplications = [];
    /// <summary>The Antigravity IDE and its language server, which makes the model requests.</summary>
    public static readonly IReadOnlyList<string> AntigravityApplications = ["Antigravity.exe", "language_server_windows_x64.exe"];

    /// <summary>
    /// Process cards. The Library files Chrome, Firefox, Edge and YandexBrowser under browsers and Steam and
    /// BleachRebirthOfSouls under games.
    /// </summary>
    public static readonly IReadOnlyList<ApplicationServicePreset> ProcessApplications =
    [
        new("Chrome", "Google Chrome", [], ["chrome.exe"]),
        new("Firefox", "Mozilla Firefox", [], ["firefox.exe"]),
        new("Edge", "Microsoft Edge", [], ["msedge.exe"]),
        new("YandexBrowser", "Яндекс Браузер", [], ["browser.exe"]),
        new("Steam", "Steam",
            ["steampowered.com", "steamcommunity.com", "steamstatic.com", "steamcontent.com", "steamserver.net"],
            ["steam.exe", "steamwebhelper.exe"]),
        new("BleachRebirthOfSouls", "BLEACH Rebirth of Souls", [], ["BLEACH Rebirth of Souls.exe"]),
    ];
}
