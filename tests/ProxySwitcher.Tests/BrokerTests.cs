using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ProxySwitcher.Core;

namespace ProxySwitcher.Tests;

public class BrokerTests
{
    /// <summary>
    /// This bounds every reply and the session shutdown, so a hang fails the test instead of
    /// blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Frames_RoundTrip_AndMalformedOrOversizedFramesAreRefused()
    {
        var stream = new MemoryStream();
        // Two frames are written back to back, the second with an empty payload, so reading must
        // find each frame's boundary from its header.
        await PortableBrokerProtocol.WriteAsync(stream, 3, 7, "{}"u8.ToArray(), default);
        await PortableBrokerProtocol.WriteAsync(stream, 8, 7, Array.Empty<byte>(), default);
        stream.Position = 0;
        foreach (var (type, payload) in new[] { (3, "{}"), (8, "") })
        {
            var frame = await PortableBrokerProtocol.ReadAsync(stream, default);
            Assert.Equal((type, 7, payload), (frame.Type, frame.RequestId, Encoding.UTF8.GetString(frame.Payload)));
        }

        // Builds a raw header from 32-bit ints. The bad cases show the field order is payload
        // length, type, request id.
        static byte[] Header(params int[] fields) => fields.SelectMany(BitConverter.GetBytes).ToArray();
        // Each header breaks one rule: a length one over MaxPayloadLength, a negative length, type
        // 0, and a negative request id.
        foreach (var bad in new[] { Header(PortableBrokerProtocol.MaxPayloadLength + 1, 3, 1), Header(-1, 3, 1), Header(0, 0, 1), Header(0, 3, -1) })
            await Assert.ThrowsAsync<InvalidDataException>(() => PortableBrokerProtocol.ReadAsync(new MemoryStream(bad), default));
        // This header is valid but promises 10 payload bytes while only 4 follow, so the read hits
        // end of stream instead of a format error.
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            PortableBrokerProtocol.ReadAsync(new MemoryStream(Header(10, 3, 1).Concat(new byte[4]).ToArray()), default));
        // 32 random bytes give 64 hex characters in upper case, so upper case must be accepted.
        Assert.True(PortableBrokerProtocol.IsHexToken(Convert.ToHexString(RandomNumberGenerator.GetBytes(32))));
        // The empty string, 63 and 65 characters, and 64 non-hex characters are all refused.
        Assert.DoesNotContain(new[] { "", new string('a', 63), new string('a', 65), new string('g', 64) }, PortableBrokerProtocol.IsHexToken);
    }

    [Fact]
    public async Task HelloReady_AcceptsTheBrokersHello_AndRefusesAWrongToken()
    {
        var token = RandomNumberGenerator.GetBytes(32);
        const long parentIdentity = 133_000_000_000_000_000;
        foreach (var rightToken in new[] { true, false })
        {
            var (server, client) = await PipePairAsync();
            await using (server)
            await using (client)
            {
                // The GUI side starts reading before the hello is written; it gets back the
                // broker's process id and identity.
                var gui = AppLifetimePortableEngineBroker.CompleteHandshakeAsync(server, token, Environment.ProcessId,
                    parentIdentity, 1, null, default);
                // The hello exactly as the broker (ProxySwitcher.Broker/src/Program.cs) builds it.
                var hello = new byte[96];
                // The hello is 96 bytes: broker pid at 0, identity at 4, the uint 1 at 12, and the
                // token at 16 to 47. Then come SHA-256 of "release" at 48 to 79, the GUI pid at 80
                // and the parent identity at 84; the last 4 bytes stay zero.
                BinaryPrimitives.WriteUInt32LittleEndian(hello, 4242);
                BinaryPrimitives.WriteInt64LittleEndian(hello.AsSpan(4), 133_000_000_000_000_001);
                BinaryPrimitives.WriteUInt32LittleEndian(hello.AsSpan(12), 1);
                (rightToken ? token : RandomNumberGenerator.GetBytes(32)).CopyTo(hello.AsSpan(16, 32));
                SHA256.HashData("release"u8).CopyTo(hello.AsSpan(48, 32));
                BinaryPrimitives.WriteUInt32LittleEndian(hello.AsSpan(80), (uint)Environment.ProcessId);
                BinaryPrimitives.WriteInt64LittleEndian(hello.AsSpan(84), parentIdentity);
                // The hello goes out as frame type 1 with request id 0.
                await PortableBrokerProtocol.WriteAsync(client, 1, 0, hello, default);
                if (!rightToken)
                {
                    // A token that differs from the expected one makes the handshake throw rather
                    // than return.
                    await Assert.ThrowsAsync<InvalidDataException>(() => gui);
                    continue;
                }
                Assert.Equal((4242, 133_000_000_000_000_001), await gui);
                // The ready reply is frame type 2, id 0, 48 bytes. It echoes the token, then holds
                // the GUI pid at 32, the parent identity at 36 and a zero uint at 44.
                var ready = await PortableBrokerProtocol.ReadAsync(client, default);
                var p = ready.Payload; // checked as the broker checks it
                Assert.True(ready.Type == 2 && ready.RequestId == 0 && p.Length == 48 && p.AsSpan(0, 32).SequenceEqual(token) &&
                    BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(32)) == Environment.ProcessId &&
                    BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(36)) == parentIdentity && BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(44)) == 0);
            }
        }
    }

    [Fact]
    public async Task SessionHost_RunsTheEngineOnRequest_AndTheEngineIsGoneOnceThePipeCloses()
    {
        var root = Directory.CreateTempSubdirectory("ps-broker-");
        try
        {
            var (server, client) = await PipePairAsync();
            var port = Peer.FreePort();
            Task run;
            // The host serves the client end of the pipe; the test plays the GUI on the server
            // end.
            await using (var host = new BrokerSessionHost(client, root.FullName, SingBoxStandIn.EnginePath, root.FullName, Environment.ProcessId))
            {
                run = host.RunAsync();
                // A payload that isn't JSON gets an Error frame. The session stays usable, since
                // the next request on the same pipe succeeds.
                Assert.Equal(PortableBrokerProtocol.Error, (await RequestAsync(server, PortableBrokerProtocol.StartEngine, "not json", 1)).Type);

                var config = "{\"experimental\":{\"clash_api\":{\"external_controller\":\"127.0.0.1:" + port + "\",\"secret\":\"s\"}}}";
                var started = await RequestAsync(server, PortableBrokerProtocol.StartEngine, config, 2);
                Assert.Equal((PortableBrokerProtocol.Ok, 2), (started.Type, started.RequestId));
                // The answer comes once the engine has settled; the stand-in may still be opening its controller.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        using var engineUp = new TcpClient();
                        await engineUp.ConnectAsync("127.0.0.1", port);
                        break;
                    }
                    catch (SocketException) when (attempt < 100)
                    {
                        await Task.Delay(100);
                    }
                }
                // Closing the GUI end must end the session within Wait.
                await server.DisposeAsync();
                await run.WaitAsync(Wait);
                // The configuration holds the proxy's credentials: not left on disk once the session ends.
                Assert.Empty(Directory.GetFiles(Path.Combine(root.FullName, "broker")));
                await client.DisposeAsync();
            }
            // After the host is disposed nothing may listen on the controller port, which shows
            // the engine process is gone.
            using var probe = new TcpClient();
            await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", port));
        }
        finally
        {
            root.Delete(true);
        }
    }

    [Fact]
    public void StatusText_NamesTheFailure_AndStaysQuietOtherwise()
    {
        // Every state other than Failed yields no text, whatever the phase.
        foreach (var state in Enum.GetValues<AppLifetimeBrokerState>().Where(s => s != AppLifetimeBrokerState.Failed))
            Assert.Null(PortableBrokerStatusText.FailureText(state, true, AppLifetimePortableEngineBroker.PhaseShutdown, 0));
        // The broker's exit code names the check that stopped it, even after it was ready; without one, the step it reached.
        var cases = new (bool Ready, string Phase, int? Exit, string Text)[]
        {
            (false, "connect", 64, "неверными параметрами"), (true, "session", 65, "Файлы приложения не прошли проверку"),
            (false, "connect", 66, "не смог связаться"), (false, "handshake", 67, "не подтвердил подключение"),
            (true, "session", 0, "неожиданно остановился"), (false, AppLifetimePortableEngineBroker.PhaseLaunch, null, "Не удалось запустить"),
            (false, AppLifetimePortableEngineBroker.PhaseHandshake, null, "проверку подлинности"), (false, "connect", null, "не запустился"),
        };
        // Each case needs only a phrase to appear, not the whole message.
        foreach (var c in cases)
            Assert.Contains(c.Text, PortableBrokerStatusText.FailureText(AppLifetimeBrokerState.Failed, c.Ready, c.Phase, c.Exit));
    }

    private static async Task<PortableBrokerFrame> RequestAsync(Stream pipe, int type, string payload, int id)
    {
        await PortableBrokerProtocol.WriteAsync(pipe, type, id, Encoding.UTF8.GetBytes(payload), default);
        return await PortableBrokerProtocol.ReadAsync(pipe, default).WaitAsync(Wait);
    }

    private static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePairAsync()
    {
        // A random 64-hex suffix keeps pipe names distinct between tests.
        var name = "ProxySwitcher.Broker." + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends connect concurrently; the client gives up after 5000 ms.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        return (server, client);
    }
}
