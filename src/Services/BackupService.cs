namespace TenantSupport365.Services;

/// <summary>The customer list and the remembered sign-ins in one password-encrypted file.</summary>
public sealed class BackupService
{
    public sealed record Summary(int Customers, int SignIns);

    public byte[] Create(string password, out Summary summary) => throw new NotImplementedException("issue 3");
    public Summary Restore(byte[] data, string password) => throw new NotImplementedException("issue 3");
}
