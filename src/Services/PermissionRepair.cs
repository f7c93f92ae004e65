namespace TenantSupport365.Services;

/// <summary>Checks and mends the app's delegated permissions at the selected tenant.</summary>
public sealed class PermissionRepair(MicrosoftApi api, TokenStore tokens, CurrentTenant current)
{
    /// <summary>The delegated Graph permissions the program needs.</summary>
    public static readonly string[] GraphScopes = [];

    public Task<(List<string> Missing, bool Consented)> CheckAsync() => throw new NotImplementedException("issue 4");
    public Task<List<string>> RepairAsync() => throw new NotImplementedException("issue 4");
    public Task AddGraphScopeAsync(string scope) => throw new NotImplementedException("issue 4");
    public Task<bool?> SharePointGrantedAsync() => throw new NotImplementedException("issue 4");
}
