namespace ProxySwitcher.Tests;

/// <summary>Where the built stand-in of sing-box (stubs/sing-box) is: the test project references it, so it is built
/// with the tests in the same configuration, under stubs/sing-box/bin/&lt;configuration&gt;/&lt;framework&gt;/.</summary>
internal static class SingBoxStandIn
{
    /// <summary>The stand-in's executable (apphost), started directly as an engine path.</summary>
    public static string EnginePath { get; } = Locate();

    private static string Locate()
    {
        // The stand-in is a .NET program that the sessions kill; without diagnostics its runtime leaves no debug pipes
        // in the temp folder. Set before any engine starts, as every engine start goes through this path.
        Environment.SetEnvironmentVariable("DOTNET_EnableDiagnostics", "0");
        // The tests run from tests/ProxySwitcher.Tests/bin/<configuration>/<framework>/.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = output.Parent!;
        var root = configuration.Parent!.Parent!.Parent!.Parent!;
        var path = Path.Combine(root.FullName, "stubs", "sing-box", "bin", configuration.Name, output.Name,
            OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
        return File.Exists(path) ? path : throw new FileNotFoundException("The sing-box stand-in is not built.", path);
    }
}
