namespace ProxySwitcher.Core;

public static partial class ConfigBuilder
{
    public static string ValidateProxyHost(string host) => throw new NotImplementedException();
    public static string ValidateTelegramPath(string path) => throw new NotImplementedException();
}
