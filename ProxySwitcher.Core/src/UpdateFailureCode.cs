namespace ProxySwitcher.Core;

public enum UpdateFailureCode
{
    None,
    /// <summary>update-channel.json is missing or invalid.</summary>
    InvalidConfiguration,
    /// <summary>The channel could not be reached (connection, timeout, TLS).</summary>
    NetworkError,
    /// <summary>The channel answered with an HTTP error status (in <see cref="UpdateObservation.HttpStatus"/>).</summary>
    HttpError,
    /// <summary>A channel document is not signed with the channel's key, or was altered after signing.</summary>
    InvalidSignature,
    /// <summary>A signed document's content is malformed.</summary>
    InvalidOffer,
    /// <summary>The signed offer is past its expiry.</summary>
    OfferExpired,
    /// <summary>The package download broke off or could not be stored.</summary>
    DownloadFailed,
    /// <summary>The downloaded package's length differs from the signed offer.</summary>
    SizeMismatch,
    /// <summary>The downloaded package's SHA-256 differs from the signed offer.</summary>
    HashMismatch,
}
