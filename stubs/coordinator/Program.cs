// Plain stand-in of the root launcher <root>/ProxySwitcher.exe (the update coordinator), for tries on machines without
// the real one. It is not that launcher (the broker pins the real one by hash) and checks no signature; its "status
// window" is console output. It starts the GUI that <root>/bootstrap.json names (releases/<x.y.z>/app/ProxySwitcher.exe)
// and waits for it to exit. If the GUI left a hand-off (pending/handoff.json, see PortableUserUpdateTransaction) and
// armed the status for the same attempt (pending/status.json), it moves pending/<x.y.z> into releases/, puts
// pending/bootstrap.json at <root>/bootstrap.json, removes pending/ and starts the new GUI.
// usage: ProxySwitcher [ROOT]   (ROOT: the package root, by default the folder this program is in)
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
var pending = Path.Combine(root, "pending");

// A hand-off left while no launcher waited for the GUI is installed before the GUI starts.
Install();
while (true)
{
    if (RunGui() is not { } exitCode) return 1;
    if (!Install()) return exitCode;
}

int? RunGui()
{
    try
    {
        // bootstrap.json is a signed envelope; the stand-in reads the version from its payload without checking it.
        using var envelope = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "bootstrap.json")));
        var payload = Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!);
        using var bootstrap = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
        var gui = Path.Combine(root, "releases", bootstrap.RootElement.GetProperty("version").GetString()!, "app", "ProxySwitcher.exe");
        Console.WriteLine("coordinator: starting " + gui);
        using var process = Process.Start(new ProcessStartInfo(gui) { WorkingDirectory = Path.GetDirectoryName(gui)! })!;
        process.WaitForExit();
        return process.ExitCode;
    }
    catch (Exception e) when (e is IOException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException or Win32Exception)
    {
        Console.Error.WriteLine("coordinator: cannot start the GUI: " + e.Message);
        return null;
    }
}

bool Install()
{
    var handoffPath = Path.Combine(pending, "handoff.json");
    if (!File.Exists(handoffPath)) return false;
    try
    {
        using var handoff = JsonDocument.Parse(File.ReadAllBytes(handoffPath));
        using var status = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(pending, "status.json")));
        var version = handoff.RootElement.GetProperty("version").GetString()!;
        if (status.RootElement.GetProperty("state").GetString() != "armed"
            || status.RootElement.GetProperty("id").GetString() != handoff.RootElement.GetProperty("id").GetString())
        {
            Console.Error.WriteLine("coordinator: the hand-off does not match the armed status; nothing installed.");
            return false;
        }
        Console.WriteLine("coordinator: installing " + version + "…");
        var target = Path.Combine(root, "releases", version);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(Path.Combine(pending, version), target);
        File.Move(Path.Combine(pending, "bootstrap.json"), Path.Combine(root, "bootstrap.json"), true);
        Directory.Delete(pending, true);
        Console.WriteLine("coordinator: " + version + " installed.");
        return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
    {
        Console.Error.WriteLine("coordinator: installing failed: " + e.Message);
        return false;
    }
}
