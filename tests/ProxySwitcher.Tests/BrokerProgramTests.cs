using System.Diagnostics;

namespace ProxySwitcher.Tests;

public class BrokerProgramTests
{
    private const string Token = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    /// <summary>
    /// Every malformed launch line ends with the invocation exit code 64 before any pipe is opened.
    /// (Run through the dotnet host, the image name is never ProxySwitcher.Broker.exe, which the
    /// program refuses with 64 too.)
    /// </summary>
    [Fact]
    public void BadInvocationExits64()
    {
        string[][] cases =
        [
            [],
            ["--broker", "1234", "5678"],
            ["--service", "1234", "5678", Token],
            ["--broker", "0", "5678", Token],
            ["--broker", "-5", "5678", Token],
            ["--broker", "12a", "5678", Token],
            ["--broker", "1234", "0", Token],
            ["--broker", "1234", "5678", "not-hex"],
            ["--broker", "1234", "5678", Token[..10]],
        ];
        string broker = Path.Combine(AppContext.BaseDirectory, "ProxySwitcher.Broker.dll");
        foreach (var args in cases)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(broker);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(30_000), string.Join(' ', args));
            Assert.True(process.ExitCode == 64, $"[{string.Join(' ', args)}] exited {process.ExitCode}");
        }
    }
}
