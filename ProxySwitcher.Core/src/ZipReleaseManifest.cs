// Signed channel documents (all checked with the ECDSA P-256 key of update-channel.json, see UpdateChannel):
//   envelope  { "payload": "<base64 of the payload bytes>", "signature": "<base64 ECDSA P-256/SHA-256, IEEE P1363 r||s>" }
//             The signature covers the exact decoded payload bytes; the payload is UTF-8 JSON (SignedDocument).
//   offers    <address>latest.json (installer) and <address>latest-portable.json (zip package), payload
//             { "version": "1.0.3", "url": "<absolute or relative to the address>", "length": 123,
//               "sha256": "<64 lower-case hex>", "expires": "2026-12-31T00:00:00Z" (optional) }       (UpdateOffer)
//   releases  release.json (in releases/<x.y.z>/) and bootstrap.json (in the package root), payload
//             { "version": "1.0.2", "launcherLength": 411136, "launcherSha256": "<64 lower-case hex>",
//               "files": [ { "path": "app/ProxySwitcher.exe", "length": 1, "sha256": "<64 lower-case hex>" } ] }
//             Paths are relative, '/'-separated, without empty, "." or ".." segments, unique.  (ZipReleaseOffer)
//   changelog <address>changelog.json, payload
//             { "entries": [ { "version": "1.0.3", "displayVersion": "1.0.3", "notes": [ "…" ] } ] }   (ReleaseChangelog)
// Versions are three-part ("1.4.2"). Unknown fields are ignored.
using System.Text.Json;

namespace ProxySwitcher.Core;

public static class ZipReleaseManifest
{
    /// <summary>Checks the signature of an installed release.json or bootstrap.json and returns its content.</summary>
    /// <exception cref="InvalidDataException">The content is not valid.</exception>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The signature does not match the channel's key.</exception>
    public static ZipReleaseOffer VerifyInstalled(byte[] manifestBytes, UpdateConfiguration configuration)
    {
        var payload = SignedDocument.Verify(manifestBytes, configuration);
        return SignedDocument.Parse(payload, root =>
        {
            var files = root.GetProperty("files").EnumerateArray().Select(ReadFile).ToArray();
            if (files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
                throw new InvalidDataException("Duplicate manifest path.");
            return new ZipReleaseOffer
            {
                Version = SignedDocument.Version(root, "version"),
                LauncherLength = SignedDocument.Length(root, "launcherLength"),
                LauncherSha256 = SignedDocument.Sha256(root, "launcherSha256"),
                Files = files,
            };
        });
    }

    private static ZipReleaseFile ReadFile(JsonElement file)
    {
        var path = SignedDocument.String(file, "path");
        // Only plain relative paths: the files are unpacked and checked beneath a release folder.
        if (path.Contains('\\') || path.Contains(':') || path.Split('/').Any(s => s is "" or "." or ".."))
            throw new InvalidDataException("Bad manifest path " + path + ".");
        return new ZipReleaseFile(path, SignedDocument.Length(file, "length"), SignedDocument.Sha256(file, "sha256"));
    }
}
