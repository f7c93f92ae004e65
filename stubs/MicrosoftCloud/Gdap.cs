// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace MicrosoftCloud;

/// <summary>
/// GDAP in Microsoft Graph (<c>/tenantRelationships/...</c>), as a partner tenant sees it: delegated admin
/// relationships (create, PATCH with its etag while still <c>created</c>, lock for approval through <c>requests</c>,
/// list and get with their end dates; an active one past its end extends itself by <c>autoExtendDuration</c>, else
/// expires), access assignments (create, PATCH with <c>If-Match</c>, list), the delegated admin customers, and the
/// account's own groups (<c>/me/transitiveMemberOf/microsoft.graph.group</c>). Beside it the customer's side of
/// Microsoft's admin portal: <c>/admin.microsoft.com/approve/{tenant}</c> lists the requests waiting for that
/// customer (<c>/admin.microsoft.com/AdminPortal/Home</c>, where the program's approval links point, those of every
/// customer), and one of its Global Administrators approves a request there.
/// </summary>
public static class Gdap
{
    private const string RelationshipsPrefix = Graph.Prefix + "/tenantRelationships";
    private const string ReadScopes = "DelegatedAdminRelationship.Read.All DelegatedAdminRelationship.ReadWrite.All";
    private const string WriteScopes = "DelegatedAdminRelationship.ReadWrite.All";
    private static readonly string[] AutoExtendValues = ["PT0S", "P0D", "P180D"];

    public static void Map(WebApplication app)
    {
        app.MapGet(RelationshipsPrefix + "/delegatedAdminRelationships", (HttpContext ctx) => Graph.Run(ctx, ReadScopes, c =>
            Graph.List(ctx, Mine(c).Select(r => Json(c.Cloud, r)), directory: false)));
        app.MapGet(RelationshipsPrefix + "/delegatedAdminRelationships/{id}", (HttpContext ctx, string id) => Graph.Run(ctx, ReadScopes, c =>
            Graph.Ok(Query.Select(ctx, Json(c.Cloud, Relationship(c, id))))));
        app.MapPost(RelationshipsPrefix + "/delegatedAdminRelationships", async (HttpContext ctx) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, WriteScopes, c => Create(c, body));
        });
        app.MapMethods(RelationshipsPrefix + "/delegatedAdminRelationships/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, WriteScopes, c => Update(ctx, c, Relationship(c, id), body));
        });
        app.MapPost(RelationshipsPrefix + "/delegatedAdminRelationships/{id}/requests", async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, WriteScopes, c => Lock(Relationship(c, id), body.Get("action")));
        });
        app.MapGet(RelationshipsPrefix + "/delegatedAdminRelationships/{id}/accessAssignments", (HttpContext ctx, string id) => Graph.Run(ctx, ReadScopes, c =>
            Graph.List(ctx, Relationship(c, id).Assignments.Select(AssignmentJson), directory: false)));
        app.MapPost(RelationshipsPrefix + "/delegatedAdminRelationships/{id}/accessAssignments", async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, WriteScopes, c => Assign(c, Relationship(c, id), body));
        });
        app.MapMethods(RelationshipsPrefix + "/delegatedAdminRelationships/{id}/accessAssignments/{assignmentId}", ["PATCH"], async (HttpContext ctx, string id, string assignmentId) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, WriteScopes, c => Reassign(ctx, Relationship(c, id), assignmentId, body));
        });
        app.MapGet(RelationshipsPrefix + "/delegatedAdminCustomers", (HttpContext ctx) => Graph.Run(ctx, ReadScopes, c =>
            Graph.List(ctx, Mine(c).Where(r => r.Status == "active").Select(r => r.CustomerTenantId).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => new JsonObject { ["id"] = id, ["tenantId"] = id, ["displayName"] = c.Cloud.Tenant(id)?.Name ?? "" }), directory: false)));
        // The account's own groups, transitively, as the GDAP checks read them.
        app.MapGet(Graph.Prefix + "/me/transitiveMemberOf/microsoft.graph.group", (HttpContext ctx) => Graph.Run(ctx, Graph.MeScopes, c =>
            Graph.List(ctx, c.Home.GroupsOf(c.User.Id).Select(g => Graph.GroupJson(c.Home, g)))));

        app.MapGet("/admin.microsoft.com/approve/{tenant}", (string tenant, Cloud cloud) => ApprovalPage(cloud, tenant, null));
        // The address the program's approval links name (Microsoft's, with this stand-in's address in front): every
        // waiting request, of whichever customer; the sign-in link leads there too.
        app.MapGet("/admin.microsoft.com/AdminPortal/Home", (Cloud cloud) => ApprovalPage(cloud, null, null));
        // Signing in here is a plain redirect that asks for no credentials, unlike Microsoft's
        // admin center, which requires a real sign-in before it shows anything.
        app.MapGet("/admin.microsoft.com/login", () => Results.Redirect("/admin.microsoft.com/AdminPortal/Home"));
        app.MapPost("/admin.microsoft.com/approve/{tenant}", async (HttpContext ctx, string tenant, Cloud cloud) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            return Approve(cloud, tenant, form["relationship"].ToString(), form["account"].ToString());
        });
    }

    /// <summary>The partner's relationships, each brought up to date with the clock first.</summary>
    private static IEnumerable<GdapRelationship> Mine(Caller c)
    {
        if (!c.Tenant.IsPartner || c.ViaPartner) throw Graph.Denied();
        return c.State.Relationships.Where(r => r.PartnerTenantId == c.Tenant.Id).Select(Settle).ToList();
    }

    private static GdapRelationship Relationship(Caller c, string id) =>
        Mine(c).FirstOrDefault(r => r.Id == id) ?? throw Graph.NotFound($"The delegatedAdminRelationship '{id}' was not found.");

    /// <summary>An active relationship past its end extends itself by its autoExtendDuration (never one holding Global
    /// Administrator), else it has expired.</summary>
    public static GdapRelationship Settle(GdapRelationship r)
    {
        var extend = r.AutoExtendDuration is "P180D" && !r.Roles.Contains(Cloud.GlobalAdministrator, StringComparer.OrdinalIgnoreCase);
        while (r.Status == "active" && r.EndDate is { } end && end <= DateTimeOffset.UtcNow)
        {
            if (extend) r.EndDate = end + XmlConvert.ToTimeSpan(r.AutoExtendDuration);
            else r.Status = "expired";
        }
        return r;
    }

    /// <summary>A weak etag computed from what the relationship holds, so any change gives a new one.</summary>
    private static string ETag(GdapRelationship r) =>
        "W/\"" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', r.Status, r.DisplayName, r.Duration,
            r.AutoExtendDuration, r.CustomerTenantId, string.Join(',', r.Roles), r.EndDate))))[..16] + "\"";

    public static JsonObject Json(Cloud cloud, GdapRelationship r) => new()
    {
        ["@odata.etag"] = ETag(r), ["id"] = r.Id, ["displayName"] = r.DisplayName, ["duration"] = r.Duration,
        ["status"] = r.Status, ["autoExtendDuration"] = r.AutoExtendDuration,
        ["createdDateTime"] = r.Created, ["lastModifiedDateTime"] = r.Activated ?? r.Created,
        ["activatedDateTime"] = r.Activated, ["endDateTime"] = r.EndDate,
        ["customer"] = new JsonObject { ["tenantId"] = r.CustomerTenantId, ["displayName"] = cloud.Tenant(r.CustomerTenantId)?.Name ?? "" },
        ["accessDetails"] = RolesJson(r.Roles),
    };

    private static JsonObject RolesJson(IEnumerable<string> roles) =>
        new() { ["unifiedRoles"] = new JsonArray(roles.Select(id => (JsonNode)new JsonObject { ["roleDefinitionId"] = id }).ToArray()) };

    private static JsonObject AssignmentJson(AccessAssignment a) => new()
    {
        ["@odata.etag"] = a.ETag, ["id"] = a.Id, ["status"] = a.Status,
        ["accessContainer"] = new JsonObject { ["accessContainerId"] = a.GroupId, ["accessContainerType"] = "securityGroup" },
        ["accessDetails"] = RolesJson(a.Roles), ["createdDateTime"] = a.Created, ["lastModifiedDateTime"] = a.Modified,
    };

    private static List<string> RolesOf(JsonNode? details) =>
        (details?["unifiedRoles"] as JsonArray ?? []).Select(r => r.Get("roleDefinitionId")).Where(r => r.Length > 0).ToList();

    private static CloudError Bad(string message) => new(400, "badRequest", message);

    /// <summary>The checks a relationship's settable properties get, on create and on PATCH.</summary>
    private static void Check(Caller c, GdapRelationship r)
    {
        if (r.DisplayName.Length is 0 or > 50) throw Bad("The displayName must hold 1 to 50 characters.");
        if (c.State.Relationships.Any(o => o.Id != r.Id && o.PartnerTenantId == r.PartnerTenantId && o.DisplayName.Equals(r.DisplayName, StringComparison.OrdinalIgnoreCase)))
            throw Bad($"A relationship with the displayName '{r.DisplayName}' already exists.");
        TimeSpan days;
        try { days = XmlConvert.ToTimeSpan(r.Duration); } catch (FormatException) { throw Bad($"The duration '{r.Duration}' isn't an ISO 8601 duration."); }
        if (days < TimeSpan.FromDays(1) || days > TimeSpan.FromDays(730)) throw Bad("The duration must lie between P1D and P2Y.");
        if (!AutoExtendValues.Contains(r.AutoExtendDuration)) throw Bad("The autoExtendDuration must be PT0S, P0D or P180D.");
        if (r.AutoExtendDuration == "P180D" && r.Roles.Contains(Cloud.GlobalAdministrator, StringComparer.OrdinalIgnoreCase))
            throw Bad("A relationship with the Global Administrator role can't extend itself automatically.");
        if (r.Roles.Count == 0) throw Bad("The accessDetails must name at least one role.");
        if (c.Cloud.Tenant(r.CustomerTenantId) is null) throw Bad($"The customer '{r.CustomerTenantId}' isn't known.");
    }

    private static IResult Create(Caller c, JsonNode? body)
    {
        if (!c.Tenant.IsPartner || c.ViaPartner) throw Graph.Denied();
        var r = new GdapRelationship
        {
            Id = $"{Guid.NewGuid()}-{Guid.NewGuid()}", PartnerTenantId = c.Tenant.Id, Status = "created",
            DisplayName = body.Get("displayName"), Duration = body.Get("duration"),
            AutoExtendDuration = body.Get("autoExtendDuration") is { Length: > 0 } extend ? extend : "PT0S",
            CustomerTenantId = body?["customer"].Get("tenantId") ?? "", Roles = RolesOf(body?["accessDetails"]),
        };
        Check(c, r);
        c.State.Relationships.Add(r);
        return Graph.Ok(Json(c.Cloud, r), 201);
    }

    /// <summary>A change of a relationship, with the etag it was read with: everything while it is still
    /// <c>created</c>, afterwards only its autoExtendDuration.</summary>
    private static IResult Update(HttpContext ctx, Caller c, GdapRelationship r, JsonNode? body)
    {
        if (ctx.Request.Headers.IfMatch.ToString() != ETag(r))
            throw new CloudError(412, "preconditionFailed", "The If-Match header doesn't match the relationship's current etag.");
        var changed = new GdapRelationship
        {
            Id = r.Id, PartnerTenantId = r.PartnerTenantId, Status = r.Status,
            DisplayName = body?["displayName"] is null ? r.DisplayName : body.Get("displayName"),
            Duration = body?["duration"] is null ? r.Duration : body.Get("duration"),
            AutoExtendDuration = body?["autoExtendDuration"] is null ? r.AutoExtendDuration : body.Get("autoExtendDuration"),
            CustomerTenantId = body?["customer"] is null ? r.CustomerTenantId : body["customer"].Get("tenantId"),
            Roles = body?["accessDetails"] is null ? r.Roles : RolesOf(body["accessDetails"]),
        };
        if (r.Status != "created" && (changed.DisplayName != r.DisplayName || changed.Duration != r.Duration
                || changed.CustomerTenantId != r.CustomerTenantId || !changed.Roles.SequenceEqual(r.Roles)))
            throw Bad($"Only the autoExtendDuration of a relationship in status '{r.Status}' can change.");
        Check(c, changed);
        (r.DisplayName, r.Duration, r.AutoExtendDuration, r.CustomerTenantId, r.Roles) =
            (changed.DisplayName, changed.Duration, changed.AutoExtendDuration, changed.CustomerTenantId, changed.Roles);
        return Graph.Ok(Json(c.Cloud, r));
    }

    /// <summary>The partner locks a created relationship; from then on it waits for the customer's approval.</summary>
    private static IResult Lock(GdapRelationship r, string action)
    {
        if (action != "lockForApproval") throw Bad($"The action '{action}' isn't supported here.");
        if (r.Status != "created") throw Bad($"Only a relationship in status 'created' can be locked for approval; this one is '{r.Status}'.");
        r.Status = "approvalPending";
        var now = DateTimeOffset.UtcNow;
        return Graph.Ok(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["action"] = action, ["status"] = "succeeded",
            ["createdDateTime"] = now, ["lastModifiedDateTime"] = now,
        }, 201);
    }

    /// <summary>Gives a security group of the partner some of an active relationship's roles.</summary>
    private static IResult Assign(Caller c, GdapRelationship r, JsonNode? body)
    {
        if (r.Status != "active") throw Bad($"Access can only be assigned in an active relationship; this one is '{r.Status}'.");
        var groupId = body?["accessContainer"].Get("accessContainerId") ?? "";
        if (c.Tenant.Group(groupId) is not { SecurityEnabled: true, MailEnabled: false } group)
            throw Bad($"The accessContainer '{groupId}' isn't a security group of the partner tenant.");
        var roles = Roles(r, body);
        if (r.Assignments.Any(a => a.GroupId == group.Id && a.Status is not ("deleted" or "deleting")))
            throw new CloudError(409, "conflict", $"The security group '{group.DisplayName}' already has an access assignment in this relationship.");
        var now = DateTimeOffset.UtcNow;
        // A new assignment is active at once in this stub, unlike Microsoft Graph, which returns a
        // new access assignment with status pending and activates it later.
        var assignment = new AccessAssignment { Id = Guid.NewGuid().ToString(), GroupId = group.Id, Roles = roles, Status = "active", ETag = NewETag(), Created = now, Modified = now };
        r.Assignments.Add(assignment);
        return Graph.Ok(AssignmentJson(assignment), 201);
    }

    /// <summary>Replaces an assignment's roles, when the etag it was read with is still its own.</summary>
    private static IResult Reassign(HttpContext ctx, GdapRelationship r, string id, JsonNode? body)
    {
        var a = r.Assignments.FirstOrDefault(x => x.Id == id) ?? throw Graph.NotFound($"The access assignment '{id}' was not found.");
        if (ctx.Request.Headers.IfMatch.ToString() != a.ETag)
            throw new CloudError(412, "preconditionFailed", "The If-Match header doesn't match the access assignment's current etag.");
        a.Roles = Roles(r, body);
        a.ETag = NewETag();
        a.Modified = DateTimeOffset.UtcNow;
        return Graph.Ok(AssignmentJson(a));
    }

    /// <summary>The roles of an assignment body: at least one, and only roles the relationship holds.</summary>
    private static List<string> Roles(GdapRelationship r, JsonNode? body)
    {
        var roles = RolesOf(body?["accessDetails"]);
        if (roles.Count == 0) throw Bad("The accessDetails must name at least one role.");
        if (roles.FirstOrDefault(x => !r.Roles.Contains(x, StringComparer.OrdinalIgnoreCase)) is { } missing)
            throw Bad($"The role '{missing}' isn't part of the relationship.");
        return roles;
    }

    private static string NewETag() => $"W/\"{Cloud.Random(12)}\"";

    // ---- the customer's approval in the admin portal ----

    /// <summary>The requests waiting for one customer, or (<paramref name="tenant"/> null) for every customer.</summary>
    private static IResult ApprovalPage(Cloud cloud, string? tenant, string? message)
    {
        lock (cloud.Gate)
        {
            var customer = cloud.Tenant(tenant);
            if (tenant is not null && customer is null) return Html("Unknown organization", $"<p>No organization '{E(tenant)}' here.</p>", 404);
            var list = new StringBuilder();
            foreach (var r in cloud.State.Relationships.Select(Settle).Where(r => (customer is null || r.CustomerTenantId == customer.Id) && r.Status == "approvalPending"))
            {
                var at = cloud.Tenant(r.CustomerTenantId)!;
                var admins = at.Users.Where(u => at.RolesOf(u.Id).Contains(Cloud.GlobalAdministrator)).ToList();
                var roles = string.Join(", ", r.Roles.Select(x => Cloud.RoleNames.GetValueOrDefault(x) ?? x));
                list.Append($"<section><h2>{E(cloud.Tenant(r.PartnerTenantId)?.Name)} asks {E(at.Name)}: {E(r.DisplayName)}</h2>" +
                            $"<p>Duration {E(r.Duration)}, {(r.AutoExtendDuration == "P180D" ? "extends itself by 180 days" : "doesn't extend itself")}.</p>" +
                            $"<p>Roles: {E(roles)}</p><form method=\"post\" action=\"/admin.microsoft.com/approve/{E(at.Id)}\"><input type=\"hidden\" name=\"relationship\" value=\"{E(r.Id)}\">" +
                            "<label>Signed in as <select name=\"account\">" +
                            string.Concat(admins.Select(a => $"<option>{E(a.UserPrincipalName)}</option>")) +
                            "</select></label> <button type=\"submit\">Approve all</button></form></section>");
            }
            return Html(customer is null ? "Partner requests" : $"Partner requests for {customer.Name}",
                (message is null ? "" : $"<p class=\"note\">{E(message)}</p>") +
                (list.Length == 0 ? "<p>No partner requests wait for approval.</p>" : list.ToString()));
        }
    }

    /// <summary>A Global Administrator of the customer approves a waiting request: it is active from now for its duration.</summary>
    private static IResult Approve(Cloud cloud, string tenant, string relationshipId, string account)
    {
        lock (cloud.Gate)
        {
            if (cloud.Tenant(tenant) is not { } customer) return Html("Unknown organization", $"<p>No organization '{E(tenant)}' here.</p>", 404);
            var r = cloud.State.Relationships.FirstOrDefault(x => x.Id == relationshipId && x.CustomerTenantId == customer.Id);
            if (r is null || r.Status != "approvalPending") return ApprovalPage(cloud, tenant, "That request doesn't wait for approval (anymore).");
            // The approver is only the account named in the posted form, checked for the Global
            // Administrator role, with no password or session behind it, unlike the real admin
            // center, where only a signed-in administrator of the customer can approve.
            if (customer.User(account) is not { } user || !customer.RolesOf(user.Id).Contains(Cloud.GlobalAdministrator))
                return ApprovalPage(cloud, tenant, "Only a Global Administrator of the organization can approve a partner request.");
            r.Status = "active";
            r.Activated = DateTimeOffset.UtcNow;
            r.EndDate = r.Activated + XmlConvert.ToTimeSpan(r.Duration);
        }
        return ApprovalPage(cloud, tenant, "Approved. The partner has these roles now.");
    }

    private static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>{E(title)}</title><style>" +
        "body{font-family:sans-serif;background:#f2f2f2}main{max-width:40rem;margin:3rem auto;background:#fff;padding:2rem;box-shadow:0 2px 6px #0003}" +
        ".note{background:#eef6ee;padding:.5rem}section{border-top:1px solid #ddd;margin-top:1rem}button{background:#0067b8;color:#fff;border:0;padding:.4rem 1.2rem}" +
        $"</style></head><body><main><div>Microsoft 365 admin center (stand-in)</div><h1>{E(title)}</h1>{body}</main></body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, status);

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
}
