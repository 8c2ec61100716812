namespace ProxySwitcher.Core;

/// <summary>What closing the window does; the order matches the CloseBehaviorInput items.</summary>
public enum WindowCloseBehavior
{
    Ask,
    AlwaysClose,
    AlwaysMinimize,
}
