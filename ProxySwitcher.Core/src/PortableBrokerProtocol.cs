using System.Buffers.Binary;

namespace ProxySwitcher.Core;

/// <summary>One message on the broker pipe: its type, the request it belongs to (0 for the hello/ready exchange and
/// for notices) and its payload.</summary>
public sealed record PortableBrokerFrame(int Type, int RequestId, byte[] Payload);

/// <summary>
/// Frames between the GUI (pipe server) and the elevated broker (client). A frame is a 12-byte header (payload length,
/// type, request id; little-endian 32-bit each) and the payload. After the hello (1) and ready (2) the GUI sends
/// requests, each answered by an <see cref="Ok"/> or <see cref="Error"/> frame carrying the same request id.
/// </summary>
public static class PortableBrokerProtocol
{
    public const int Hello = 1;
    public const int Ready = 2;
    /// <summary>Request: start the engine; payload = the configuration JSON (UTF-8).</summary>
    public const int StartEngine = 3;
    /// <summary>Request: stop the session's engine.</summary>
    public const int StopEngine = 4;
    /// <summary>Request: set the offline guard; payload = the guarded AppSettings as JSON, empty to turn it off.</summary>
    public const int ConfigureGuard = 5;
    /// <summary>Request: remove the legacy installation; the Ok payload is one byte, 1 when nothing is left.</summary>
    public const int CleanupLegacy = 6;
    /// <summary>Request: stop every engine and end the broker.</summary>
    public const int Shutdown = 7;
    public const int Ok = 8;
    /// <summary>Answer to a failed request; payload = the message (UTF-8).</summary>
    public const int Error = 9;
    /// <summary>Notice (request id 0): the session's engine ended by itself; payload = its exit code (32-bit).</summary>
    public const int EngineExited = 10;

    /// <summary>Largest payload accepted or sent: a configuration with every allowed rule fits well within it.</summary>
    public const int MaxPayloadLength = 1024 * 1024;

    private const int HeaderLength = 12;

    /// <summary>The launch token: 64 hex digits (32 random bytes).</summary>
    public static bool IsHexToken(string value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    public static async Task WriteAsync(Stream pipe, int type, int requestId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // Header and payload go out in one write so a frame never interleaves with another writer's.
        var frame = new byte[HeaderLength + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), type);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), requestId);
        payload.Span.CopyTo(frame.AsSpan(HeaderLength));
        await pipe.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads one frame. Throws <see cref="EndOfStreamException"/> when the pipe ends (also mid-frame) and
    /// <see cref="InvalidDataException"/> for a malformed or oversized header.</summary>
    public static async Task<PortableBrokerFrame> ReadAsync(Stream pipe, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderLength];
        await pipe.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        var type = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
        if (length < 0 || length > MaxPayloadLength || type <= 0 || requestId < 0)
            throw new InvalidDataException("Malformed broker frame.");
        var payload = new byte[length];
        await pipe.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new PortableBrokerFrame(type, requestId, payload);
    }
}
