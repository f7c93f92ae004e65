// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud;

/// <summary>A refusal in the caller's API's own shape: status, code and message.</summary>
public sealed class CloudError(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

/// <summary>Who is calling, from the bearer token: the tenant the token is for, the account (from its home tenant,
/// which differs for a partner signed in through GDAP), the delegated scopes and the directory roles.</summary>
public sealed record Caller(Cloud Cloud, Tenant Tenant, Tenant Home, User User, IReadOnlySet<string> Scopes, IReadOnlyList<string> Wids)
{
    public State State => Cloud.State;
    /// <summary>A partner's account working at a customer through GDAP.</summary>
    public bool ViaPartner => Home != Tenant;
    public bool HasRole(params string[] templateIds) => templateIds.Any(r => Wids.Contains(r, StringComparer.OrdinalIgnoreCase));
    /// <summary>Refuses (403) unless the account holds one of the roles here.</summary>
    public void RequireRole(params string[] templateIds) { if (!HasRole(templateIds)) throw Graph.Denied(); }
    /// <summary>Refuses (403) unless the token carries one of the space-separated scopes.</summary>
    public void RequireScope(string anyOf) { if (anyOf.Length > 0 && !anyOf.Split(' ').Any(Scopes.Contains)) throw Graph.Denied(); }
}

/// <summary>Small readers for JSON trees.</summary>
public static class CloudJson
{
    public static string Get(this JsonNode? node, string name) => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    public static List<string> GetList(this JsonNode? node, string name) => node?[name] is JsonArray a ? a.Select(x => x?.ToString() ?? "").ToList() : [];
}

/// <summary>
/// Microsoft Graph (<c>/graph.microsoft.com/v1.0/...</c>): the shared machinery (<see cref="Run"/> checks the token
/// and scopes and holds the state lock; <see cref="List"/> pages and queries; projections of the state into Graph's
/// JSON) and the endpoints of sign-in, check and permission repair: /me, /me/authentication/methods,
/// /organization, /users, /groups, /subscribedSkus, /sites?search=, /sites/root, /servicePrincipals,
/// /oauth2PermissionGrants, /directoryRoles and their members, and $batch. Other areas map theirs in files of their own.
/// </summary>
public static class Graph
{
    public const string Prefix = "/graph.microsoft.com/v1.0";
    public const int PageSize = 100;

    // Delegated scopes that allow a call (any one of them).
    public const string UserScopes = "User.Read.All User.ReadWrite.All Directory.Read.All Directory.ReadWrite.All";
    public const string MeScopes = "User.Read User.ReadWrite " + UserScopes;
    public const string GroupScopes = "Group.Read.All Group.ReadWrite.All GroupMember.Read.All GroupMember.ReadWrite.All Directory.Read.All Directory.ReadWrite.All";
    public const string OrganizationScopes = "User.Read Organization.Read.All Organization.ReadWrite.All Directory.Read.All Directory.ReadWrite.All";
    public const string SkuScopes = "Organization.Read.All Organization.ReadWrite.All LicenseAssignment.Read.All Directory.Read.All Directory.ReadWrite.All";
    public const string ApplicationScopes = "Application.Read.All Application.ReadWrite.All Directory.Read.All Directory.ReadWrite.All";
    public const string GrantReadScopes = "DelegatedPermissionGrant.Read.All DelegatedPermissionGrant.ReadWrite.All Directory.Read.All Directory.ReadWrite.All";
    public const string GrantWriteScopes = "DelegatedPermissionGrant.ReadWrite.All";
    public const string RoleScopes = "RoleManagement.Read.Directory RoleManagement.ReadWrite.Directory Directory.Read.All Directory.ReadWrite.All";
    public const string MethodScopes = "UserAuthenticationMethod.Read.All UserAuthenticationMethod.ReadWrite.All";
    public const string MyMethodScopes = "UserAuthenticationMethod.Read UserAuthenticationMethod.ReadWrite " + MethodScopes;
    public const string SiteScopes = "Sites.Read.All Sites.ReadWrite.All Sites.Manage.All Sites.FullControl.All";

    private static readonly HttpClient Self = new();

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "/me", (HttpContext ctx) => Run(ctx, MeScopes, c => Ok(Query.Select(ctx, UserJson(c.Home, c.User)))));
        app.MapGet(Prefix + "/me/authentication/methods", (HttpContext ctx) => Run(ctx, MyMethodScopes, c => List(ctx, Methods(c.User), directory: false)));
        app.MapGet(Prefix + "/organization", (HttpContext ctx) => Run(ctx, OrganizationScopes, c => List(ctx, [OrganizationJson(c.Tenant)], directory: false)));
        app.MapGet(Prefix + "/users", (HttpContext ctx) => Run(ctx, UserScopes, c => List(ctx, c.Tenant.Users.Select(u => UserJson(c.Tenant, u)))));
        app.MapGet(Prefix + "/groups", (HttpContext ctx) => Run(ctx, GroupScopes, c => List(ctx, c.Tenant.Groups.Select(g => GroupJson(c.Tenant, g)))));
        app.MapGet(Prefix + "/subscribedSkus", (HttpContext ctx) => Run(ctx, SkuScopes, c => List(ctx, c.Tenant.Skus.Select(s => SkuJson(c.Tenant, s)), directory: false)));

        // Site search finds every site whose title or address holds the text (* finds all), OneDrives included.
        app.MapGet(Prefix + "/sites", (HttpContext ctx, string? search) => Run(ctx, SiteScopes, c => List(ctx, c.Tenant.Sites
            .Where(s => search is null or "*" || s.Title.Contains(search, StringComparison.OrdinalIgnoreCase) || s.Url.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(SiteJson), directory: false)));
        app.MapGet(Prefix + "/sites/root", (HttpContext ctx) => Run(ctx, SiteScopes, c =>
            Ok(Query.Select(ctx, SiteJson(c.Tenant.Sites.FirstOrDefault(s => s.Url.TrimEnd('/').Equals($"https://{c.Tenant.SharePoint}.sharepoint.com", StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("Requested site could not be found"))))));

        app.MapGet(Prefix + "/servicePrincipals", (HttpContext ctx) => Run(ctx, ApplicationScopes, c => List(ctx,
            Cloud.ResourceApps.Keys.Append(c.State.App.ClientId).Where(a => c.Cloud.ServicePrincipalId(c.Tenant, a) is not null)
                .Select(a => ServicePrincipalJson(c.Cloud, c.Tenant, a)))));

        app.MapGet(Prefix + "/oauth2PermissionGrants", (HttpContext ctx) => Run(ctx, GrantReadScopes, c => List(ctx, c.Tenant.Grants.Select(g => GrantJson(c.Cloud, c.Tenant, g)))));
        app.MapPost(Prefix + "/oauth2PermissionGrants", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            return Run(ctx, GrantWriteScopes, c =>
            {
                c.RequireRole(Cloud.GlobalAdministrator, Cloud.PrivilegedRoleAdministrator);
                if (!body.Get("clientId").Equals(c.Tenant.AppServicePrincipalId ?? "-", StringComparison.OrdinalIgnoreCase))
                    throw new CloudError(400, "Request_BadRequest", "Invalid value specified for property 'clientId' of resource 'OAuth2PermissionGrant'.");
                var resource = Cloud.ResourceApps.Keys.FirstOrDefault(a => c.Cloud.ServicePrincipalId(c.Tenant, a)!.Equals(body.Get("resourceId"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new CloudError(400, "Request_BadRequest", "Invalid value specified for property 'resourceId' of resource 'OAuth2PermissionGrant'.");
                if (c.Tenant.Grant(resource) is not null) throw new CloudError(409, "Request_MultipleObjectsWithSameKeyValue", "Permission entry already exists.");
                var grant = new Grant { Id = Cloud.Random(24), ResourceAppId = resource, Scope = body.Get("scope").Trim(), ConsentType = "AllPrincipals" };
                c.Tenant.Grants.Add(grant);
                return Ok(GrantJson(c.Cloud, c.Tenant, grant), 201);
            });
        });
        app.MapMethods(Prefix + "/oauth2PermissionGrants/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var body = await ReadBody(ctx);
            return Run(ctx, GrantWriteScopes, c =>
            {
                c.RequireRole(Cloud.GlobalAdministrator, Cloud.PrivilegedRoleAdministrator);
                var grant = c.Tenant.Grants.FirstOrDefault(g => g.Id == id) ?? throw NotFound($"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
                grant.Scope = body.Get("scope").Trim();
                return Results.NoContent();
            });
        });
        app.MapDelete(Prefix + "/oauth2PermissionGrants/{id}", (HttpContext ctx, string id) => Run(ctx, GrantWriteScopes, c =>
        {
            c.RequireRole(Cloud.GlobalAdministrator, Cloud.PrivilegedRoleAdministrator);
            if (c.Tenant.Grants.RemoveAll(g => g.Id == id) == 0) throw NotFound($"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
            return Results.NoContent();
        }));

        app.MapGet(Prefix + "/directoryRoles", (HttpContext ctx) => Run(ctx, RoleScopes, c => List(ctx, c.Tenant.Roles.Select(r => RoleJson(c.Tenant, r)))));
        app.MapGet(Prefix + "/directoryRoles/{id}/members/{cast?}", (HttpContext ctx, string id, string? cast) =>
            Run(ctx, RoleScopes, c => RoleMembers(ctx, c, c.Tenant.Roles.FirstOrDefault(r => RoleId(c.Tenant, r) == id), cast)));
        app.MapGet(Prefix + "/directoryRoles(roleTemplateId='{templateId}')/members/{cast?}", (HttpContext ctx, string templateId, string? cast) =>
            Run(ctx, RoleScopes, c => RoleMembers(ctx, c, c.Tenant.Roles.FirstOrDefault(r => r.TemplateId.Equals(templateId, StringComparison.OrdinalIgnoreCase)), cast)));

        app.MapPost(Prefix + "/$batch", (Func<HttpContext, Task<IResult>>)Batch);
        // Anything not mapped answers as Graph does for a path it doesn't know.
        app.Map(Prefix + "/{**rest}", (string rest) => Error(400, "BadRequest", $"Resource not found for the segment '{rest.Split('/')[0]}'."));
    }

    /// <summary>Checks the Graph token and the scopes, then runs the handler under the state lock; a <see cref="CloudError"/> becomes Graph's error JSON.</summary>
    public static IResult Run(HttpContext ctx, string scopes, Func<Caller, IResult> handler)
    {
        var cloud = ctx.RequestServices.GetRequiredService<Cloud>();
        try
        {
            lock (cloud.Gate)
            {
                var caller = Authenticate(ctx, cloud, aud => aud is Cloud.GraphResource or Cloud.GraphAppId or Cloud.GraphResource + "/");
                caller.RequireScope(scopes);
                return handler(caller);
            }
        }
        catch (CloudError e) { return Error(e.Status, e.Code, e.Message); }
    }

    /// <summary>The caller behind the request's bearer token, for an audience the check accepts; 401 otherwise. Call inside the lock.</summary>
    public static Caller Authenticate(HttpContext ctx, Cloud cloud, Func<string, bool> audience)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header.Length < 8)
            throw new CloudError(401, "InvalidAuthenticationToken", "Access token is empty.");
        var claims = cloud.Verify(header[7..].Trim())
            ?? throw new CloudError(401, "InvalidAuthenticationToken", "Access token has expired or is not yet valid.");
        if (!audience(claims.Get("aud"))) throw new CloudError(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.");
        var tenant = cloud.Tenant(claims.Get("tid")) ?? throw new CloudError(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid tenant.");
        var (home, user) = cloud.FindUser(claims.Get("oid")) ?? throw new CloudError(401, "InvalidAuthenticationToken", "The user of the access token no longer exists.");
        return new Caller(cloud, tenant, home, user,
            claims.Get("scp").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase), claims.GetList("wids"));
    }

    /// <summary>A Graph collection with $filter/$search/$orderby/$count/$select and paging by $top (default <see cref="PageSize"/>) and
    /// $skiptoken. For <paramref name="directory"/> objects the advanced queries need <c>ConsistencyLevel: eventual</c>.</summary>
    public static IResult List(HttpContext ctx, IEnumerable<JsonObject> items, bool directory = true)
    {
        if (directory && !ctx.Request.Headers["ConsistencyLevel"].ToString().Equals("eventual", StringComparison.OrdinalIgnoreCase)
            && Query.Advanced(ctx) is { } why)
            throw new CloudError(400, "Request_UnsupportedQuery", why);
        var all = Query.Apply(ctx, items);
        var q = ctx.Request.Query;
        var size = int.TryParse(q["$top"], out var top) ? Math.Clamp(top, 1, 999) : PageSize;
        var skip = int.TryParse(q["$skiptoken"], out var s) ? s : 0;
        var result = new JsonObject();
        if (q["$count"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) result["@odata.count"] = all.Count;
        result["value"] = new JsonArray(all.Skip(skip).Take(size).Select(o => (JsonNode)Query.Select(ctx, o)).ToArray());
        if (skip + size < all.Count)
        {
            // The next page at Microsoft's address, as Graph gives it; the program's own handler brings it here.
            var rest = q.Where(p => p.Key != "$skiptoken").Select(p => KeyValuePair.Create(p.Key, (string?)p.Value.ToString()));
            result["@odata.nextLink"] = "https:/" + ctx.Request.Path + QueryString.Create(rest.Append(KeyValuePair.Create("$skiptoken", (string?)(skip + size).ToString())));
        }
        return Ok(result);
    }

    public static IResult Ok(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json; charset=utf-8", Encoding.UTF8, status);

    public static IResult Error(int status, string code, string message) => Ok(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = code, ["message"] = message,
            ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString() },
        },
    }, status);

    public static CloudError Denied() => new(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
    public static CloudError NotFound(string message) => new(404, "Request_ResourceNotFound", message);

    /// <summary>The request's JSON body, or null when it has none.</summary>
    public static async Task<JsonNode?> ReadBody(HttpContext ctx)
    {
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // ---- the state as Graph shows it ----

    public static JsonObject UserJson(Tenant t, User u) => new()
    {
        ["id"] = u.Id, ["userPrincipalName"] = u.UserPrincipalName, ["displayName"] = u.DisplayName,
        ["givenName"] = u.GivenName, ["surname"] = u.Surname, ["mail"] = u.Mail,
        ["accountEnabled"] = u.AccountEnabled, ["userType"] = u.UserType,
        ["jobTitle"] = u.JobTitle, ["department"] = u.Department, ["mobilePhone"] = u.MobilePhone,
        ["officeLocation"] = u.OfficeLocation, ["usageLocation"] = u.UsageLocation, ["businessPhones"] = new JsonArray(),
        ["createdDateTime"] = u.Created, ["signInSessionsValidFromDateTime"] = u.SessionsValidFrom,
        ["assignedLicenses"] = new JsonArray(u.AssignedLicenses.Select(s => (JsonNode)new JsonObject { ["disabledPlans"] = new JsonArray(), ["skuId"] = s }).ToArray()),
    };

    public static JsonObject GroupJson(Tenant t, Group g) => new()
    {
        ["id"] = g.Id, ["displayName"] = g.DisplayName, ["description"] = g.Description,
        ["mailNickname"] = g.MailNickname, ["mail"] = g.MailEnabled ? $"{g.MailNickname}@{t.DefaultDomain}" : null,
        ["mailEnabled"] = g.MailEnabled, ["securityEnabled"] = g.SecurityEnabled,
        ["groupTypes"] = new JsonArray(g.GroupTypes.Select(x => (JsonNode)x).ToArray()),
        ["visibility"] = g.Visibility, ["createdDateTime"] = g.Created,
    };

    /// <summary>A user or group as a directoryObject (with its @odata.type); null when the id is neither.</summary>
    public static JsonObject? DirectoryObject(Tenant t, string id)
    {
        var json = t.User(id) is { } u ? UserJson(t, u) : t.Group(id) is { } g ? GroupJson(t, g) : null;
        json?.Insert(0, "@odata.type", t.User(id) is not null ? "#microsoft.graph.user" : "#microsoft.graph.group");
        return json;
    }

    public static JsonObject OrganizationJson(Tenant t) => new()
    {
        ["id"] = t.Id, ["displayName"] = t.Name, ["countryLetterCode"] = t.CountryLetterCode, ["tenantType"] = "AAD",
        ["verifiedDomains"] = new JsonArray(t.Domains.Select(d => (JsonNode)new JsonObject
        {
            ["name"] = d, ["isDefault"] = d == t.DefaultDomain, ["isInitial"] = d == t.InitialDomain, ["type"] = "Managed",
            ["capabilities"] = "Email, OfficeCommunicationsOnline",
        }).ToArray()),
    };

    public static JsonObject ServicePrincipalJson(Cloud cloud, Tenant t, string appId) => new()
    {
        ["id"] = cloud.ServicePrincipalId(t, appId), ["appId"] = appId,
        ["displayName"] = Cloud.ResourceApps.GetValueOrDefault(appId) ?? cloud.State.App.DisplayName,
        ["accountEnabled"] = true, ["servicePrincipalType"] = "Application",
    };

    public static JsonObject GrantJson(Cloud cloud, Tenant t, Grant g) => new()
    {
        ["id"] = g.Id, ["clientId"] = t.AppServicePrincipalId, ["consentType"] = g.ConsentType,
        ["principalId"] = g.PrincipalId, ["resourceId"] = cloud.ServicePrincipalId(t, g.ResourceAppId), ["scope"] = g.Scope,
    };

    public static string RoleId(Tenant t, DirectoryRole r) => Cloud.StableId(t.Id + "/role/" + r.TemplateId);

    public static JsonObject RoleJson(Tenant t, DirectoryRole r) => new()
    {
        ["id"] = RoleId(t, r), ["roleTemplateId"] = r.TemplateId,
        ["displayName"] = Cloud.RoleNames.GetValueOrDefault(r.TemplateId) ?? r.TemplateId, ["description"] = "",
    };

    public static JsonObject SkuJson(Tenant t, Sku s) => new()
    {
        ["id"] = t.Id + "_" + s.SkuId, ["skuId"] = s.SkuId, ["skuPartNumber"] = s.PartNumber, ["appliesTo"] = "User",
        ["capabilityStatus"] = s.Enabled > 0 ? "Enabled" : s.Warning > 0 ? "Warning" : "Suspended",
        ["consumedUnits"] = t.Users.Count(u => u.AssignedLicenses.Contains(s.SkuId, StringComparer.OrdinalIgnoreCase)),
        ["prepaidUnits"] = new JsonObject { ["enabled"] = s.Enabled, ["suspended"] = s.Suspended, ["warning"] = s.Warning, ["lockedOut"] = 0 },
        ["servicePlans"] = new JsonArray(s.ServicePlans.Select(p => (JsonNode)new JsonObject
        {
            ["servicePlanId"] = p.Id, ["servicePlanName"] = p.Name, ["provisioningStatus"] = "Success", ["appliesTo"] = "User",
        }).ToArray()),
    };

    /// <summary>Graph's id of a site: host, site collection id, web id.</summary>
    public static string SiteId(Site s) => $"{new Uri(s.Url).Host},{s.Id},{Cloud.StableId(s.Id + "/web")}";

    public static JsonObject SiteJson(Site s) => new()
    {
        ["id"] = SiteId(s), ["name"] = s.Url.TrimEnd('/').Split('/')[^1], ["displayName"] = s.Title, ["webUrl"] = s.Url,
        ["createdDateTime"] = s.Created, ["siteCollection"] = new JsonObject { ["hostname"] = new Uri(s.Url).Host },
    };

    /// <summary>The user's sign-in methods as Graph lists them: the password first, then the others.</summary>
    public static IEnumerable<JsonObject> Methods(User u) =>
        u.AuthMethods.Select(m => new JsonObject
        {
            ["@odata.type"] = $"#microsoft.graph.{m.Type}AuthenticationMethod", ["id"] = m.Id, ["createdDateTime"] = m.Created,
            ["displayName"] = m.DisplayName, ["phoneNumber"] = m.PhoneNumber, ["phoneType"] = m.PhoneNumber is null ? null : "mobile",
            ["emailAddress"] = m.EmailAddress,
        }).Prepend(new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.passwordAuthenticationMethod", ["id"] = "28c10230-6103-485e-b985-444c60001490",
            ["createdDateTime"] = u.Created, ["password"] = null,
        });

    private static IResult RoleMembers(HttpContext ctx, Caller c, DirectoryRole? role, string? cast)
    {
        if (role is null) throw NotFound("Resource not found for the segment 'directoryRoles'.");
        var members = role.Members.Select(id => DirectoryObject(c.Tenant, id)).OfType<JsonObject>();
        if (cast is { Length: > 0 }) members = members.Where(m => m.Get("@odata.type") == "#" + cast);
        return List(ctx, members);
    }

    /// <summary>JSON batching: each inner request is sent to this stand-in with the batch's token, up to twenty.</summary>
    private static async Task<IResult> Batch(HttpContext ctx)
    {
        var body = await ReadBody(ctx);
        var cloud = ctx.RequestServices.GetRequiredService<Cloud>();
        try { lock (cloud.Gate) Authenticate(ctx, cloud, aud => aud is Cloud.GraphResource or Cloud.GraphAppId); }
        catch (CloudError e) { return Error(e.Status, e.Code, e.Message); }
        if (body?["requests"] is not JsonArray requests) return Error(400, "BadRequest", "Invalid batch payload format.");
        if (requests.Count > 20) return Error(400, "BadRequest", "Number of requests in a batch exceeds the limit of 20.");
        var responses = new JsonArray();
        foreach (var r in requests)
        {
            using var inner = new HttpRequestMessage(new HttpMethod(r.Get("method") is { Length: > 0 } m ? m : "GET"),
                $"{ctx.Request.Scheme}://{ctx.Request.Host}{Prefix}/{r.Get("url").TrimStart('/')}");
            inner.Headers.TryAddWithoutValidation("Authorization", ctx.Request.Headers.Authorization.ToString());
            if (ctx.Request.Headers.TryGetValue("ConsistencyLevel", out var level)) inner.Headers.TryAddWithoutValidation("ConsistencyLevel", level.ToString());
            foreach (var (name, value) in r?["headers"] as JsonObject ?? []) inner.Headers.TryAddWithoutValidation(name, value?.ToString());
            if (r?["body"] is { } content) inner.Content = new StringContent(content.ToJsonString(), Encoding.UTF8, "application/json");
            using var answer = await Self.SendAsync(inner);
            var text = await answer.Content.ReadAsStringAsync();
            responses.Add(new JsonObject
            {
                ["id"] = r.Get("id"), ["status"] = (int)answer.StatusCode,
                ["headers"] = new JsonObject { ["Content-Type"] = "application/json" },
                ["body"] = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text),
            });
        }
        return Ok(new JsonObject { ["responses"] = responses });
    }
}

/// <summary>A SharePoint REST call: the caller, the site it addresses, the part of the path after <c>/_api/</c> as matched, and the body.</summary>
public sealed record SpCall(HttpContext Http, Caller Caller, Site Site, Match Match, JsonNode? Body)
{
    public Tenant Tenant => Caller.Tenant;
    /// <summary>A named group of the route's pattern.</summary>
    public string this[string group] => Match.Groups[group].Value;
}

/// <summary>The SharePoint REST routes of all areas: method, pattern over the path after /_api/ (without the query), handler.</summary>
public sealed class SharePointRoutes : List<(string Method, Regex Pattern, Func<SpCall, IResult> Handler)>;

/// <summary>
/// SharePoint Online's REST API (<c>/{name}.sharepoint.com/{site path}/_api/...</c>): one endpoint takes every call,
/// checks the SharePoint token (audience the site's host, the host of the token's tenant, AllSites scopes; a partner's
/// GDAP token gets 401 as at Microsoft), finds the site and dispatches to the routes areas add with <see cref="Add"/>.
/// Answers are nometadata JSON; errors come as <c>odata.error</c>. Mapped here: <c>web</c>.
/// </summary>
public static class SharePointRest
{
    /// <summary>Adds a route; <paramref name="pattern"/> is a regular expression over the path after /_api/, e.g. <c>web/lists\(guid'(?&lt;id&gt;[^']+)'\)</c>.</summary>
    public static void Add(WebApplication app, string method, string pattern, Func<SpCall, IResult> handler) =>
        app.Services.GetRequiredService<SharePointRoutes>().Add((method, new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handler));

    public static void Map(WebApplication app)
    {
        Add(app, "GET", "web", c => { c.RequireLevel(2); return Graph.Ok(Query.Select(c.Http, WebJson(c.Site))); });
        app.Map("/{host}/{**path}", Dispatch);
    }

    private static async Task<IResult> Dispatch(HttpContext ctx, string host, string? path, Cloud cloud, SharePointRoutes routes)
    {
        if (!host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase)) return Results.NotFound();
        path ??= "";
        var at = path.IndexOf("_api/", StringComparison.OrdinalIgnoreCase);
        if (at < 0 || at > 0 && path[at - 1] != '/') return Error(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
        var siteUrl = ("https://" + host + "/" + path[..at]).TrimEnd('/');
        var api = path[(at + 5)..].TrimEnd('/');
        var body = await Graph.ReadBody(ctx);
        lock (cloud.Gate)
        {
            try
            {
                var caller = Graph.Authenticate(ctx, cloud, aud => aud.TrimEnd('/').Equals("https://" + host, StringComparison.OrdinalIgnoreCase));
                if (cloud.TenantOfSharePoint(host) != caller.Tenant || caller.ViaPartner)
                    throw new CloudError(401, "-2147024891, System.UnauthorizedAccessException", "Unsupported app only token or token of another tenant.");
                caller.RequireScope(HttpMethods.IsGet(ctx.Request.Method) ? "AllSites.Read AllSites.Write AllSites.Manage AllSites.FullControl" : "AllSites.Write AllSites.Manage AllSites.FullControl");
                var site = caller.Tenant.Sites.FirstOrDefault(s => s.Url.TrimEnd('/').Equals(siteUrl, StringComparison.OrdinalIgnoreCase))
                    ?? throw new CloudError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
                foreach (var (method, pattern, handler) in routes)
                    if (method.Equals(ctx.Request.Method, StringComparison.OrdinalIgnoreCase) && pattern.Match(api) is { Success: true } match)
                        return handler(new SpCall(ctx, caller, site, match, body));
                throw new CloudError(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", $"Cannot find resource for the request {api}.");
            }
            catch (CloudError e) { return Error(e.Status, e.Code, e.Message); }
        }
    }

    public static IResult Error(int status, string code, string message) => Graph.Ok(new JsonObject
    {
        ["odata.error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "en-US", ["value"] = message } },
    }, status);

    public static CloudError AccessDenied() => new(403, "-2147024891, System.UnauthorizedAccessException", "Access denied. You do not have permission to perform this action or access this resource.");

    /// <summary>Refuses (403) unless the caller has at least this permission level (role type) on the site.</summary>
    public static void RequireLevel(this SpCall c, int roleType)
    {
        if (Rank(Level(c.Site, c.Tenant, c.Caller.User, c.Caller.Wids, c.Site.RoleAssignments)) < Rank(roleType)) throw AccessDenied();
    }

    /// <summary>The site principals that stand for a user: the user itself, security or Microsoft 365 groups it is in, everyone, and the SharePoint groups holding any of those.</summary>
    public static HashSet<int> PrincipalsOf(Site site, Tenant t, User u)
    {
        var groups = t.GroupsOf(u.Id).Select(g => g.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var direct = site.Principals.Where(p => p.PrincipalType != 8 && (
            p.LoginName.EndsWith("|" + u.UserPrincipalName, StringComparison.OrdinalIgnoreCase)
            || groups.Any(g => p.LoginName.EndsWith("|" + g, StringComparison.OrdinalIgnoreCase))
            || t.Groups.Any(g => g.Owners.Contains(u.Id, StringComparer.OrdinalIgnoreCase) && p.LoginName.EndsWith("|" + g.Id + "_o", StringComparison.OrdinalIgnoreCase))
            || p.LoginName == "c:0(.s|true" || u.UserType == "Member" && p.LoginName.StartsWith("c:0-.f|rolemanager|spo-grid-all-users", StringComparison.Ordinal)))
            .Select(p => p.Id).ToHashSet();
        direct.UnionWith(site.Principals.Where(p => p.PrincipalType == 8 && p.Members.Any(direct.Contains)).Select(p => p.Id).ToList());
        return direct;
    }

    /// <summary>The highest permission level (role type) a user has through the given assignments; tenant and SharePoint admins and site admins have Full Control (5).</summary>
    public static int Level(Site site, Tenant t, User u, IReadOnlyList<string> wids, List<SpRoleAssignment> assignments)
    {
        if (wids.Contains(Cloud.GlobalAdministrator) || wids.Contains(Cloud.SharePointAdministrator)) return 5;
        var mine = PrincipalsOf(site, t, u);
        if (site.Principals.Any(p => p.IsSiteAdmin && mine.Contains(p.Id))) return 5;
        return assignments.Where(a => mine.Contains(a.PrincipalId)).SelectMany(a => a.Roles).OrderByDescending(Rank).FirstOrDefault();
    }

    /// <summary>Role types ranked by what they allow: Read 2 &lt; Contribute 3 &lt; Edit 6 &lt; Full Control 5.</summary>
    public static int Rank(int roleType) => roleType switch { 2 => 1, 3 => 2, 6 => 3, 5 => 4, _ => 0 };

    public static string ServerRelativeUrl(Site s) => new Uri(s.Url).AbsolutePath.TrimEnd('/') is { Length: > 0 } p ? p : "/";

    public static JsonObject WebJson(Site s) => new()
    {
        ["Id"] = Cloud.StableId(s.Id + "/web"), ["Title"] = s.Title, ["Url"] = s.Url, ["ServerRelativeUrl"] = ServerRelativeUrl(s),
        ["WebTemplate"] = s.Template.Split('#')[0], ["Created"] = s.Created, ["Description"] = "", ["HasUniqueRoleAssignments"] = true,
    };
}
