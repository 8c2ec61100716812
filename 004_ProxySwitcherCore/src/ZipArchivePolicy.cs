namespace ProxySwitcher.Core;

public static class ZipArchivePolicy
{
    public static void VerifyLocalRoot(string packageRoot) => throw new NotImplementedException();
}
