namespace ProxySwitcher.Core;

/// <summary>The outcome of an autostart change; <see cref="AutoStartEnabled"/> is null when no state was read back.</summary>
public sealed record AutoStartChangeResult(bool StateKnown, bool Success, string Message, bool RefreshRequired, bool? AutoStartEnabled);
