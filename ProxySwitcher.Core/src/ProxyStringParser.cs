using System.Globalization;

namespace ProxySwitcher.Core;

public sealed record ParsedProxy(string Host, int Port, ProxyProtocol Protocol, bool UseTls, string Username, string Password);

/// <summary>
/// Reads a proxy line as users paste it: host:port, host:port:user:password or user:password@host:port,
/// optionally behind http://, https://, socks4:// or socks5://. Without a scheme the app's default applies
/// (HTTPS, TLS on), as for a new profile.
/// </summary>
public static class ProxyStringParser
{
    private const string FormsHint = "Поддерживаются host:port, host:port:логин:пароль и логин:пароль@host:port, можно со схемой http://, https://, socks4:// или socks5://.";

    public static bool TryParse(string raw, out ParsedProxy? parsed, out string message)
    {
        parsed = null;
        var text = raw?.Trim() ?? "";
        if (text.Length == 0)
        {
            message = "Строка прокси пуста. " + FormsHint;
            return false;
        }
        var (protocol, useTls, hasScheme) = (ProxyProtocol.Https, true, false);
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            var scheme = text[..schemeEnd].ToLowerInvariant();
            ProxyProtocol? named = scheme switch
            {
                "https" => ProxyProtocol.Https,
                "http" => ProxyProtocol.Http,
                "socks5" or "socks5h" => ProxyProtocol.Socks5,
                "socks4" or "socks4a" => ProxyProtocol.Socks4,
                _ => null
            };
            if (named is not { } schemeProtocol)
            {
                message = $"Схема «{scheme}://» не поддерживается. " + FormsHint;
                return false;
            }
            // Only HTTPS runs inside TLS; SOCKS over TLS is chosen in the form, a URL scheme cannot say it.
            (protocol, useTls) = (schemeProtocol, schemeProtocol == ProxyProtocol.Https);
            hasScheme = true;
            text = text[(schemeEnd + 3)..].TrimEnd('/');
        }
        if (!TrySplit(text, out var host, out var portText, out var username, out var password))
        {
            message = "Строка прокси не распознана. " + FormsHint;
            return false;
        }
        if (hasScheme)
        {
            // In URL form special characters of the login and password are percent-encoded.
            username = Uri.UnescapeDataString(username);
            password = Uri.UnescapeDataString(password);
        }
        try { host = ConfigBuilder.ValidateProxyHost(host); }
        catch (ArgumentException)
        {
            message = "В строке прокси неверный адрес сервера: нужен домен или IP-адрес.";
            return false;
        }
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            message = "В строке прокси неверный порт: нужен номер от 1 до 65535.";
            return false;
        }
        if (protocol == ProxyProtocol.Socks4 && password.Length > 0)
        {
            message = "SOCKS4 передаёт только User ID, без пароля. Уберите пароль из строки.";
            return false;
        }
        if (protocol != ProxyProtocol.Socks4 && (username.Length == 0) != (password.Length == 0))
        {
            message = "В строке прокси нужны логин и пароль вместе либо ни того, ни другого.";
            return false;
        }
        parsed = new ParsedProxy(host, port, protocol, useTls, username, password);
        message = "";
        return true;
    }

    private static bool TrySplit(string text, out string host, out string port, out string username, out string password)
    {
        host = port = username = password = "";
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return false;
        var at = text.LastIndexOf('@');
        string[] rest;
        if (at >= 0)
        {
            // user:password@host:port (the password may itself hold ':' or '@').
            var userInfo = text[..at];
            var colon = userInfo.IndexOf(':');
            (username, password) = colon < 0 ? (userInfo, "") : (userInfo[..colon], userInfo[(colon + 1)..]);
            if (TryHostAndRest(text[(at + 1)..], out host, out rest) && rest.Length == 1)
            {
                port = rest[0];
                return true;
            }
            // Not that form: the '@' may be part of the password in host:port:user:password.
            (host, username, password) = ("", "", "");
        }
        // host:port or host:port:user:password (the password may hold ':').
        if (!TryHostAndRest(text, out host, out rest) || rest.Length is not (1 or 3)) return false;
        port = rest[0];
        if (rest.Length == 3) (username, password) = (rest[1], rest[2]);
        return true;
    }

    private static bool TryHostAndRest(string text, out string host, out string[] rest)
    {
        host = "";
        rest = [];
        string tail;
        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']');
            if (close < 0) return false;
            host = text[1..close];
            tail = text[(close + 1)..];
            if (!tail.StartsWith(':')) return false;
            tail = tail[1..];
        }
        else
        {
            var colon = text.IndexOf(':');
            if (colon < 0) return false;
            host = text[..colon];
            tail = text[(colon + 1)..];
        }
        rest = tail.Split(':', 3);
        return host.Length > 0;
    }
}
