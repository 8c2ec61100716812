namespace ProxySwitcher.Core;

public sealed record PortableBrokerFrame(int Type, int RequestId, byte[] Payload);

public static class PortableBrokerProtocol
{
    public static bool IsHexToken(string value) => throw new NotImplementedException();
    public static Task WriteAsync(Stream pipe, int type, int requestId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) => throw new NotImplementedException();
    public static Task<PortableBrokerFrame> ReadAsync(Stream pipe, CancellationToken cancellationToken) => throw new NotImplementedException();
}
