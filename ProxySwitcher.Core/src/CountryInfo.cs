namespace ProxySwitcher.Core;

/// <summary>An ISO 3166-1 country: alpha-2 code, names, and the centre used to place it on the route map.</summary>
public sealed record CountryInfo(string Code, string RussianName, string EnglishName, double? Latitude, double? Longitude)
{
    public string FlagAssetPath => $"Assets/Flags/{Code.ToLowerInvariant()}.png";

    /// <summary>The country picker is an editable ComboBox; its text is the Russian name.</summary>
    public override string ToString() => RussianName;
}
