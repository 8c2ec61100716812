namespace ProxySwitcher.Core;

public sealed record PasswordReadResult(bool Success, string? Password, string Message);

public sealed class ProfileStore
{
    public ProfileStore(string? directory = null) => throw new NotImplementedException();
    public ProfileCollection Load() => throw new NotImplementedException();
    public PasswordReadResult ReadPassword(Guid profileId) => throw new NotImplementedException();
    public ProxyProfile Save(ProxyProfile profile, string password, bool rememberPassword) => throw new NotImplementedException();
    public void SetActive(Guid profileId) => throw new NotImplementedException();
    public ProxyProfile CreateDraft(string name) => throw new NotImplementedException();
    public void Delete(Guid profileId) => throw new NotImplementedException();
    public ProxyProfile ImportFile(string path) => throw new NotImplementedException();
    public void ExportFile(Guid profileId, string path) => throw new NotImplementedException();
    public void ExportBackupFile(string path) => throw new NotImplementedException();
    public ProfileCollection ImportBackupFile(string path) => throw new NotImplementedException();
    public RuleProfile SaveRules(RuleProfile rules) => throw new NotImplementedException();
    public ProxyProfile SetProfileRules(Guid profileId, Guid rulesProfileId) => throw new NotImplementedException();
    public void DeleteRules(Guid rulesProfileId) => throw new NotImplementedException();
}
