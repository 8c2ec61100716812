namespace ProxySwitcher.Core;

public enum UpdateFailureCode
{
    None,
    InvalidConfiguration,
}
