namespace ProxySwitcher.Core;

/// <summary>The latest release offered on a channel (format in ZipReleaseManifest.cs).</summary>
internal sealed record UpdateOffer(Version Version, Uri Package, long Length, string Sha256, DateTimeOffset? Expires)
{
    /// <summary>The regular channel's offer of an installer.</summary>
    internal const string InstallerDocument = "latest.json";
    /// <summary>The zip channel's offer of a portable package.</summary>
    internal const string PortableDocument = "latest-portable.json";

    internal bool IsExpired(DateTimeOffset now) => Expires is { } expires && expires <= now;

    /// <summary>Checks the signature of an offer document and returns its content; the package address resolves against the channel address.</summary>
    /// <exception cref="InvalidDataException">The content is not valid.</exception>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The signature does not match the channel's key.</exception>
    internal static UpdateOffer Verify(byte[] document, UpdateConfiguration configuration)
    {
        var payload = SignedDocument.Verify(document, configuration);
        return SignedDocument.Parse(payload, root =>
        {
            var package = new Uri(configuration.Address, SignedDocument.String(root, "url"));
            if (package.Scheme != Uri.UriSchemeHttps && package.Scheme != Uri.UriSchemeHttp)
                throw new InvalidDataException("The package address is not http(s).");
            DateTimeOffset? expires = root.TryGetProperty("expires", out var e) ? e.GetDateTimeOffset() : null;
            return new UpdateOffer(SignedDocument.Version(root, "version"), package,
                SignedDocument.Length(root, "length"), SignedDocument.Sha256(root, "sha256"), expires);
        });
    }
}
