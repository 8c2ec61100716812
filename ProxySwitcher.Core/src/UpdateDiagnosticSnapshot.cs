namespace ProxySwitcher.Core;

/// <summary>The parts of an observation worth logging; value equality lets the window log only changes.</summary>
public sealed record UpdateDiagnosticSnapshot(UpdateStatus Status, UpdateFailureCode ErrorCode, int? HttpStatus)
{
    /// <summary>" (код: HttpError, HTTP 404)" after a failure's message; empty when there is neither code nor status.</summary>
    public string DisplaySuffix
    {
        get
        {
            var parts = new List<string>(2);
            if (ErrorCode != UpdateFailureCode.None) parts.Add("код: " + ErrorCode);
            if (HttpStatus is { } http) parts.Add("HTTP " + http);
            return parts.Count == 0 ? "" : " (" + string.Join(", ", parts) + ")";
        }
    }

    public static UpdateDiagnosticSnapshot From(UpdateObservation observation) =>
        new(observation.Status, observation.FailureCode, observation.HttpStatus);
}
