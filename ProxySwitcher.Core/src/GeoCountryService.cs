namespace ProxySwitcher.Core;

/// <summary>Looks up the client's own country from a geo-IP service that answers with a country code.</summary>
public sealed class GeoCountryService : IDisposable
{
    /// <summary>Answers the caller's ISO 3166-1 alpha-2 code as plain text.</summary>
    internal const string DefaultUrl = "https://ipapi.co/country/";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The service address: <c>PROXYSWITCHER_GEO_URL</c> over the built-in default.</summary>
    internal static string Url => Environment.GetEnvironmentVariable("PROXYSWITCHER_GEO_URL") is { Length: > 0 } url ? url : DefaultUrl;

    /// <summary>The client's country, or null when the service fails or names no known country.</summary>
    public async Task<CountryInfo?> GetClientCountryAsync(CancellationToken cancellationToken)
    {
        try
        {
            var code = (await _http.GetStringAsync(Url, cancellationToken)).Trim();
            return code.Length == 2 ? CountryCatalog.Find(code.ToUpperInvariant()) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException
                                       || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
