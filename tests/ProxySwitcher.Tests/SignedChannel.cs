using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProxySwitcher.Tests;

/// <summary>An update channel for the tests: the files of a folder served on 127.0.0.1, and documents signed as the publisher signs them.</summary>
internal sealed class SignedChannel : IDisposable
{
    /// <summary>
    /// Null members are left out of the payload, so the signed bytes hold only the fields that were
    /// set.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpListener _server = new();
    private readonly string _folder;

    public SignedChannel(string folder)
    {
        _folder = folder;
        Url = $"http://127.0.0.1:{Peer.FreePort()}/";
        _server.Prefixes.Add(Url);
        _server.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The signed document of <paramref name="payload"/>; <paramref name="alter"/> changes the payload after signing.</summary>
    public static byte[] Sign(ECDsa key, object payload, Func<byte[], byte[]>? alter = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson);
        // IEEE P1363 format: r and s concatenated at fixed width, 64 bytes for P-256.
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // alter changes only the encoded payload; the signature still covers the original bytes,
        // so a verifier must reject the result.
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(alter?.Invoke(bytes) ?? bytes), signature = Convert.ToBase64String(signature) });
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _server.GetContextAsync(); } catch { return; }
            // The URL path maps to a file under the folder; a missing file answers 404.
            var path = Path.Combine(_folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _server.Close();
}
