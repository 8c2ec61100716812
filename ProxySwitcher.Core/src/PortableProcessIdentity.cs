using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core;

/// <summary>
/// Ties a process id to one process: its start time (UTC FILETIME) and its image file. The returned lease keeps the
/// process open, so its id cannot pass to another process while the lease lives.
/// </summary>
public static class PortableProcessIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;

    /// <summary>Opens the process and checks that it started at <paramref name="identity"/> from
    /// <paramref name="expectedImagePath"/> (full path, case-insensitive); throws when it did not.</summary>
    public static IDisposable Require(int processId, long identity, string expectedImagePath, bool isCurrentProcess)
    {
        if (processId <= 0 || identity <= 0 || string.IsNullOrWhiteSpace(expectedImagePath))
            throw new ArgumentException("Invalid process identity.");
        if (isCurrentProcess && processId != Environment.ProcessId)
            throw new InvalidOperationException("The process id is not the current process.");
        var process = isCurrentProcess ? Process.GetCurrentProcess() : Process.GetProcessById(processId);
        SafeProcessHandle? handle = null;
        try
        {
            long startTime;
            string? imagePath;
            if (OperatingSystem.IsWindows())
            {
                // Limited query rights are enough to read another elevation level's process; the handle opened first
                // pins the id, so the start time and the image read below belong to the same process.
                handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, (uint)processId);
                if (handle.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!GetProcessTimes(handle, out startTime, out _, out _, out _))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                imagePath = QueryImagePath(handle);
            }
            else
            {
                startTime = process.StartTime.ToUniversalTime().ToFileTimeUtc();
                imagePath = process.MainModule?.FileName;
            }
            if (startTime != identity)
                throw new InvalidOperationException("The process start time differs.");
            if (imagePath is null ||
                !Path.GetFullPath(imagePath).Equals(Path.GetFullPath(expectedImagePath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The process image differs.");
            return new Lease(process, handle);
        }
        catch
        {
            handle?.Dispose();
            process.Dispose();
            throw;
        }
    }

    private static string QueryImagePath(SafeProcessHandle handle)
    {
        var buffer = new StringBuilder(32768);
        var length = buffer.Capacity;
        if (!QueryFullProcessImageName(handle, 0, buffer, ref length))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return buffer.ToString(0, length);
    }

    private sealed class Lease(Process process, SafeProcessHandle? handle) : IDisposable
    {
        public void Dispose()
        {
            handle?.Dispose();
            process.Dispose();
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref int size);
}
