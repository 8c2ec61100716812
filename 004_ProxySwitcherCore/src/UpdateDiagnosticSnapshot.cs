namespace ProxySwitcher.Core;

public sealed record UpdateDiagnosticSnapshot(UpdateStatus Status, UpdateFailureCode ErrorCode, int? HttpStatus)
{
    public string DisplaySuffix => throw new NotImplementedException();
    public static UpdateDiagnosticSnapshot From(UpdateObservation observation) => throw new NotImplementedException();
}
