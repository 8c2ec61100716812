namespace ProxySwitcher.Core;

public sealed class UpdatePackageCache
{
    public UpdatePackageCache(string? directory = null) => throw new NotImplementedException();
}
