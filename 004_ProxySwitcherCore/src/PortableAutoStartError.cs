namespace ProxySwitcher.Core;

public enum PortableAutoStartError
{
    None,
    ReadFailed,
    WriteFailed,
}
