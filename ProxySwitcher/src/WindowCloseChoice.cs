/*
 * Four outcomes when closing the window: cancel, close, minimize once, always minimize.
 */
using System.Windows;

namespace ProxySwitcher;

internal enum WindowCloseChoice
{
    Cancel,
    Close,
    MinimizeOnce,
    AlwaysMinimize
}
