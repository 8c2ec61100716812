namespace ProxySwitcher.Core;

public interface IAutoStartManager
{
    Task<AutoStartState> QueryAsync();
    AutoStartState SetEnabled(bool enabled);
    Task<AutoStartChangeResult> ChangeAsync(bool enabled);
}
