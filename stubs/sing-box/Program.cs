// Plain stand-in of the sing-box engine, for tests and tries on machines without the real one. It is not sing-box
// and routes nothing: `run -c FILE` reads the configuration and serves its clash_api (the address and secret in
// experimental.clash_api) until killed; `check -c FILE` parses the configuration and exits 0 or 1. It holds no
// connections, so /connections reports an empty list and zero totals.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 3 || args[1] != "-c" || args[0] is not ("run" or "check"))
{
    Console.Error.WriteLine("usage: sing-box run|check -c FILE");
    return 1;
}

JsonObject config;
try
{
    config = JsonNode.Parse(File.ReadAllText(args[2])) as JsonObject ?? throw new JsonException("the configuration is not a JSON object");
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine("FATAL decode config at " + args[2] + ": " + ex.Message);
    return 1;
}

if (args[0] == "check")
    return 0;

var clash = config["experimental"]?["clash_api"];
var controller = clash?["external_controller"]?.GetValue<string>();
var secret = clash?["secret"]?.GetValue<string>() ?? "";
Console.WriteLine("INFO sing-box stand-in started");
if (string.IsNullOrEmpty(controller))
{
    await Task.Delay(Timeout.Infinite);
    return 0;
}

using var listener = new HttpListener();
listener.Prefixes.Add("http://" + controller + "/");
try
{
    listener.Start();
}
catch (HttpListenerException ex)
{
    Console.Error.WriteLine("FATAL start clash_api on " + controller + ": " + ex.Message);
    return 1;
}
Console.WriteLine("INFO clash_api listening on " + controller);

while (true)
{
    HttpListenerContext context;
    try
    {
        context = await listener.GetContextAsync();
    }
    catch (HttpListenerException)
    {
        // A client that went away while its request was being accepted; the controller keeps serving.
        continue;
    }
    _ = Task.Run(() => Answer(context, secret));
}

static void Answer(HttpListenerContext context, string secret)
{
    var response = context.Response;
    try
    {
        var (status, body) = Route(context.Request, secret);
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
    catch (HttpListenerException)
    {
    }
    finally
    {
        response.Close();
    }
}

static (int Status, string Body) Route(HttpListenerRequest request, string secret)
{
    // clash_api refuses a request without "Authorization: Bearer <secret>" when a secret is set.
    if (secret.Length > 0 && request.Headers["Authorization"] != "Bearer " + secret)
        return (401, """{"message":"Unauthorized"}""");
    var path = request.Url!.AbsolutePath;
    return (request.HttpMethod, path) switch
    {
        ("GET", "/version") => (200, """{"version":"sing-box stand-in","premium":true,"meta":true}"""),
        ("GET", "/connections") => (200, """{"downloadTotal":0,"uploadTotal":0,"connections":[],"memory":0}"""),
        _ => (404, """{"message":"Resource not found"}"""),
    };
}
