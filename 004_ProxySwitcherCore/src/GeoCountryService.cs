namespace ProxySwitcher.Core;

public sealed class GeoCountryService : IDisposable
{
    public Task<CountryInfo?> GetClientCountryAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
