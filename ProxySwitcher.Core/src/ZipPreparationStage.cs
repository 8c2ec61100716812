namespace ProxySwitcher.Core;

public enum ZipPreparationStage
{
    /// <summary>The staged files are being hashed.</summary>
    Hashing,
    /// <summary>Every file matched its signed length and SHA-256.</summary>
    Completed,
}
