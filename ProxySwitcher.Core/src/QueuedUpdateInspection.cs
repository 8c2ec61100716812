namespace ProxySwitcher.Core;

/// <summary>What <see cref="PortableUserUpdateTransaction.InspectQueuedUpdateAsync"/> found in the pending folder.</summary>
public sealed class QueuedUpdateInspection
{
    public QueuedUpdateKind Kind { get; init; }
    /// <summary>The staged release's version, when it could be read.</summary>
    public Version? Version { get; init; }
    /// <summary>SHA-256 (lower-case hex) of the staged release.json, for a Ready or ConfirmationFailed queue.</summary>
    public string? ReleaseSha256 { get; init; }
}
