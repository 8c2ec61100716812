namespace ProxySwitcher.Core;

public static partial class ConfigBuilder
{
    /// <summary>The sing-box configuration of a session; <paramref name="clashSecret"/> guards clash_api on <paramref name="clashAddress"/>.</summary>
    public static string Build(AppSettings settings, ProxyEndpoint endpoint, string username, string password, string clashAddress, string clashSecret) => throw new NotImplementedException();
    /// <summary>The offline guard's configuration: guarded presets refused, everything else direct.</summary>
    public static string BuildGuard(AppSettings guardedSettings) => throw new NotImplementedException();
}
