using System.Net;
using System.Net.Sockets;

namespace ProxySwitcher.Core;

public static partial class ConfigBuilder
{
    /// <summary>
    /// Returns the proxy server as the engine needs it: an IPv4/IPv6 address (brackets dropped) or a lower-case
    /// ASCII host name. Schemes, ports, paths and blanks are refused with ArgumentException.
    /// </summary>
    public static string ValidateProxyHost(string host)
    {
        var text = host?.Trim() ?? "";
        if (text.Length == 0)
            throw new ArgumentException("Укажите адрес прокси-сервера.");
        if (text.Length > 2 && text[0] == '[' && text[^1] == ']')
            text = text[1..^1];
        // IPAddress also accepts shorthand such as "10.1"; only the full dotted form counts as IPv4.
        if (IPAddress.TryParse(text, out var address) &&
            (address.AddressFamily == AddressFamily.InterNetworkV6 || Uri.CheckHostName(text) == UriHostNameType.IPv4))
            return address.ToString();
        if (!DomainRules.TryAsciiHost(text, requireDot: false, out var ascii))
            throw new ArgumentException("Адрес прокси-сервера: домен или IP-адрес без схемы, порта и пути.");
        return ascii;
    }

    /// <summary>
    /// Empty means no path of its own (the rule then relies on Telegram's process name). Otherwise a full path
    /// with a drive letter to an .exe, under the same rules as ApplicationRules.
    /// </summary>
    public static string ValidateTelegramPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";
        var normalized = ApplicationRules.Normalize(path);
        if (!normalized.Contains('\\'))
            throw new ArgumentException("Путь Telegram: полный путь к .exe с буквой диска.");
        return normalized;
    }
}
