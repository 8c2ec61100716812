/*
 * Starts the broker: it validates its arguments and its own process, checks the installed release
 * layout and pinned files against the signed manifests, then connects to the parent's named pipe
 * and runs a session over it. The stages run in a fixed order, and each returns its own exit code
 * on failure, so a caller can tell which stage stopped the broker. Values gathered early (token
 * bytes, start time, session id, manifest digest) are written into the hello message. A lease on
 * the parent process is held until the session ends.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using ProxySwitcher.Core;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Broker;

internal static class Program
{
    /// <summary>
    /// Exit codes: 0 means the session ran to its end; 64 to 67 mark the first stage that failed.
    /// </summary>
    private const int ExitSuccess = 0;
    private const int ExitInvocation = 64;
    private const int ExitRelease = 65;
    private const int ExitPeer = 66;
    private const int ExitHandshake = 67;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    private static async Task<int> Main(string[] args)
    {
        try
        {
            // Limits where later DLL loads are searched for. Any exception from the call is
            // swallowed so startup goes on.
            SetDefaultDllDirectories(0x00000A00);
        }
        catch
        {
        }

        // Exactly four arguments are accepted: "--broker", a positive parent pid, a positive
        // parent identity value and a hex token. NumberStyles.None rejects signs and whitespace,
        // so "-5" or " 12" fail.
        if (args.Length != 4 ||
            args[0] != "--broker" ||
            !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parentProcessId) ||
            parentProcessId <= 0 ||
            !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var parentIdentity) ||
            parentIdentity <= 0 ||
            !PortableBrokerProtocol.IsHexToken(args[3]))
            return ExitInvocation;
        var launchToken = args[3];
        // The handshake copies these bytes into a 32-byte slot and compares them with 32 echoed
        // bytes. A longer token makes CopyTo throw and a shorter one fails the compare, so only a
        // 64-character hex token can complete the handshake.
        var tokenBytes = Convert.FromHexString(launchToken);
        // A null process path becomes "", which fails the file-name check below.
        var brokerPath = Environment.ProcessPath ?? "";
        if (!Path.GetFileName(brokerPath).Equals("ProxySwitcher.Broker.exe", StringComparison.OrdinalIgnoreCase))
            return ExitInvocation;

        var currentProcessId = Environment.ProcessId;
        long currentStartTime;
        uint currentSessionId;
        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            // The start time is taken as a UTC FILETIME value, the same form sent in the hello
            // message.
            currentStartTime = currentProcess.StartTime.ToUniversalTime().ToFileTimeUtc();
            // The checked cast throws on a negative session id, which ends in ExitInvocation.
            currentSessionId = checked((uint)currentProcess.SessionId);
            // The lease is disposed when the block ends. Here it only matters that Require does
            // not throw.
            using var currentLease = PortableProcessIdentity.Require(currentProcessId, currentStartTime, brokerPath, true);
        }
        catch
        {
            return ExitInvocation;
        }

        string? appDirectory;
        string? releaseDirectory;
        string? packageRoot;
        string hostPath;
        string enginePath;
        byte[] releaseManifestDigest;
        try
        {
            // The broker must sit at <root>\releases\<version>\app\. For example,
            // C:\P\releases\1.2.3\app gives release directory C:\P\releases\1.2.3 and package root
            // C:\P.
            appDirectory = Path.GetDirectoryName(Path.GetFullPath(brokerPath));
            if (appDirectory == null) throw new IOException();
            if (!Path.GetFileName(appDirectory).Equals("app", StringComparison.OrdinalIgnoreCase)) throw new IOException();
            releaseDirectory = Path.GetDirectoryName(appDirectory);
            if (releaseDirectory == null) throw new IOException();
            var releasesDirectory = Path.GetDirectoryName(releaseDirectory) ?? throw new IOException();
            if (!Path.GetFileName(releasesDirectory).Equals("releases", StringComparison.OrdinalIgnoreCase)) throw new IOException();
            packageRoot = Path.GetDirectoryName(releasesDirectory);
            if (packageRoot == null) throw new IOException();
            ZipArchivePolicy.VerifyLocalRoot(packageRoot);
            var updateConfiguration = ZipUpdateChannel.CreateConfiguration();
            var manifestBytes = await File.ReadAllBytesAsync(Path.Combine(releaseDirectory, "release.json")).ConfigureAwait(false);
            var manifest = ZipReleaseManifest.VerifyInstalled(manifestBytes, updateConfiguration);
            // The release folder name must equal the manifest version in three parts, such as
            // "1.2.3". The manifest must also carry the pinned launcher length and digest.
            if (!Path.GetFileName(releaseDirectory).Equals(manifest.Version.ToString(3), StringComparison.OrdinalIgnoreCase) ||
                manifest.LauncherLength != 411136L ||
                manifest.LauncherSha256 != "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768")
                throw new IOException();
            // The root bootstrap manifest is checked with the same configuration. It must pin the
            // same launcher, and the launcher file at the root is then hashed against that pin.
            var bootstrapBytes = await File.ReadAllBytesAsync(Path.Combine(packageRoot, "bootstrap.json")).ConfigureAwait(false);
            var bootstrap = ZipReleaseManifest.VerifyInstalled(bootstrapBytes, updateConfiguration);
            if (bootstrap.LauncherLength != 411136L || bootstrap.LauncherSha256 != "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768")
                throw new IOException();
            VerifyPinnedFile(Path.Combine(packageRoot, "ProxySwitcher.exe"), 411136L, "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768");
            hostPath = Path.Combine(appDirectory, "ProxySwitcher.exe");
            enginePath = Path.Combine(releaseDirectory, "engine", "sing-box.exe");
            // The host, broker and engine files are each checked against their own manifest entry.
            VerifyManifestEntry(manifest, "app/ProxySwitcher.exe", hostPath);
            VerifyManifestEntry(manifest, "app/ProxySwitcher.Broker.exe", brokerPath);
            VerifyManifestEntry(manifest, "engine/sing-box.exe", enginePath);
            // The digest covers the exact manifest bytes read, so the parent can tell which
            // release the broker verified.
            releaseManifestDigest = SHA256.HashData(manifestBytes);
            updateConfiguration = null;
            manifestBytes = null;
            manifest = null;
        }
        catch
        {
            return ExitRelease;
        }

        IDisposable? parentLease = null;
        NamedPipeClientStream? pipe = null;
        try
        {
            // This lease is kept for the whole session; on success it passes to sessionLease.
            parentLease = PortableProcessIdentity.Require(parentProcessId, parentIdentity, hostPath, false);
            // The pipe name comes from the launch token. Identification level lets the server
            // learn the client's identity but not act as it.
            pipe = new NamedPipeClientStream(".", "ProxySwitcher.Broker." + launchToken, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await pipe.ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            // Only a pipe whose server process is the named parent is accepted.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var peerProcessId) || peerProcessId != parentProcessId)
                throw new IOException();
        }
        catch
        {
            // Neither object is under a using yet, so failure paths must dispose them here.
            pipe?.Dispose();
            parentLease?.Dispose();
            return ExitPeer;
        }

        using var sessionLease = parentLease;
        await using (pipe)
        {
            try
            {
                // Hello layout (96 bytes): 0 own pid, 4 start FILETIME, 12 session id, 16 token,
                // 48 manifest digest, 80 parent pid, 84 parent identity, 92 zero.
                var hello = new byte[96];
                BinaryPrimitives.WriteUInt32LittleEndian(hello, unchecked((uint)currentProcessId));
                BinaryPrimitives.WriteInt64LittleEndian(hello.AsSpan(4), currentStartTime);
                BinaryPrimitives.WriteUInt32LittleEndian(hello.AsSpan(12), currentSessionId);
                tokenBytes.CopyTo(hello.AsSpan(16, 32));
                releaseManifestDigest.CopyTo(hello.AsSpan(48, 32));
                BinaryPrimitives.WriteUInt32LittleEndian(hello.AsSpan(80), unchecked((uint)parentProcessId));
                BinaryPrimitives.WriteInt64LittleEndian(hello.AsSpan(84), parentIdentity);
                // One 90-second budget covers both the hello write and the reply read. Cancelling
                // it throws, which maps to ExitHandshake.
                using var handshakeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await PortableBrokerProtocol.WriteAsync(pipe, PortableBrokerProtocol.Hello, 0, hello, handshakeTimeout.Token).ConfigureAwait(false);
                var ready = await PortableBrokerProtocol.ReadAsync(pipe, handshakeTimeout.Token).ConfigureAwait(false);
                // The reply is 48 bytes: the echoed token, then the parent pid at 32, the parent
                // identity at 36, and zero at 44. FixedTimeEquals returns false on a length
                // mismatch.
                if (ready.Type != PortableBrokerProtocol.Ready || ready.RequestId != 0 || ready.Payload.Length != 48 ||
                    !CryptographicOperations.FixedTimeEquals(ready.Payload.AsSpan(0, 32), tokenBytes) ||
                    BinaryPrimitives.ReadUInt32LittleEndian(ready.Payload.AsSpan(32)) != parentProcessId ||
                    BinaryPrimitives.ReadInt64LittleEndian(ready.Payload.AsSpan(36)) != parentIdentity ||
                    BinaryPrimitives.ReadUInt32LittleEndian(ready.Payload.AsSpan(44)) != 0)
                    return ExitHandshake;
            }
            catch
            {
                return ExitHandshake;
            }

            // The session is disposed before the pipe that encloses it. The broker returns success
            // once RunAsync completes.
            await using (var session = new BrokerSessionHost(pipe, appDirectory, enginePath, packageRoot, parentProcessId))
            {
                await session.RunAsync().ConfigureAwait(false);
                return ExitSuccess;
            }
        }
    }

    /// <summary>
    /// Paths are matched ordinally and case-sensitively. A missing entry throws IOException, and
    /// duplicate entries make SingleOrDefault throw; either way the caller returns ExitRelease.
    /// </summary>
    private static void VerifyManifestEntry(ZipReleaseOffer offer, string relativePath, string fullPath)
    {
        var file = offer.Files.SingleOrDefault(f => f.Path == relativePath) ?? throw new IOException("Missing manifest entry: " + relativePath);
        VerifyPinnedFile(fullPath, file.Length, file.Sha256);
    }

    /// <summary>
    /// The file opens with FileShare.Read, so writers are blocked while it is hashed. Length is
    /// checked before the hash, and malformed hex in the expected digest throws from FromHexString.
    /// </summary>
    private static void VerifyPinnedFile(string fullPath, long expectedLength, string expectedSha256)
    {
        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != expectedLength) throw new IOException("Length mismatch.");
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expectedSha256))) throw new IOException("Hash mismatch.");
    }

}
