namespace ProxySwitcher.Core;

public sealed class DiagnosticLog
{
    public DiagnosticLog(string? directory = null) => throw new NotImplementedException();
    public bool IsAvailable => throw new NotImplementedException();
    public string? CurrentFilePath => throw new NotImplementedException();
    public string? StatePath => throw new NotImplementedException();
    public void RegisterSecret(string secret) => throw new NotImplementedException();
    public void Write(string code, string message) => throw new NotImplementedException();
    public void Warning(string code, string message) => throw new NotImplementedException();
    public void Exception(string code, Exception exception) => throw new NotImplementedException();
    /// <summary>Replaces the state snapshot file with <paramref name="state"/> as JSON.</summary>
    public void WriteState(object state) => throw new NotImplementedException();
}
