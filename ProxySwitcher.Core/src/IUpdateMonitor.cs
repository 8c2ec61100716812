namespace ProxySwitcher.Core;

/// <summary>
/// Observation holds the latest state; Changed tells listeners to read it again.
/// </summary>
public interface IUpdateMonitor
{
    UpdateObservation Observation { get; }
    bool IsBusy { get; }
    event Action? Changed;
    Task CheckAsync();
    void Start();
}
