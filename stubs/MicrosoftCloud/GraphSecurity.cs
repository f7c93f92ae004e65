// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Text.Json.Nodes;

namespace MicrosoftCloud;

/// <summary>
/// Microsoft Graph's security settings of a tenant, as the security overview reads them: whether security defaults
/// are on, and the Conditional Access policies in Graph's own shape. Global administrators, licensed members with
/// <c>$count</c>, sign-in methods through <c>$batch</c> and subscribed SKUs are the directory endpoints of <see cref="Graph"/>.
/// </summary>
public static class GraphSecurity
{
    private const string PolicyScopes = "Policy.Read.All Policy.ReadWrite.ConditionalAccess Policy.ReadWrite.SecurityDefaults";

    public static void Map(WebApplication app)
    {
        app.MapGet(Graph.Prefix + "/policies/identitySecurityDefaultsEnforcementPolicy", (HttpContext ctx) => Graph.Run(ctx, PolicyScopes, c =>
            Graph.Ok(Query.Select(ctx, new JsonObject
            {
                ["id"] = "00000000-0000-0000-0000-000000000005", ["displayName"] = "Security Defaults",
                ["description"] = "Security defaults is a set of basic identity security mechanisms recommended by Microsoft.",
                ["isEnabled"] = c.Tenant.SecurityDefaults,
            }))));
        app.MapGet(Graph.Prefix + "/identity/conditionalAccess/policies", (HttpContext ctx) => Graph.Run(ctx, PolicyScopes, c =>
            Graph.List(ctx, c.Tenant.ConditionalAccess.Select(p => new JsonObject
            {
                ["id"] = p.Id, ["displayName"] = p.DisplayName, ["state"] = p.State,
                ["conditions"] = p.Conditions?.DeepClone(), ["grantControls"] = p.GrantControls?.DeepClone(),
            }), directory: false)));
    }
}
