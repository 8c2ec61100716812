namespace ProxySwitcher.Core;

/// <summary>The broker failure the Home page shows ahead of the session's own text.</summary>
public static class PortableBrokerStatusText
{
    /// <summary>The failure text for the broker's state, or null when nothing failed. <paramref name="phase"/> is the
    /// step the broker session reached (<see cref="AppLifetimePortableEngineBroker.SessionPhase"/>) and
    /// <paramref name="error"/> the broker's exit code once it ended.</summary>
    public static string? FailureText(AppLifetimeBrokerState state, bool hasBeenReady, string? phase, int? error)
    {
        if (state != AppLifetimeBrokerState.Failed)
            return null;
        // The broker's own exit codes name the check that stopped it (ProxySwitcher.Broker/src/Program.cs).
        return error switch
        {
            64 => "Сетевой компонент запущен с неверными параметрами. Перезапустите приложение.",
            65 => "Файлы приложения не прошли проверку. Скачайте приложение заново или дождитесь обновления.",
            66 => "Сетевой компонент не смог связаться с приложением. Перезапустите приложение.",
            67 => "Сетевой компонент не подтвердил подключение к приложению. Перезапустите приложение.",
            _ when hasBeenReady => "Сетевой компонент неожиданно остановился. Перезапустите приложение, чтобы снова подключаться.",
            _ => phase switch
            {
                AppLifetimePortableEngineBroker.PhaseLaunch => "Не удалось запустить сетевой компонент. Проверьте, что файлы приложения на месте, и перезапустите его.",
                AppLifetimePortableEngineBroker.PhaseHandshake => "Сетевой компонент не прошёл проверку подлинности. Перезапустите приложение.",
                _ => "Сетевой компонент не запустился. Перезапустите приложение.",
            },
        };
    }
}
