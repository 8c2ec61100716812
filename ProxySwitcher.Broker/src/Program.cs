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
            // Any exception from this call is swallowed, so startup goes on with the default DLL
            // search order.
            SetDefaultDllDirectories(0x00000A00);
        }
        catch
        {
        }

        // Exactly four arguments. NumberStyles.None accepts plain digits only, with no sign,
        // spaces or separators, and both numbers must be positive.
        if (args.Length != 4 ||
            args[0] != "--broker" ||
            !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) ||
            processId <= 0 ||
            !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var identityLength) ||
            identityLength <= 0 ||
            !PortableBrokerProtocol.IsHexToken(args[3]))
            return ExitInvocation;
        var launchToken = args[3];
        var tokenBytes = Convert.FromHexString(launchToken);
        var implementation = Environment.ProcessPath ?? "";
        // The broker only runs when its own image file has this name, compared case-insensitively.
        if (!Path.GetFileName(implementation).Equals("ProxySwitcher.Broker.exe", StringComparison.OrdinalIgnoreCase))
            return ExitInvocation;

        var currentProcessId = Environment.ProcessId;
        long currentStartTime;
        uint currentSessionId;
        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            currentStartTime = currentProcess.StartTime.ToUniversalTime().ToFileTimeUtc();
            // The checked cast throws on a negative session id, which ends in ExitInvocation. The
            // lease below is disposed at the end of this block, so it only confirms the current
            // process's own identity here.
            currentSessionId = checked((uint)currentProcess.SessionId);
            using var currentLease = PortableProcessIdentity.Require(currentProcessId, currentStartTime, implementation, true);
        }
        catch
        {
            return ExitInvocation;
        }

        string? appDirectory;
        string? releaseDirectory;
        string? packageRoot;
        string hostPath;
        string engine;
        byte[] releaseManifestDigest;
        try
        {
            // Expected layout: <packageRoot>/releases/<version>/app/ProxySwitcher.Broker.exe. Any
            // other shape fails as ExitRelease.
            appDirectory = Path.GetDirectoryName(Path.GetFullPath(implementation));
            if (appDirectory == null) throw new IOException();
            if (!Path.GetFileName(appDirectory).Equals("app", StringComparison.OrdinalIgnoreCase)) throw new IOException();
            releaseDirectory = Path.GetDirectoryName(appDirectory);
            if (releaseDirectory == null) throw new IOException();
            var versionDirectory = Path.GetDirectoryName(releaseDirectory) ?? throw new IOException();
            if (!Path.GetFileName(versionDirectory).Equals("releases", StringComparison.OrdinalIgnoreCase)) throw new IOException();
            packageRoot = Path.GetDirectoryName(versionDirectory);
            if (packageRoot == null) throw new IOException();
            ZipArchivePolicy.VerifyLocalRoot(packageRoot);
            var updateConfiguration = ZipUpdateChannel.CreateConfiguration();
            var manifestBytes = await File.ReadAllBytesAsync(Path.Combine(releaseDirectory, "release.json")).ConfigureAwait(false);
            var manifest = ZipReleaseManifest.VerifyInstalled(manifestBytes, updateConfiguration);
            // The release folder name must equal the three-part manifest version, such as "1.4.2".
            // The release manifest, the bootstrap manifest and the root launcher file must all
            // agree on the same launcher length and hash.
            if (!Path.GetFileName(releaseDirectory).Equals(manifest.Version.ToString(3), StringComparison.OrdinalIgnoreCase) ||
                manifest.LauncherLength != 411136L ||
                manifest.LauncherSha256 != "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768")
                throw new IOException();
            var bootstrapBytes = await File.ReadAllBytesAsync(Path.Combine(packageRoot, "bootstrap.json")).ConfigureAwait(false);
            var bootstrap = ZipReleaseManifest.VerifyInstalled(bootstrapBytes, updateConfiguration);
            if (bootstrap.LauncherLength != 411136L || bootstrap.LauncherSha256 != "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768")
                throw new IOException();
            VerifyPinnedFile(Path.Combine(packageRoot, "ProxySwitcher.exe"), 411136L, "44972ceb1bed33041cbc5db1875db5b7a10bb28a5f3b76b253836d77dfc36768");
            hostPath = Path.Combine(appDirectory, "ProxySwitcher.exe");
            engine = Path.Combine(releaseDirectory, "engine", "sing-box.exe");
            VerifyManifestEntry(manifest, "app/ProxySwitcher.exe", hostPath);
            VerifyManifestEntry(manifest, "app/ProxySwitcher.Broker.exe", implementation);
            VerifyManifestEntry(manifest, "engine/sing-box.exe", engine);
            // The digest covers the manifest bytes exactly as read. It is sent in the handshake.
            releaseManifestDigest = SHA256.HashData(manifestBytes);
            updateConfiguration = null;
            manifestBytes = null;
            manifest = null;
        }
        catch
        {
            return ExitRelease;
        }

        IDisposable? implementationLease = null;
        NamedPipeClientStream? pipe = null;
        try
        {
            // This lease on the parent lives for the whole session through sessionLease.
            implementationLease = PortableProcessIdentity.Require(processId, identityLength, hostPath, false);
            // At Identification level the server can identify this client but cannot impersonate
            // it.
            pipe = new NamedPipeClientStream(".", "ProxySwitcher.Broker." + launchToken, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await pipe.ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            // A matching pipe name alone is not enough. The server end must belong to the parent
            // id passed on the command line.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var peerProcessId) || peerProcessId != processId)
                throw new IOException();
        }
        catch
        {
            pipe?.Dispose();
            implementationLease?.Dispose();
            return ExitPeer;
        }

        // On success, ownership of the lease and the pipe moves to these using scopes.
        using var sessionLease = implementationLease;
        await using (pipe)
        {
            try
            {
                // Hello layout (96 bytes): 0 own pid, 4 start FILETIME, 12 session id, 16 token,
                // 48 manifest digest, 80 parent pid, 84 parent identity length, 92 zero.
                var memory = new byte[96];
                BinaryPrimitives.WriteUInt32LittleEndian(memory, unchecked((uint)currentProcessId));
                BinaryPrimitives.WriteInt64LittleEndian(memory.AsSpan(4), currentStartTime);
                BinaryPrimitives.WriteUInt32LittleEndian(memory.AsSpan(12), currentSessionId);
                tokenBytes.CopyTo(memory.AsSpan(16, 32));
                releaseManifestDigest.CopyTo(memory.AsSpan(48, 32));
                BinaryPrimitives.WriteUInt32LittleEndian(memory.AsSpan(80), unchecked((uint)processId));
                BinaryPrimitives.WriteInt64LittleEndian(memory.AsSpan(84), identityLength);
                // Sending the hello and reading the reply share one 90-second budget.
                using var handshakeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await PortableBrokerProtocol.WriteAsync(pipe, 1, 0, memory, handshakeTimeout.Token).ConfigureAwait(false);
                var ready = await PortableBrokerProtocol.ReadAsync(pipe, handshakeTimeout.Token).ConfigureAwait(false);
                // The reply is 48 bytes: the echoed token, then the parent pid at 32, the identity
                // length at 36, and zero at 44. FixedTimeEquals returns false on a length
                // mismatch.
                if (ready.Type != 2 || ready.RequestId != 0 || ready.Payload.Length != 48 ||
                    !CryptographicOperations.FixedTimeEquals(ready.Payload.AsSpan(0, 32), tokenBytes) ||
                    BinaryPrimitives.ReadUInt32LittleEndian(ready.Payload.AsSpan(32)) != processId ||
                    BinaryPrimitives.ReadInt64LittleEndian(ready.Payload.AsSpan(36)) != identityLength ||
                    BinaryPrimitives.ReadUInt32LittleEndian(ready.Payload.AsSpan(44)) != 0)
                    return ExitHandshake;
            }
            catch
            {
                return ExitHandshake;
            }

            await using (var session = new BrokerSessionHost(pipe, appDirectory, engine, packageRoot, processId))
            {
                await session.RunAsync().ConfigureAwait(false);
                return ExitSuccess;
            }
        }
    }

    private static void VerifyManifestEntry(ZipReleaseOffer offer, string relativePath, string fullPath)
    {
        // SingleOrDefault throws on duplicate entries. Path matching is exact and case-sensitive.
        var file = offer.Files.SingleOrDefault(f => f.Path == relativePath) ?? throw new IOException("Missing manifest entry: " + relativePath);
        VerifyPinnedFile(fullPath, file.Length, file.Sha256);
    }

    private static void VerifyPinnedFile(string fullPath, long expectedLength, string expectedSha256)
    {
        // FileShare.Read keeps writers out while hashing. The length check rejects wrong-size
        // files before any hashing.
        using var fileState = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (fileState.Length != expectedLength) throw new IOException("Length mismatch.");
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(fileState), Convert.FromHexString(expectedSha256))) throw new IOException("Hash mismatch.");
    }

}
