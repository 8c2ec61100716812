using System.Globalization;
using System.Text;

namespace ProxySwitcher.Core;

/// <summary>
/// The ISO 3166-1 countries from Data/countries.csv (embedded): code, Russian name, English name, latitude and
/// longitude of the centre. Listed by Russian name, as the picker shows them.
/// </summary>
public static class CountryCatalog
{
    private static readonly Lazy<(IReadOnlyList<CountryInfo> All, Dictionary<string, CountryInfo> ByCode)> Data = new(Read);

    public static IEnumerable<CountryInfo> All => Data.Value.All;

    /// <summary>Case-insensitive alpha-2 lookup; null, blank or unknown codes give null.</summary>
    public static CountryInfo? Find(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : Data.Value.ByCode.GetValueOrDefault(code.Trim());

    private static (IReadOnlyList<CountryInfo>, Dictionary<string, CountryInfo>) Read()
    {
        using var stream = typeof(CountryCatalog).Assembly.GetManifestResourceStream("ProxySwitcher.Core.countries.csv")
            ?? throw new InvalidOperationException("The country list is missing from ProxySwitcher.Core.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var countries = new List<CountryInfo>();
        reader.ReadLine(); // header
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            var f = SplitCsv(line);
            countries.Add(new CountryInfo(f[0], f[1], f[2], ParseCoordinate(f[3]), ParseCoordinate(f[4])));
        }
        countries.Sort((a, b) => string.CompareOrdinal(a.RussianName, b.RussianName));
        return (countries, countries.ToDictionary(x => x.Code, StringComparer.OrdinalIgnoreCase));
    }

    private static double? ParseCoordinate(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>One CSV line (RFC 4180 quoting: a name may hold a comma).</summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }
}
