namespace ProxySwitcher.Core;

public enum WindowCloseBehavior
{
    Ask,
    AlwaysClose,
    AlwaysMinimize,
}
