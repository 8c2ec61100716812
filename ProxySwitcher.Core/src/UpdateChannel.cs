using System.Security.Cryptography;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// The channel configuration read from update-channel.json beside the executable:
/// <c>{ "address": "https://host/channel/", "publicKey": "&lt;base64 SubjectPublicKeyInfo of an ECDSA P-256 key&gt;" }</c>.
/// <see cref="Address"/> always ends with '/', so channel documents resolve beneath it.
/// </summary>
public sealed record UpdateConfiguration(Uri Address, byte[] PublicKey);

public static class UpdateChannel
{
    public const string FileName = "update-channel.json";

    /// <summary>Reads update-channel.json beside the executable; throws when it is missing or invalid.</summary>
    public static UpdateConfiguration CreateConfiguration() => CreateConfiguration(AppContext.BaseDirectory);

    /// <summary>Reads update-channel.json from <paramref name="directory"/>; throws when it is missing or invalid.</summary>
    public static UpdateConfiguration CreateConfiguration(string directory)
    {
        var path = Path.Combine(directory, FileName);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var address = new Uri(root.GetProperty("address").GetString()!, UriKind.Absolute);
            if (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp)
                throw new InvalidDataException("The channel address is not http(s).");
            if (!address.AbsolutePath.EndsWith('/')) address = new Uri(address.AbsoluteUri + "/");
            var key = Convert.FromBase64String(root.GetProperty("publicKey").GetString()!);
            // Importing proves the key is a P-256 public key before any document is checked with it.
            using (SignedDocument.ImportKey(key)) { }
            return new UpdateConfiguration(address, key);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            throw new InvalidDataException("The update channel configuration is missing or invalid: " + path, e);
        }
    }
}
