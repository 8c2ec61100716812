namespace ProxySwitcher.Core;

public static class ZipReleaseManifest
{
    public static ZipReleaseOffer VerifyInstalled(byte[] manifestBytes, UpdateConfiguration configuration) => throw new NotImplementedException();
}
