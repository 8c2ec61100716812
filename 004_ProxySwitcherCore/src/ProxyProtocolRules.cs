namespace ProxySwitcher.Core;

public static class ProxyProtocolRules
{
    public static void Validate(ProxyProtocol protocol, bool useTls) => throw new NotImplementedException();
}
