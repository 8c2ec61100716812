namespace ProxySwitcher.Core;

public sealed record CountryInfo(string Code, string RussianName, string EnglishName, double? Latitude, double? Longitude)
{
    public string FlagAssetPath => $"Assets/Flags/{Code.ToLowerInvariant()}.png";
}
