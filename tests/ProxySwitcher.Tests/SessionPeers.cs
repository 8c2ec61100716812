using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProxySwitcher.Tests;

/// <summary>A small HTTP answer on 127.0.0.1; a null body answers 500.</summary>
internal sealed class LocalAnswer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalAnswer(Func<HttpListenerContext, string?> answer)
    {
        Url = $"http://127.0.0.1:{Peer.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = answer(context);
                context.Response.StatusCode = body is null ? 500 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}

/// <summary>A real proxy from Debian's packages on a free 127.0.0.1 port, killed with its temp folder.</summary>
internal sealed class Peer : IDisposable
{
    private readonly Process _process;
    private readonly string _directory = Directory.CreateTempSubdirectory("proxyswitcher-peer-").FullName;

    private Peer(string program, Func<int, string, IEnumerable<string>> arguments)
    {
        Port = FreePort();
        var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments(Port, _directory))
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        Dispose();
        throw new InvalidOperationException(program + " did not listen.");
    }

    public int Port { get; }

    public static Peer Tinyproxy(string user, string password) => new("tinyproxy", (port, directory) =>
    {
        var config = Path.Combine(directory, "tinyproxy.conf");
        File.WriteAllText(config, $"Port {port}\nListen 127.0.0.1\nTimeout 30\nMaxClients 20\nLogLevel Critical\nBasicAuth {user} {password}\n");
        return ["-d", "-c", config];
    });

    public static Peer Microsocks(string user, string password) =>
        new("microsocks", (port, _) => ["-i", "127.0.0.1", "-p", port.ToString(), "-u", user, "-P", password]);

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        try
        {
            _process.Kill();
            _process.WaitForExit();
        }
        catch (InvalidOperationException)
        {
        }
        _process.Dispose();
        Directory.Delete(_directory, true);
    }
}
