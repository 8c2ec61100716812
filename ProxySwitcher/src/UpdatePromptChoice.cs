/*
 * Two outcomes of an update prompt: postpone, or update now.
 */
using System.Windows;
using System.Windows.Controls;
using ProxySwitcher.Core;

namespace ProxySwitcher;

internal enum UpdatePromptChoice
{
    Later,
    UpdateNow
}
