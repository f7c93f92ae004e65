namespace TenantSupport365.Services;

public sealed record TenantLookupResult(string TenantId, string Domain, string? Name);

/// <summary>Finds the Microsoft tenant behind a domain.</summary>
public sealed class TenantLookup(HttpClient http)
{
    public static string Normalize(string domain) => throw new NotImplementedException("issue 4");
    public Task<TenantLookupResult?> FindAsync(string domain) => throw new NotImplementedException("issue 4");
}
