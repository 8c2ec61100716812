namespace ProxySwitcher.Core;

/// <summary>
/// Whether this build offers autostart and whether the package can carry it out. No licence or
/// purchase exists: <see cref="Allowed"/> means a portable package, <see cref="RequiredComponentsComplete"/>
/// that the running release's broker and engine files are present.
/// </summary>
public sealed class PremiumFeatureState
{
    public static string PackageIncompleteMessage
        => "Пакет ProxySwitcher неполный: не найдены файлы сетевого компонента или ядра. Обновите или заново распакуйте пакет.";
    public bool Allowed { get; init; }
    public string Message { get; init; } = "";
    public bool RequiredComponentsComplete { get; init; }

    /// <summary>The feature state of the package at <paramref name="portableRoot"/> (null: not a portable package).</summary>
    public static PremiumFeatureState ForPackage(string? portableRoot)
    {
        if (portableRoot is null)
            return new() { Message = "Автозапуск доступен только в переносной версии ProxySwitcher." };
        // The running release is <root>/releases/<version>/app (App found the root from it); its engine lies in ../engine.
        string app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        string release = Path.GetDirectoryName(app) ?? "";
        bool complete = File.Exists(Path.Combine(app, "ProxySwitcher.Broker.exe"))
            && File.Exists(Path.Combine(release, "engine", "sing-box.exe"));
        return new()
        {
            Allowed = true,
            RequiredComponentsComplete = complete,
            Message = complete ? "Автозапуск доступен." : PackageIncompleteMessage,
        };
    }
}
