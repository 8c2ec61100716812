using System.Diagnostics;

namespace ProxySwitcher.Tests;

public class BrokerProgramTests
{
    private const string Token = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    /// <summary>
    /// Every malformed launch line ends with the invocation exit code 64 before any pipe is opened, and so does a
    /// well-formed one from an image not named ProxySwitcher.Broker.exe. The program runs from a temp copy of its
    /// output whose apphost bears that name, so a well-formed line passes those checks and stops later, at the
    /// release layout (65): only the arguments decide the 64s.
    /// </summary>
    [Fact]
    public void BadInvocationExits64()
    {
        var folder = Directory.CreateTempSubdirectory("ps-broker-program-");
        try
        {
            var output = AppContext.BaseDirectory;
            foreach (var file in Directory.GetFiles(output, "*.dll").Concat(Directory.GetFiles(output, "ProxySwitcher.Broker.*.json")))
                File.Copy(file, Path.Combine(folder.FullName, Path.GetFileName(file)));
            var named = Path.Combine(folder.FullName, "ProxySwitcher.Broker.exe");
            File.Copy(Path.Combine(output, OperatingSystem.IsWindows() ? "ProxySwitcher.Broker.exe" : "ProxySwitcher.Broker"), named);
            var otherImage = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

            (string Program, string[] Args, int Exit)[] cases =
            [
                (named, ["--broker", "1234", "5678", Token], 65),
                (named, [], 64),
                (named, ["--service", "1234", "5678", Token], 64),
                (named, ["--broker", "0", "5678", Token], 64),
                (named, ["--broker", "12a", "5678", Token], 64),
                (named, ["--broker", "1234", "0", Token], 64),
                (named, ["--broker", "1234", "5678", "not-hex"], 64),
                (otherImage, [Path.Combine(folder.FullName, "ProxySwitcher.Broker.dll"), "--broker", "1234", "5678", Token], 64),
            ];
            foreach (var (program, args, exit) in cases)
            {
                var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in args)
                    start.ArgumentList.Add(arg);
                using var process = Process.Start(start)!;
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30_000), string.Join(' ', args));
                Assert.True(process.ExitCode == exit, $"{Path.GetFileName(program)} [{string.Join(' ', args)}] exited {process.ExitCode}");
            }
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
