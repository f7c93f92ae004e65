// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Text;
using System.Text.Json.Nodes;

namespace MicrosoftCloud;

/// <summary>
/// Partner Center's REST API (<c>/api.partnercenter.microsoft.com/v1/...</c>) for a partner's own account (a token for
/// Partner Center at the partner tenant): the customers, paged with <c>MS-ContinuationToken</c> as
/// <c>links.next</c> names it; a customer's subscriptions; and application consents, which add an app with delegated
/// grants at a customer only when the partner's account holds a role there that may authorize apps, through an active
/// GDAP relationship whose access assignment covers a group the account is in. Errors come as Partner Center writes
/// them: <c>code</c> and <c>description</c>.
/// </summary>
public static class PartnerCenter
{
    private const string Prefix = "/api.partnercenter.microsoft.com/v1";

    /// <summary>The most customers one page holds here (Partner Center allows more), so a few customers already span pages.</summary>
    public const int PageSize = 3;

    /// <summary>The roles that may authorize an app at a customer.</summary>
    private static readonly string[] ConsentRoles =
        [Cloud.GlobalAdministrator, Cloud.PrivilegedRoleAdministrator, "158c047a-c907-4556-b7ef-446551a6b5f7", "9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3"];

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "/customers", (HttpContext ctx, int? size) => Run(ctx, c => Customers(ctx, c, size ?? 500)));
        app.MapGet(Prefix + "/customers/{id}/subscriptions", (HttpContext ctx, string id) => Run(ctx, c =>
        {
            var subscriptions = Customer(c, id).Subscriptions.Select(s => new JsonObject
            {
                ["id"] = s.Id, ["offerId"] = s.OfferId, ["offerName"] = s.OfferName, ["friendlyName"] = s.FriendlyName,
                ["quantity"] = s.Quantity, ["status"] = s.Status, ["autoRenewEnabled"] = s.AutoRenewEnabled, ["isTrial"] = s.IsTrial,
                ["termDuration"] = s.TermDuration, ["billingCycle"] = s.BillingCycle,
                ["commitmentEndDate"] = s.CommitmentEndDate, ["cancellationAllowedUntilDate"] = s.CancellationAllowedUntilDate,
                ["attributes"] = new JsonObject { ["objectType"] = "Subscription" },
            }).ToArray();
            return Graph.Ok(new JsonObject
            {
                ["totalCount"] = subscriptions.Length, ["items"] = new JsonArray(subscriptions),
                ["attributes"] = new JsonObject { ["objectType"] = "Collection" },
            });
        }));
        app.MapPost(Prefix + "/customers/{id}/applicationconsents", async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Run(ctx, c => Consent(c, Customer(c, id), body));
        });
    }

    /// <summary>Checks the Partner Center token of a partner's own account and runs the handler under the state lock.</summary>
    private static IResult Run(HttpContext ctx, Func<Caller, IResult> handler)
    {
        var cloud = ctx.RequestServices.GetRequiredService<Cloud>();
        try
        {
            lock (cloud.Gate)
            {
                var caller = Graph.Authenticate(ctx, cloud, aud => aud.TrimEnd('/') == Cloud.PartnerCenterResource);
                if (!caller.Tenant.IsPartner || caller.ViaPartner) throw new CloudError(403, "2000", "The account isn't a user of a Partner Center partner.");
                return handler(caller);
            }
        }
        catch (CloudError e) { return Error(e.Status, int.TryParse(e.Code, out var code) ? code : 0, e.Message); }
    }

    private static IResult Error(int status, int code, string description) => Graph.Ok(new JsonObject
    {
        ["code"] = code, ["description"] = description, ["data"] = new JsonArray(), ["source"] = "PartnerFD",
    }, status);

    private static PartnerCustomer Customer(Caller c, string id) =>
        c.Tenant.Customers.FirstOrDefault(x => x.TenantId.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new CloudError(404, "2013", $"Customer {id} not found.");

    /// <summary>One page of customers; the next page is asked with the continuation token that <c>links.next</c> carries.</summary>
    private static IResult Customers(HttpContext ctx, Caller c, int size)
    {
        var skip = 0;
        if (ctx.Request.Headers["MS-ContinuationToken"].ToString() is { Length: > 0 } token)
        {
            try { skip = int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token))); } catch (FormatException) { skip = -1; }
            if (skip < 0) throw new CloudError(400, "600", "The continuation token isn't valid.");
        }
        var take = Math.Clamp(size, 1, PageSize);
        var all = c.Tenant.Customers.Select(x => (Customer: x, Tenant: c.Cloud.Tenant(x.TenantId))).ToList();
        var items = all.Skip(skip).Take(take).Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.Customer.TenantId,
            ["companyProfile"] = new JsonObject
            {
                ["tenantId"] = x.Customer.TenantId, ["domain"] = x.Tenant?.InitialDomain ?? "", ["companyName"] = x.Tenant?.Name ?? "",
                ["attributes"] = new JsonObject { ["objectType"] = "CustomerCompanyProfile" },
            },
            ["relationshipToPartner"] = "reseller",
            ["attributes"] = new JsonObject { ["objectType"] = "Customer" },
        }).ToArray();
        var page = new JsonObject
        {
            ["totalCount"] = items.Length, ["items"] = new JsonArray(items),
            ["attributes"] = new JsonObject { ["objectType"] = "Collection" },
        };
        if (skip + take < all.Count)
            page["links"] = new JsonObject
            {
                ["next"] = new JsonObject
                {
                    ["uri"] = $"/customers?size={size}&seek_operation=next", ["method"] = "GET",
                    ["headers"] = new JsonArray(new JsonObject
                    {
                        ["key"] = "MS-ContinuationToken", ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((skip + take).ToString())),
                    }),
                },
            };
        return Graph.Ok(page);
    }

    /// <summary>Adds the app at the customer with the grants asked (scopes comma-separated per resource app), as an
    /// admin's consent would, when the partner's account may authorize apps there through GDAP.</summary>
    private static IResult Consent(Caller c, PartnerCustomer customer, JsonNode? body)
    {
        if (!body.Get("applicationId").Equals(c.State.App.ClientId, StringComparison.OrdinalIgnoreCase))
            throw new CloudError(400, "600", $"The application '{body.Get("applicationId")}' isn't known.");
        var grants = (body?["applicationGrants"] as JsonArray ?? []).Select(g => (App: g.Get("enterpriseApplicationId"), Scopes: g.Get("scope"))).ToList();
        if (grants.Count == 0 || grants.Any(g => !Cloud.ResourceApps.ContainsKey(g.App)))
            throw new CloudError(400, "600", "The applicationGrants must name Microsoft's resource applications.");
        var target = c.Cloud.Tenant(customer.TenantId) ?? throw new CloudError(404, "2013", $"Customer {customer.TenantId} not found.");
        var groups = c.Tenant.GroupsOf(c.User.Id).Select(g => g.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowed = c.State.Relationships.Select(Gdap.Settle)
            .Where(r => r.PartnerTenantId == c.Tenant.Id && r.CustomerTenantId == target.Id && r.Status == "active")
            .SelectMany(r => r.Assignments.Where(a => a.Status == "active" && groups.Contains(a.GroupId)).SelectMany(a => a.Roles.Intersect(r.Roles)))
            .Any(role => ConsentRoles.Contains(role, StringComparer.OrdinalIgnoreCase));
        if (!allowed)
            throw new CloudError(403, "900", $"{c.User.UserPrincipalName} has no role at {target.Name} that may authorize applications (through GDAP: Cloud Application Administrator, Application Administrator, Privileged Role Administrator or Global Administrator).");
        target.AppServicePrincipalId ??= Guid.NewGuid().ToString();
        foreach (var (resourceApp, scopes) in grants)
        {
            var grant = target.Grant(resourceApp);
            if (grant is null) target.Grants.Add(grant = new Grant { Id = Cloud.Random(24), ResourceAppId = resourceApp });
            grant.Scope = string.Join(' ', grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Union(scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase));
        }
        return Graph.Ok(new JsonObject
        {
            ["applicationId"] = c.State.App.ClientId, ["displayName"] = c.State.App.DisplayName,
            ["applicationGrants"] = body?["applicationGrants"]?.DeepClone(),
        }, 201);
    }
}
