using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// Release notes: the entries shipped with this build, plus the signed changelog.json of the update channel once
/// <see cref="FetchAndCacheRemoteAsync"/> has read it (kept for the life of the process). Versions are matched in
/// their three-part form.
/// </summary>
public static class ReleaseChangelog
{
    private sealed record Entry(string DisplayVersion, IReadOnlyList<string> Notes);

    private static readonly Dictionary<Version, Entry> Shipped = new()
    {
        [new Version(1, 0, 2)] = new("1.0.2",
        [
            "Выбранные программы и сайты идут через ваш HTTP(S)- или SOCKS-прокси, остальное — напрямую.",
            "Журнал соединений показывает, какой маршрут выбран для каждого адреса.",
            "Обновления проверяются при запуске и каждые 2 часа; каждый выпуск проверяется по подписи издателя.",
        ]),
    };

    private static readonly Lock Gate = new();
    private static Dictionary<Version, Entry> _remote = new();

    public static bool HasEntryForVersion(Version version) => Find(version) is not null;

    /// <summary>The notes for <paramref name="version"/>; empty when neither this build nor the channel knows it.</summary>
    public static IReadOnlyList<string> EntriesFor(Version version) => Find(version)?.Notes ?? [];

    /// <summary>The version as the release notes name it (such as "1.0.3"), when an entry exists for it.</summary>
    public static bool TryResolvePublicVersion(Version version, out string displayVersion)
    {
        displayVersion = Find(version)?.DisplayVersion ?? "";
        return displayVersion.Length > 0;
    }

    /// <summary>Reads the channel's signed changelog.json; false when the channel is not configured, unreachable or the document is invalid.</summary>
    public static async Task<bool> FetchAndCacheRemoteAsync()
    {
        try
        {
            var configuration = UpdateChannel.CreateConfiguration();
            using var http = ChannelClient.CreateHttpClient();
            var payload = await ChannelClient.FetchSignedPayloadAsync(http, configuration, "changelog.json", CancellationToken.None).ConfigureAwait(false);
            var entries = SignedDocument.Parse(payload, root => root.GetProperty("entries").EnumerateArray().ToDictionary(
                e => AppVersionInfo.ToChannelVersion(SignedDocument.Version(e, "version")),
                e => new Entry(
                    e.TryGetProperty("displayVersion", out var display) ? display.GetString() ?? "" : SignedDocument.String(e, "version"),
                    e.GetProperty("notes").EnumerateArray().Select(n => n.GetString() ?? "").ToArray())));
            lock (Gate) _remote = entries;
            return true;
        }
        catch (Exception)
        {
            // The window awaits this without a handler; release notes are optional, so any failure is just "no notes".
            return false;
        }
    }

    private static Entry? Find(Version version)
    {
        var key = AppVersionInfo.ToChannelVersion(version);
        lock (Gate)
            return _remote.GetValueOrDefault(key) ?? Shipped.GetValueOrDefault(key);
    }
}
