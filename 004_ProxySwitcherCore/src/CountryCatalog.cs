namespace ProxySwitcher.Core;

public static class CountryCatalog
{
    public static IEnumerable<CountryInfo> All => throw new NotImplementedException();
    public static CountryInfo? Find(string? code) => throw new NotImplementedException();
}
