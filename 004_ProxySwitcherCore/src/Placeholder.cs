namespace ProxySwitcher.Core;
