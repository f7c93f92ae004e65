/*
 * Troubleshooting page for the current customer's session. It reads the cached Graph token's
 * claims to find the account, its scopes and its directory roles. It then compares those scopes
 * with PermissionRepair.GraphScopes and with the SharePoint grant to list what is missing. Last,
 * it runs a fixed series of live probe calls. Each probe adds one CheckResult, in call order, so
 * one failing probe does not stop the rest.
 */
using System.Text.Json.Nodes;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages;

/// <summary>
/// A null Error means the probe call succeeded; Needs names the permission the page shows for that
/// probe.
/// </summary>
public sealed record CheckResult(string Name, string Needs, string? Error);

/// <summary>Connection troubleshooting: what the current session is signed in as and which permissions it holds. Useful when an action silently does nothing.</summary>
public class CheckModel(MicrosoftApi api, CurrentTenant current, PermissionRepair repair, TokenStore tokens) : AppPageModel
{
    public string TenantId { get; private set; } = "";
    /// <summary>True when this customer is worked on through its partner's sign-in (GDAP), not an admin account of its own.</summary>
    public bool ViaPartner { get; private set; }
    public string Account { get; private set; } = "";
    public List<string> Scopes { get; private set; } = [];
    /// <summary>Permissions the signed-in session is missing. Empty means we can work.</summary>
    public List<string> MissingScopes { get; private set; } = [];
    public List<string> Roles { get; private set; } = [];
    public bool IsGlobalAdmin { get; private set; }
    public List<CheckResult> Results { get; } = [];

    /// <summary>
    /// Keys are role ids matched without regard to case. The values are functions, so each name is
    /// translated when it is looked up, not once when this static field is built.
    /// </summary>
    private static readonly Dictionary<string, Func<string>> RoleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["62e90394-69f5-4237-9190-012177145e10"] = () => T("Global Administrator"),
        ["f2ef992c-3afb-46b9-b7cf-a126ee74c451"] = () => T("Global Reader"),
        ["fe930be7-5e62-47db-91af-98c3a49a38b1"] = () => T("User Administrator"),
        ["fdd7a751-b60b-444a-984c-02652fe8fa1c"] = () => T("Groups Administrator"),
        ["4d6ac14f-3453-41d0-bef9-a3e0c569773a"] = () => T("License Administrator"),
        ["729827e3-9c14-49f7-bb1b-9608f156bbb8"] = () => T("Helpdesk Administrator"),
        ["c4e39bd9-1100-46d3-8c65-fb160da0071f"] = () => T("Authentication Administrator"),
        ["7be44c8a-adaf-4e2a-84d6-ab2649e08a13"] = () => T("Privileged Authentication Administrator"),
        ["f28a1f50-f6e7-4571-818b-6a12f2af6b6c"] = () => T("SharePoint Administrator"),
        ["29232cdf-9323-42fd-ade2-1d097af3e4de"] = () => T("Exchange Administrator"),
        ["69091246-20e8-4a56-aa4d-066075b2a7a8"] = () => T("Teams Administrator"),
        ["b79fbf4d-3ef9-4689-8143-76b194e85509"] = () => T("(ordinary member)"),
    };

    public async Task OnGetAsync()
    {
        TenantId = current.Require();
        ViaPartner = tokens.IsPartnerSignIn(TenantId);
        var claims = await api.TokenClaimsAsync(TokenStore.GraphResource);
        // The cached access token names the signed-in account and the permissions it carries.
        Account = claims.Str("upn") is { Length: > 0 } upn ? upn : claims.Str("unique_name");
        // scp is one space-separated string; empty pieces are dropped and the rest sorted, e.g.
        // "User.Read Group.Read.All" gives [Group.Read.All, User.Read].
        Scopes = (claims.Str("scp")).Split(' ', StringSplitOptions.RemoveEmptyEntries).Order().ToList();

        // The match ignores case, so a token scope "user.readwrite.all" still counts as
        // User.ReadWrite.All.
        MissingScopes = PermissionRepair.GraphScopes.Where(s => !Scopes.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
        // Only an explicit false adds the SharePoint entry.
        if (await repair.SharePointGrantedAsync() == false)
            MissingScopes.Add("SharePoint AllSites.FullControl");
        // claims is null when the token can't be read, and wids may be absent.
        var wids = claims?["wids"] as JsonArray;
        // Each id becomes its known name or "other role (id)", and a null entry becomes an empty
        // id. Distinct then keeps one copy of each name.
        Roles = (wids is null ? [] : wids.Select(w => w?.GetValue<string>() ?? "")).Select(w => RoleNames.TryGetValue(w, out var f) ? f() : T("other role ({0})", w)).Distinct().ToList();
        // The comparison with true turns an absent wids claim into false rather than null.
        IsGlobalAdmin = wids?.Any(w => string.Equals(w?.GetValue<string>(), "62e90394-69f5-4237-9190-012177145e10", StringComparison.OrdinalIgnoreCase)) == true;

        // Each probe awaits the one before it, so they run one at a time and their results keep
        // this order.
        await RunAsync(T("Organisation name and domains"), "Organization.Read.All", () => api.GraphGetAsync("/organization?$select=id"));
        await RunAsync(T("Read users"), "User.ReadWrite.All", () => api.GraphGetAsync("/users?$top=1&$select=id"));
        // This probe differs from "Read users" only by $search and $count, which Graph accepts
        // only as an advanced query.
        await RunAsync(T("Search users"), "User.ReadWrite.All", () => api.GraphGetAsync("/users?$top=1&$select=id&$search=\"displayName:a\"&$count=true", advanced: true));
        await RunAsync(T("Read groups"), "Group.ReadWrite.All", () => api.GraphGetAsync("/groups?$top=1&$select=id"));
        await RunAsync(T("Read MFA methods"), "UserAuthenticationMethod.ReadWrite.All", () => api.GraphGetAsync("/me/authentication/methods"));
        await RunAsync(T("Read licences"), "Organization.Read.All", () => api.GraphGetAsync("/subscribedSkus?$select=skuId"));
        await RunAsync(T("Find SharePoint sites"), "Sites.Read.All", () => api.GraphGetAsync("/sites?search=*&$top=1&$select=id"));
        // Reads the customer's root site through SharePoint's own API.
        await RunAsync(T("SharePoint library permissions"), "SharePoint AllSites.FullControl", async () =>
        {
            // Two calls in one probe: Graph supplies the root site's webUrl, then SharePoint's
            // REST API is called on it. A failure in either call is recorded under this one
            // result.
            var root = await api.GraphGetAsync("/sites/root?$select=webUrl");
            return await api.SharePointAsync(HttpMethod.Get, root.Str("webUrl"), "/_api/web?$select=Title");
        });
    }

    private async Task RunAsync(string name, string needs, Func<Task<JsonNode?>> call)
    {
        // Only these two exception types become results; any other exception leaves the loop and
        // takes the page down.
        try { await call(); Results.Add(new CheckResult(name, needs, null)); }
        catch (MicrosoftApiException ex) { Results.Add(new CheckResult(name, needs, ex.Message)); }
        catch (SignInRequiredException ex) { Results.Add(new CheckResult(name, needs, ex.Message)); }
    }
}
