namespace ProxySwitcher.Core;

public enum PortableAutoStartError
{
    None,
    /// <summary>The Run entry could not be read (or this is not Windows).</summary>
    ReadFailed,
    /// <summary>The Run entry could not be written or deleted.</summary>
    WriteFailed,
}
