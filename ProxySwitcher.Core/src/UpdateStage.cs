/*
 * Download steps in order; observations made outside a download keep None.
 */
namespace ProxySwitcher.Core;

public enum UpdateStage
{
    None,
    Downloading,
    Verifying,
    ReadyToInstall,
}
