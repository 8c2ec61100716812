namespace ProxySwitcher.Core;

public sealed record AutoStartChangeResult(bool StateKnown, bool Success, string Message, bool RefreshRequired, bool? AutoStartEnabled);
