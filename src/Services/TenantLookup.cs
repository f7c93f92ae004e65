using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TenantSupport365.Services;

public sealed record TenantLookupResult(string TenantId, string Domain, string? Name);

/// <summary>Finds the Microsoft tenant behind a domain.</summary>
public sealed partial class TenantLookup(HttpClient http)
{
    [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$")]
    private static partial Regex DomainName();

    [GeneratedRegex(@"^https://login\.microsoftonline\.com/([0-9a-f-]{36})/", RegexOptions.IgnoreCase)]
    private static partial Regex TenantInIssuer();

    /// <summary>The domain in lower case: the part after the @ of an e-mail address, without scheme or path.
    /// <see cref="ArgumentException"/> when what is left isn't a domain name.</summary>
    public static string Normalize(string domain)
    {
        var d = domain.Trim();
        d = d[(d.LastIndexOf('@') + 1)..];
        if (d.Contains("://")) d = d[(d.IndexOf("://", StringComparison.Ordinal) + 3)..];
        d = d.Split('/')[0].TrimEnd('.').ToLowerInvariant();
        return DomainName().IsMatch(d) ? d : throw new ArgumentException($"'{domain}' is not a domain name.", nameof(domain));
    }

    /// <summary>The tenant of the domain, read from its OpenID discovery (the issuer names the tenant id); null when
    /// Microsoft has no tenant for it.</summary>
    public async Task<TenantLookupResult?> FindAsync(string domain)
    {
        domain = Normalize(domain);
        using var response = await http.GetAsync($"https://login.microsoftonline.com/{domain}/v2.0/.well-known/openid-configuration");
        // Microsoft answers an unknown tenant with 400 (invalid_tenant).
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var discovery = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        var match = TenantInIssuer().Match(discovery.Str("issuer"));
        return match.Success ? new TenantLookupResult(match.Groups[1].Value.ToLowerInvariant(), domain, null) : null;
    }
}
