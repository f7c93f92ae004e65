using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace TenantSupport365.Services;

/// <summary>Checks and mends the app's delegated permissions at the selected tenant.</summary>
public sealed class PermissionRepair(MicrosoftApi api, TokenStore tokens, CurrentTenant current, AuditLog audit, IOptions<TenantSupportOptions> options)
{
    public const string GraphApp = "00000003-0000-0000-c000-000000000000", SharePointApp = "00000003-0000-0ff1-ce00-000000000000";
    public const string SharePointScope = "AllSites.FullControl";

    /// <summary>The delegated Graph permissions the program needs.</summary>
    public static readonly string[] GraphScopes =
    [
        "User.ReadWrite.All", "Group.ReadWrite.All", "Directory.Read.All", "Organization.Read.All",
        "UserAuthenticationMethod.ReadWrite.All", "Sites.Read.All", "Policy.Read.All", "RoleManagement.Read.Directory",
        "Application.Read.All", "DelegatedPermissionGrant.ReadWrite.All", "DelegatedAdminRelationship.Read.All",
    ];

    /// <summary>The Graph permissions the app's grant lacks, and whether the app is at the tenant at all (consented).</summary>
    public async Task<(List<string> Missing, bool Consented)> CheckAsync()
    {
        if (await ServicePrincipalAsync(options.Value.ClientId) is not { } app) return (GraphScopes.ToList(), false);
        var granted = Scopes(await GrantAsync(app, GraphApp));
        return (GraphScopes.Where(s => !granted.Contains(s)).ToList(), true);
    }

    /// <summary>Adds what the grants lack (Graph's permissions, SharePoint's AllSites.FullControl) and drops the
    /// tenant's cached tokens so the next call carries them; returns what was added.</summary>
    public async Task<List<string>> RepairAsync()
    {
        var added = await AddAsync(GraphApp, GraphScopes);
        added.AddRange((await AddAsync(SharePointApp, [SharePointScope])).Select(s => "SharePoint " + s));
        return added;
    }

    /// <summary>Adds one Graph permission to the app's grant, when it lacks it.</summary>
    public Task AddGraphScopeAsync(string scope) => AddAsync(GraphApp, [scope]);

    /// <summary>Whether the app holds SharePoint's AllSites.FullControl here; null when that can't be read.</summary>
    public async Task<bool?> SharePointGrantedAsync()
    {
        try
        {
            return await ServicePrincipalAsync(options.Value.ClientId) is { } app
                && Scopes(await GrantAsync(app, SharePointApp)).Contains(SharePointScope);
        }
        catch (MicrosoftApiException) { return null; }
    }

    private async Task<List<string>> AddAsync(string resourceApp, string[] wanted)
    {
        var app = await ServicePrincipalAsync(options.Value.ClientId)
            ?? throw new MicrosoftApiException(System.Net.HttpStatusCode.NotFound, Localization.Tr.T("TenantSupport365 is not approved at this customer yet."));
        var grant = await GrantAsync(app, resourceApp);
        var granted = Scopes(grant);
        var missing = wanted.Where(s => !granted.Contains(s)).ToList();
        if (missing.Count == 0) return missing;
        var scope = string.Join(' ', granted.Concat(missing));
        if (grant is null)
            await api.GraphSendAsync(HttpMethod.Post, "/oauth2PermissionGrants", new JsonObject
            {
                ["clientId"] = app, ["consentType"] = "AllPrincipals", ["resourceId"] = await ServicePrincipalAsync(resourceApp), ["scope"] = scope,
            });
        else
            await api.GraphSendAsync(HttpMethod.Patch, "/oauth2PermissionGrants/" + Uri.EscapeDataString(grant.Str("id")), new JsonObject { ["scope"] = scope });
        audit.Write("Permissions added", resourceApp == GraphApp ? "Microsoft Graph" : "SharePoint", string.Join(", ", missing));
        tokens.ForgetAccessTokens(current.Require());
        return missing;
    }

    /// <summary>The object id of an application's service principal at the tenant; null when it isn't there.</summary>
    private async Task<string?> ServicePrincipalAsync(string appId) =>
        (await api.GraphListAsync($"/servicePrincipals?$filter=appId eq '{appId}'&$select=id", 1)).FirstOrDefault().Str("id") is { Length: > 0 } id ? id : null;

    /// <summary>The app's grant for all users to one resource; null when there is none.</summary>
    private async Task<JsonNode?> GrantAsync(string app, string resourceApp) =>
        await ServicePrincipalAsync(resourceApp) is { } resource
            ? (await api.GraphListAsync($"/oauth2PermissionGrants?$filter=clientId eq '{app}' and resourceId eq '{resource}'"))
                .FirstOrDefault(g => g.Str("consentType") == "AllPrincipals")
            : null;

    private static List<string> Scopes(JsonNode? grant) => grant.Str("scope").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
}
