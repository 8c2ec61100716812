namespace ProxySwitcher.Core;

public sealed class PremiumFeatureState
{
    public static string PackageIncompleteMessage => throw new NotImplementedException();
    public bool Allowed { get; init; }
    public string Message { get; init; } = "";
    public bool RequiredComponentsComplete { get; init; }
    /// <summary>The feature state of the package at <paramref name="portableRoot"/> (null: not a portable package).</summary>
    public static PremiumFeatureState ForPackage(string? portableRoot) => throw new NotImplementedException();
}
