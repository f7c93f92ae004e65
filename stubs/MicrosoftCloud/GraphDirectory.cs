// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud;

/// <summary>
/// Microsoft Graph's directory writes and per-object reads: a user by id or sign-in name, created with a password
/// profile, updated (fields, password, enabled), deleted, sessions revoked, licences assigned and their details,
/// member-of and transitive member-of, sign-in methods and their removal; a group by id, created (Microsoft 365 or
/// security), updated, deleted, its members and owners listed, added and removed. The signed-in account needs the
/// directory role Graph asks for each change, as at Microsoft.
/// </summary>
public static class GraphDirectory
{
    private const string Prefix = Graph.Prefix;
    private const string UserWrite = "User.ReadWrite.All Directory.ReadWrite.All";
    private const string GroupWrite = "Group.ReadWrite.All Directory.ReadWrite.All";
    private const string MemberWrite = "GroupMember.ReadWrite.All " + GroupWrite;
    private static readonly string[] UserAdmins = [Cloud.GlobalAdministrator, "fe930be7-5e62-47db-91af-98c3a49a38b1"];
    private static readonly string[] LicenceAdmins = [.. UserAdmins, "4d6ac14f-3453-41d0-bef9-a3e0c569773a"];
    private static readonly string[] GroupAdmins = [.. UserAdmins, "fdd7a751-b60b-444a-984c-02652fe8fa1c"];
    private static readonly string[] MethodAdmins = [Cloud.GlobalAdministrator, "c4e39bd9-1100-46d3-8c65-fb160da0071f", "7be44c8a-adaf-4e2a-84d6-ab2649e08a13"];

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "/users/{id}", (HttpContext ctx, string id) => Graph.Run(ctx, Graph.UserScopes, c => Graph.Ok(Query.Select(ctx, UserJson(c.Tenant, User(c, id))))));
        app.MapPost(Prefix + "/users", async (HttpContext ctx) => { var body = await Graph.ReadBody(ctx); return Graph.Run(ctx, UserWrite, c => CreateUser(c, body)); });
        app.MapMethods(Prefix + "/users/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, UserWrite + (body?["passwordProfile"] is null ? "" : " User-PasswordProfile.ReadWrite.All"), c => UpdateUser(c, User(c, id), body));
        });
        app.MapDelete(Prefix + "/users/{id}", (HttpContext ctx, string id) => Graph.Run(ctx, "User.DeleteRestore.All " + UserWrite, c =>
        {
            c.RequireRole(UserAdmins);
            var u = User(c, id);
            // The user is removed from the tenant at once, together with its group and role
            // memberships. Graph instead moves a deleted user to deleted items, where it can be
            // restored for 30 days.
            c.Tenant.Users.Remove(u);
            foreach (var g in c.Tenant.Groups) { g.Members.Remove(u.Id); g.Owners.Remove(u.Id); }
            foreach (var r in c.Tenant.Roles) r.Members.Remove(u.Id);
            return Results.NoContent();
        }));
        app.MapPost(Prefix + "/users/{id}/revokeSignInSessions", (HttpContext ctx, string id) => Graph.Run(ctx, "User.RevokeSessions.All " + UserWrite, c =>
        {
            c.RequireRole([.. UserAdmins, .. MethodAdmins]);
            User(c, id).SessionsValidFrom = DateTimeOffset.UtcNow;
            return Graph.Ok(new JsonObject { ["value"] = true });
        }));
        app.MapPost(Prefix + "/users/{id}/assignLicense", async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, "LicenseAssignment.ReadWrite.All " + UserWrite, c => AssignLicense(c, User(c, id), body));
        });
        app.MapGet(Prefix + "/users/{id}/licenseDetails", (HttpContext ctx, string id) => Graph.Run(ctx, "LicenseAssignment.Read.All " + Graph.UserScopes, c =>
            Graph.List(ctx, User(c, id).AssignedLicenses.Select(s => c.Tenant.Skus.FirstOrDefault(k => k.SkuId.Equals(s, StringComparison.OrdinalIgnoreCase)))
                .OfType<Sku>().Select(s => new JsonObject
                {
                    ["id"] = s.SkuId, ["skuId"] = s.SkuId, ["skuPartNumber"] = s.PartNumber,
                    ["servicePlans"] = Graph.SkuJson(c.Tenant, s)["servicePlans"]!.DeepClone(),
                }), directory: false)));
        app.MapGet(Prefix + "/users/{id}/memberOf", (HttpContext ctx, string id) => Graph.Run(ctx, Graph.UserScopes, c => Graph.List(ctx, MemberOf(c.Tenant, User(c, id).Id, transitive: false))));
        app.MapGet(Prefix + "/users/{id}/transitiveMemberOf", (HttpContext ctx, string id) => Graph.Run(ctx, Graph.UserScopes, c => Graph.List(ctx, MemberOf(c.Tenant, User(c, id).Id, transitive: true))));
        app.MapGet(Prefix + "/users/{id}/authentication/methods", (HttpContext ctx, string id) => Graph.Run(ctx, Graph.MethodScopes, c =>
        {
            c.RequireRole([.. MethodAdmins, "f2ef992c-3afb-46b9-b7cf-a126ee74c451"]);
            return Graph.List(ctx, Graph.Methods(User(c, id)), directory: false);
        }));
        app.MapDelete(Prefix + "/users/{id}/authentication/{collection}/{methodId}", (HttpContext ctx, string id, string collection, string methodId) =>
            Graph.Run(ctx, "UserAuthenticationMethod.ReadWrite.All", c =>
            {
                c.RequireRole(MethodAdmins);
                if (collection == "passwordMethods") throw new CloudError(400, "badRequest", "The password method can't be deleted.");
                var u = User(c, id);
                if (u.AuthMethods.RemoveAll(m => m.Id == methodId && m.Type + "Methods" == collection) == 0)
                    throw Graph.NotFound($"Authentication method '{methodId}' not found.");
                return Results.NoContent();
            }));

        app.MapGet(Prefix + "/groups/{id}", (HttpContext ctx, string id) => Graph.Run(ctx, Graph.GroupScopes, c => Graph.Ok(Query.Select(ctx, Graph.GroupJson(c.Tenant, Group(c, id))))));
        app.MapPost(Prefix + "/groups", async (HttpContext ctx) => { var body = await Graph.ReadBody(ctx); return Graph.Run(ctx, "Group.Create " + GroupWrite, c => CreateGroup(c, body)); });
        app.MapMethods(Prefix + "/groups/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, GroupWrite, c =>
            {
                var g = Group(c, id);
                RequireGroupAdminOrOwner(c, g);
                if (body?["displayName"] is not null) g.DisplayName = Required(body, "displayName", "Group");
                if (body?.AsObject().ContainsKey("description") == true) g.Description = Optional(body, "description", "Group");
                if (body?["visibility"] is not null && g.GroupTypes.Contains("Unified")) g.Visibility = body.Get("visibility");
                return Results.NoContent();
            });
        });
        app.MapDelete(Prefix + "/groups/{id}", (HttpContext ctx, string id) => Graph.Run(ctx, GroupWrite, c =>
        {
            var g = Group(c, id);
            RequireGroupAdminOrOwner(c, g);
            // The group is removed at once. Graph instead keeps a deleted Microsoft 365 group in
            // deleted items, where it can be restored for 30 days.
            c.Tenant.Groups.Remove(g);
            foreach (var other in c.Tenant.Groups) other.Members.Remove(g.Id);
            return Results.NoContent();
        }));
        app.MapGet(Prefix + "/groups/{id}/{relation:regex(^(members|owners)$)}", (HttpContext ctx, string id, string relation) => Graph.Run(ctx, Graph.GroupScopes, c =>
            Graph.List(ctx, Relation(Group(c, id), relation).Select(m => Graph.DirectoryObject(c.Tenant, m)).OfType<JsonObject>())));
        app.MapPost(Prefix + "/groups/{id}/{relation:regex(^(members|owners)$)}/$ref", async (HttpContext ctx, string id, string relation) =>
        {
            var body = await Graph.ReadBody(ctx);
            return Graph.Run(ctx, MemberWrite, c =>
            {
                var g = Group(c, id);
                RequireGroupAdminOrOwner(c, g);
                var objectId = body.Get("@odata.id").Split('/')[^1];
                if (Graph.DirectoryObject(c.Tenant, objectId) is null || relation == "owners" && c.Tenant.User(objectId) is null)
                    throw new CloudError(404, "Request_ResourceNotFound", $"Resource '{objectId}' does not exist or one of its queried reference-property objects are not present.");
                var list = Relation(g, relation);
                if (list.Contains(objectId, StringComparer.OrdinalIgnoreCase))
                    throw new CloudError(400, "Request_BadRequest", $"One or more added object references already exist for the following modified properties: '{relation}'.");
                list.Add(c.Tenant.User(objectId)?.Id ?? c.Tenant.Group(objectId)!.Id);
                return Results.NoContent();
            });
        });
        app.MapDelete(Prefix + "/groups/{id}/{relation:regex(^(members|owners)$)}/{objectId}/$ref", (HttpContext ctx, string id, string relation, string objectId) =>
            Graph.Run(ctx, MemberWrite, c =>
            {
                var g = Group(c, id);
                RequireGroupAdminOrOwner(c, g);
                if (Relation(g, relation).RemoveAll(m => m.Equals(objectId, StringComparison.OrdinalIgnoreCase)) == 0)
                    throw new CloudError(404, "Request_ResourceNotFound", $"Resource '{objectId}' does not exist or one of its queried reference-property objects are not present.");
                return Results.NoContent();
            }));
    }

    private static User User(Caller c, string idOrUpn) => c.Tenant.User(idOrUpn)
        ?? throw Graph.NotFound($"Resource '{idOrUpn}' does not exist or one of its queried reference-property objects are not present.");

    private static Group Group(Caller c, string id) => c.Tenant.Group(id)
        ?? throw Graph.NotFound($"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");

    private static List<string> Relation(Group g, string relation) => relation == "owners" ? g.Owners : g.Members;

    /// <summary>Group changes take a groups or user admin, or an owner of that group.</summary>
    private static void RequireGroupAdminOrOwner(Caller c, Group g)
    {
        if (!g.Owners.Contains(c.User.Id, StringComparer.OrdinalIgnoreCase)) c.RequireRole(GroupAdmins);
    }

    /// <summary>Graph's user with the fields that only a read of one user adds.</summary>
    private static JsonObject UserJson(Tenant t, User u)
    {
        var json = Graph.UserJson(t, u);
        json["companyName"] = u.CompanyName;
        return json;
    }

    /// <summary>The groups and directory roles an object is in; transitive: also through groups.</summary>
    private static IEnumerable<JsonObject> MemberOf(Tenant t, string id, bool transitive)
    {
        var groups = transitive ? t.GroupsOf(id) : t.Groups.Where(g => g.Members.Contains(id, StringComparer.OrdinalIgnoreCase)).ToHashSet();
        var holders = groups.Select(g => g.Id).Append(id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var roles = t.Roles.Where(r => r.Members.Any(holders.Contains)).Select(r =>
        {
            var json = Graph.RoleJson(t, r);
            json.Insert(0, "@odata.type", "#microsoft.graph.directoryRole");
            return json;
        });
        return groups.Select(g => Graph.DirectoryObject(t, g.Id)!).Concat(roles);
    }

    private static readonly Dictionary<string, Action<User, string?>> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["givenName"] = (u, v) => u.GivenName = v, ["surname"] = (u, v) => u.Surname = v, ["jobTitle"] = (u, v) => u.JobTitle = v,
        ["department"] = (u, v) => u.Department = v, ["officeLocation"] = (u, v) => u.OfficeLocation = v,
        ["mobilePhone"] = (u, v) => u.MobilePhone = v, ["companyName"] = (u, v) => u.CompanyName = v,
        ["usageLocation"] = (u, v) => u.UsageLocation = v,
    };

    private static IResult CreateUser(Caller c, JsonNode? body)
    {
        c.RequireRole(UserAdmins);
        var upn = Required(body, "userPrincipalName", "User");
        Required(body, "mailNickname", "User");
        var domain = upn.Split('@') is [{ Length: > 0 }, var d] ? d : "";
        if (!c.Tenant.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            throw new CloudError(400, "Request_BadRequest", "The domain portion of the userPrincipalName property is invalid. You must use one of the verified domain names in your organization.");
        if (c.Tenant.User(upn) is not null)
            throw new CloudError(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
        var u = new User { Id = Guid.NewGuid().ToString(), UserPrincipalName = upn, DisplayName = Required(body, "displayName", "User") };
        u.AccountEnabled = body?["accountEnabled"]?.GetValue<bool>() ?? throw Invalid("accountEnabled", "User");
        SetPassword(u, body?["passwordProfile"] ?? throw Invalid("passwordProfile", "User"));
        foreach (var (name, set) in Fields) set(u, Optional(body, name, "User"));
        c.Tenant.Users.Add(u);
        return Graph.Ok(UserJson(c.Tenant, u), 201);
    }

    private static IResult UpdateUser(Caller c, User u, JsonNode? body)
    {
        c.RequireRole(UserAdmins);
        if (body?["displayName"] is not null) u.DisplayName = Required(body, "displayName", "User");
        foreach (var (name, set) in Fields)
            if (body?.AsObject().ContainsKey(name) == true) set(u, Optional(body, name, "User"));
        if (body?["accountEnabled"] is { } enabled) u.AccountEnabled = enabled.GetValue<bool>();
        if (body?["passwordProfile"] is { } profile) SetPassword(u, profile);
        return Results.NoContent();
    }

    /// <summary>Microsoft's default password rule: 8 to 256 characters, three of capitals, small letters, digits and symbols.
    /// A new password ends the sessions.</summary>
    private static void SetPassword(User u, JsonNode profile)
    {
        var password = profile.Get("password");
        var kinds = new[] { @"[A-Z]", @"[a-z]", @"[0-9]", @"[^A-Za-z0-9]" }.Count(k => Regex.IsMatch(password, k));
        if (password.Length is < 8 or > 256 || kinds < 3)
            throw new CloudError(400, "Request_BadRequest", "The specified password does not comply with password complexity requirements. Please provide a different password.");
        u.Password = password;
        u.ForceChangePasswordNextSignIn = profile["forceChangePasswordNextSignIn"]?.GetValue<bool>() ?? false;
        u.SessionsValidFrom = DateTimeOffset.UtcNow;
    }

    private static IResult AssignLicense(Caller c, User u, JsonNode? body)
    {
        c.RequireRole(LicenceAdmins);
        var add = (body?["addLicenses"]?.AsArray() ?? []).Select(l => l.Get("skuId")).ToList();
        var remove = body.GetList("removeLicenses");
        if (add.Count > 0 && string.IsNullOrEmpty(u.UsageLocation))
            throw new CloudError(400, "Request_BadRequest", "License assignment cannot be done for user with invalid usage location.");
        foreach (var id in add.Concat(remove))
            if (!c.Tenant.Skus.Any(s => s.SkuId.Equals(id, StringComparison.OrdinalIgnoreCase)))
                throw new CloudError(400, "Request_BadRequest", $"License {id} does not correspond to a valid company License.");
        foreach (var id in add.Where(id => !u.AssignedLicenses.Contains(id, StringComparer.OrdinalIgnoreCase)))
        {
            var sku = c.Tenant.Skus.First(s => s.SkuId.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (c.Tenant.Users.Count(x => x.AssignedLicenses.Contains(sku.SkuId, StringComparer.OrdinalIgnoreCase)) >= sku.Enabled + sku.Warning)
                throw new CloudError(400, "Request_BadRequest", $"Subscription with SKU {sku.SkuId} does not have any available licenses.");
        }
        if (remove.FirstOrDefault(id => !u.AssignedLicenses.Contains(id, StringComparer.OrdinalIgnoreCase)) is { } missing)
            throw new CloudError(400, "Request_BadRequest", $"User does not have a corresponding license {missing}.");
        u.AssignedLicenses.RemoveAll(s => remove.Contains(s, StringComparer.OrdinalIgnoreCase));
        u.AssignedLicenses.AddRange(add.Where(id => !u.AssignedLicenses.Contains(id, StringComparer.OrdinalIgnoreCase))
            .Select(id => c.Tenant.Skus.First(s => s.SkuId.Equals(id, StringComparison.OrdinalIgnoreCase)).SkuId));
        return Graph.Ok(UserJson(c.Tenant, u));
    }

    /// <summary>A Microsoft 365 group (Unified, mail-enabled, not security-enabled as created here) or a security group
    /// (security-enabled, no mail); Graph creates no other kinds.</summary>
    private static IResult CreateGroup(Caller c, JsonNode? body)
    {
        c.RequireRole(GroupAdmins);
        var types = body.GetList("groupTypes");
        var unified = types.Contains("Unified", StringComparer.OrdinalIgnoreCase);
        var mailEnabled = body?["mailEnabled"]?.GetValue<bool>() ?? throw Invalid("mailEnabled", "Group");
        var securityEnabled = body?["securityEnabled"]?.GetValue<bool>() ?? throw Invalid("securityEnabled", "Group");
        if (mailEnabled != unified)
            throw new CloudError(400, "Request_BadRequest", "The service does not currently support writes of mail-enabled groups. Please ensure that the mail-enablement property is unset or is set to false.");
        var nickname = Required(body, "mailNickname", "Group");
        if (!Regex.IsMatch(nickname, @"^[\x21-\x7E]+$") || nickname.IndexOfAny(['@', '(', ')', '\\', '[', ']', '"', ';', ':', '<', '>', ',']) >= 0)
            throw Invalid("mailNickname", "Group");
        if (unified && c.Tenant.Groups.Any(g => g.MailEnabled && g.MailNickname.Equals(nickname, StringComparison.OrdinalIgnoreCase)))
            throw new CloudError(400, "Request_BadRequest", "Another object with the same value for property proxyAddresses already exists.");
        var g = new Group
        {
            Id = Guid.NewGuid().ToString(), DisplayName = Required(body, "displayName", "Group"), Description = Optional(body, "description", "Group"),
            MailNickname = nickname, GroupTypes = unified ? ["Unified"] : [], MailEnabled = mailEnabled, SecurityEnabled = securityEnabled,
            Visibility = unified ? (body.Get("visibility") is { Length: > 0 } v ? v : "Public") : null,
        };
        c.Tenant.Groups.Add(g);
        return Graph.Ok(Graph.GroupJson(c.Tenant, g), 201);
    }

    private static CloudError Invalid(string property, string type) =>
        new(400, "Request_BadRequest", $"Invalid value specified for property '{property}' of resource '{type}'.");

    /// <summary>A text property that must be there and not empty.</summary>
    private static string Required(JsonNode? body, string property, string type) =>
        body.Get(property) is { Length: > 0 } v && v.Trim().Length > 0 ? v : throw Invalid(property, type);

    /// <summary>A text property that may be left out or null, but not an empty text (Graph refuses that).</summary>
    private static string? Optional(JsonNode? body, string property, string type) =>
        body?[property] is null ? null : body.Get(property) is { Length: > 0 } v ? v : throw Invalid(property, type);
}
