// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Globalization;
using System.Text.Json.Nodes;

namespace MicrosoftCloud;

/// <summary>
/// SharePoint Online's lists and permissions, computed from the seeded sites: document libraries with their root
/// folders, list items, role assignments with members and bindings, role definitions by type, ensure user, add and
/// delete role assignments, break and reset a library's inheritance, SharePoint group members and the effective
/// permissions of a login on the site, a library or an item.
/// </summary>
public static class SharePointAccess
{
    private const string List = @"web/lists\(guid'(?<id>[^']+)'\)";

    /// <summary>Role types with their role definition: name, and the permission mask (high, low) SharePoint gives them.</summary>
    private static readonly Dictionary<int, (string Name, long High, long Low)> Definitions = new()
    {
        [1] = ("Limited Access", 48, 134287360),
        [2] = ("Read", 176, 138612833),
        [3] = ("Contribute", 432, 1011030767),
        [5] = ("Full Control", 2147483647, 4294967295),
        [6] = ("Edit", 432, 1012866047),
    };

    public static void Map(WebApplication app)
    {
        SharePointRest.Add(app, "GET", "web/lists", c =>
        {
            c.RequireLevel(2);
            var expand = c.Http.Request.Query["$expand"].ToString().Contains("RootFolder", StringComparison.OrdinalIgnoreCase);
            return Values(c, Query.Apply(c.Http, c.Site.Libraries.Select(l => ListJson(c.Site, l, expand))));
        });

        // Folders and files in the order of their ids, in pages of $top with SharePoint's p_ID skip token.
        SharePointRest.Add(app, "GET", List + "/items", c =>
        {
            c.RequireLevel(2);
            var library = Library(c);
            var q = c.Http.Request.Query;
            var size = int.TryParse(q["$top"], out var top) ? Math.Clamp(top, 1, 5000) : 100;
            var after = q["$skiptoken"].ToString() is var token && token.Contains("p_ID=") && int.TryParse(token[(token.IndexOf("p_ID=") + 5)..], out var last) ? last : 0;
            // Items come in id order with no paging other than p_ID, because $filter and $orderby
            // are never applied here; SharePoint applies both to list items.
            var rest = library.Items.Where(i => i.Id > after).OrderBy(i => i.Id).ToList();
            var page = rest.Take(size).ToList();
            var result = new JsonObject { ["value"] = new JsonArray(page.Select(i => (JsonNode)Query.Select(c.Http, ItemJson(c.Site, library, i))).ToArray()) };
            if (rest.Count > size)
                result["odata.nextLink"] = "https:/" + c.Http.Request.Path + QueryString.Create(
                    q.Where(p => p.Key != "$skiptoken").Select(p => KeyValuePair.Create(p.Key, (string?)p.Value.ToString()))
                     .Append(KeyValuePair.Create("$skiptoken", (string?)("Paged=TRUE&p_ID=" + page[^1].Id))));
            return Graph.Ok(result);
        });

        SharePointRest.Add(app, "GET", List + "/roleassignments", c =>
        {
            c.RequireLevel(5);
            var library = Library(c);
            var expand = c.Http.Request.Query["$expand"].ToString();
            return Values(c, Effective(c.Site, library).Select(a =>
            {
                var json = new JsonObject { ["PrincipalId"] = a.PrincipalId };
                if (expand.Contains("Member", StringComparison.OrdinalIgnoreCase))
                    json["Member"] = PrincipalJson(c.Site.Principals.First(p => p.Id == a.PrincipalId));
                if (expand.Contains("RoleDefinitionBindings", StringComparison.OrdinalIgnoreCase))
                    json["RoleDefinitionBindings"] = new JsonArray(a.Roles.Select(r => (JsonNode)DefinitionJson(r)).ToArray());
                return json;
            }));
        });

        SharePointRest.Add(app, "GET", @"web/roledefinitions/getbytype\((?<type>\d+)\)", c =>
        {
            c.RequireLevel(2);
            var type = int.Parse(c["type"], CultureInfo.InvariantCulture);
            if (!Definitions.ContainsKey(type)) throw new CloudError(400, "-2146232832, Microsoft.SharePoint.SPException", "The role definition with the specified type does not exist.");
            return Graph.Ok(Query.Select(c.Http, DefinitionJson(type)));
        });

        // The principal is found in the tenant's directory and added to the site once; its site id stays.
        SharePointRest.Add(app, "POST", "web/ensureuser", c =>
        {
            c.RequireLevel(5);
            var login = c.Body.Get("logonName");
            var known = c.Site.Principals.FirstOrDefault(p => p.LoginName.Equals(login, StringComparison.OrdinalIgnoreCase));
            if (known is not null) return Graph.Ok(PrincipalJson(known));
            var parts = login.Split('|');
            var principal = parts.Length != 3 ? null
                : parts[0] == "i:0#.f" && c.Tenant.User(parts[2]) is { } u
                    ? new SpPrincipal { Title = u.DisplayName, LoginName = "i:0#.f|membership|" + u.UserPrincipalName.ToLowerInvariant(), Email = u.Mail ?? u.UserPrincipalName, PrincipalType = 1 }
                : parts[0] is "c:0t.c" or "c:0o.c" && c.Tenant.Group(parts[2]) is { } g
                    ? new SpPrincipal { Title = g.DisplayName, LoginName = login, Email = g.MailEnabled ? $"{g.MailNickname}@{c.Tenant.DefaultDomain}" : null, PrincipalType = 4 }
                : null;
            if (principal is null) throw new CloudError(404, "-2146232832, Microsoft.SharePoint.SPException", $"The specified user {login} could not be found.");
            principal.Id = c.Site.Principals.Select(p => p.Id).DefaultIfEmpty(0).Max() + 1;
            c.Site.Principals.Add(principal);
            return Graph.Ok(PrincipalJson(principal));
        });

        SharePointRest.Add(app, "POST", List + @"/roleassignments/addroleassignment\(principalid=(?<p>\d+),roledefid=(?<r>\d+)\)", c =>
        {
            c.RequireLevel(5);
            var library = Unique(c);
            var principal = Principal(c, c["p"]);
            var type = int.Parse(c["r"], CultureInfo.InvariantCulture) - 1073741824;
            if (!Definitions.ContainsKey(type)) throw new CloudError(400, "-2146232832, Microsoft.SharePoint.SPException", "The role definition does not exist.");
            var assignment = library.RoleAssignments.FirstOrDefault(a => a.PrincipalId == principal.Id);
            if (assignment is null) library.RoleAssignments.Add(assignment = new SpRoleAssignment { PrincipalId = principal.Id });
            if (!assignment.Roles.Contains(type)) assignment.Roles.Add(type);
            return Graph.Ok(new JsonObject { ["odata.null"] = true });
        });

        SharePointRest.Add(app, "POST", List + @"/roleassignments/getbyprincipalid\((?<p>\d+)\)/deleteobject", c =>
        {
            c.RequireLevel(5);
            var library = Unique(c);
            if (library.RoleAssignments.RemoveAll(a => a.PrincipalId.ToString(CultureInfo.InvariantCulture) == c["p"]) == 0)
                throw new CloudError(400, "-2147024809, System.ArgumentException", $"Can not find the principal with id: {c["p"]}.");
            return Graph.Ok(new JsonObject { ["odata.null"] = true });
        });

        // Breaking an inheritance that is already broken changes nothing, as at SharePoint.
        SharePointRest.Add(app, "POST", List + @"/breakroleinheritance\(copyRoleAssignments=(?<copy>true|false),clearSubscopes=(?<clear>true|false)\)", c =>
        {
            c.RequireLevel(5);
            var library = Library(c);
            if (library.HasUniqueRoleAssignments) return Graph.Ok(new JsonObject { ["odata.null"] = true });
            library.HasUniqueRoleAssignments = true;
            library.RoleAssignments = c["copy"] == "true"
                ? c.Site.RoleAssignments.Select(a => new SpRoleAssignment { PrincipalId = a.PrincipalId, Roles = [.. a.Roles] }).ToList() : [];
            if (c["clear"] == "true")
                foreach (var item in library.Items) { item.HasUniqueRoleAssignments = false; item.RoleAssignments = []; }
            return Graph.Ok(new JsonObject { ["odata.null"] = true });
        });

        SharePointRest.Add(app, "POST", List + "/resetroleinheritance", c =>
        {
            c.RequireLevel(5);
            var library = Library(c);
            library.HasUniqueRoleAssignments = false;
            library.RoleAssignments = [];
            return Graph.Ok(new JsonObject { ["odata.null"] = true });
        });

        SharePointRest.Add(app, "GET", @"web/sitegroups/getbyid\((?<p>\d+)\)/users", c =>
        {
            c.RequireLevel(2);
            var group = Principal(c, c["p"]);
            if (group.PrincipalType != 8) throw new CloudError(404, "-2146232832, Microsoft.SharePoint.SPException", "Group cannot be found.");
            return Values(c, c.Site.Principals.Where(p => group.Members.Contains(p.Id)).Select(PrincipalJson));
        });

        // What a login holds on the site, a library or an item: the masks of every role its principals have there.
        SharePointRest.Add(app, "GET", $@"web(?:/{List[4..]}(?:/items\((?<item>\d+)\))?)?/getusereffectivepermissions\(@u\)", c =>
        {
            c.RequireLevel(5);
            var login = c.Http.Request.Query["@u"].ToString().Trim('\'').Replace("''", "'");
            var user = login.StartsWith("i:0#.f|membership|", StringComparison.OrdinalIgnoreCase) ? c.Tenant.User(login.Split('|')[2]) : null;
            if (user is null) throw new CloudError(404, "-2146232832, Microsoft.SharePoint.SPException", "The user does not exist or is not unique.");
            var library = c["id"].Length > 0 ? Library(c) : null;
            var item = c["item"].Length > 0 ? library!.Items.FirstOrDefault(i => i.Id.ToString(CultureInfo.InvariantCulture) == c["item"])
                ?? throw new CloudError(404, "-2147024809, System.ArgumentException", "Item does not exist. It may have been deleted by another user.") : null;
            var assignments = item is { HasUniqueRoleAssignments: true } ? item.RoleAssignments
                : library is null ? c.Site.RoleAssignments : Effective(c.Site, library);
            var mine = SharePointRest.PrincipalsOf(c.Site, c.Tenant, user);
            List<int> types = c.Site.Principals.Any(p => p.IsSiteAdmin && mine.Contains(p.Id)) ? [5]
                : assignments.Where(a => mine.Contains(a.PrincipalId)).SelectMany(a => a.Roles).ToList();
            // 64-bit numbers come as strings, as SharePoint writes them.
            return Graph.Ok(new JsonObject
            {
                ["High"] = types.Aggregate(0L, (m, t) => m | Definitions[t].High).ToString(CultureInfo.InvariantCulture),
                ["Low"] = types.Aggregate(0L, (m, t) => m | Definitions[t].Low).ToString(CultureInfo.InvariantCulture),
            });
        });
    }

    /// <summary>A collection answer, each entry cut down to <c>$select</c>.</summary>
    private static IResult Values(SpCall c, IEnumerable<JsonObject> items) =>
        Graph.Ok(new JsonObject { ["value"] = new JsonArray(items.Select(i => (JsonNode)Query.Select(c.Http, i)).ToArray()) });

    private static Library Library(SpCall c) =>
        c.Site.Libraries.FirstOrDefault(l => Guid.TryParse(c["id"], out var id) && Guid.TryParse(l.Id, out var own) && id == own)
        ?? throw new CloudError(404, "-1, System.ArgumentException", "List does not exist.");

    /// <summary>The library, refused while it inherits: its assignments can't change then, as at SharePoint.</summary>
    private static Library Unique(SpCall c) => Library(c) is { HasUniqueRoleAssignments: true } l ? l
        : throw new CloudError(400, "-2146232832, Microsoft.SharePoint.SPException", "This operation is not allowed on an object that inherits permissions.");

    private static SpPrincipal Principal(SpCall c, string id) =>
        c.Site.Principals.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == id)
        ?? throw new CloudError(400, "-2147024809, System.ArgumentException", $"Can not find the principal with id: {id}.");

    /// <summary>The assignments that apply to a library: its own, or the site's while it inherits.</summary>
    private static List<SpRoleAssignment> Effective(Site site, Library library) => library.HasUniqueRoleAssignments ? library.RoleAssignments : site.RoleAssignments;

    private static JsonObject ListJson(Site site, Library l, bool expand)
    {
        var json = new JsonObject
        {
            ["Id"] = l.Id, ["Title"] = l.Title, ["BaseTemplate"] = l.BaseTemplate, ["Hidden"] = l.Hidden,
            ["ItemCount"] = l.Items.Count, ["HasUniqueRoleAssignments"] = l.HasUniqueRoleAssignments,
        };
        // The expanded root folder carries only Name and ServerRelativeUrl, where SharePoint
        // returns the folder's other properties as well.
        if (expand) json["RootFolder"] = new JsonObject { ["Name"] = l.Folder, ["ServerRelativeUrl"] = RootFolder(site, l) };
        return json;
    }

    private static string RootFolder(Site site, Library l) => SharePointRest.ServerRelativeUrl(site).TrimEnd('/') + "/" + l.Folder;

    private static JsonObject ItemJson(Site site, Library l, SpItem i) => new()
    {
        ["Id"] = i.Id, ["ID"] = i.Id, ["FileSystemObjectType"] = i.IsFolder ? 1 : 0, ["HasUniqueRoleAssignments"] = i.HasUniqueRoleAssignments,
        ["FileRef"] = RootFolder(site, l) + "/" + i.Path, ["FileLeafRef"] = i.Path.Split('/')[^1], ["Modified"] = i.Modified,
        ["File_x0020_Size"] = i.IsFolder ? null : i.Size.ToString(CultureInfo.InvariantCulture),
        ["SMTotalSize"] = i.IsFolder ? null : (i.Size + i.Versions.Sum(v => v.Size)).ToString(CultureInfo.InvariantCulture),
        ["_UIVersionString"] = i.IsFolder ? null : (i.Versions.Count + 1) + ".0",
    };

    /// <summary>
    /// IsHiddenInUI is fixed at false here, while SharePoint reports true for principals that are
    /// hidden in its user interface.
    /// </summary>
    private static JsonObject PrincipalJson(SpPrincipal p) => new()
    {
        ["Id"] = p.Id, ["IsHiddenInUI"] = false, ["LoginName"] = p.LoginName, ["Title"] = p.Title, ["PrincipalType"] = p.PrincipalType,
        ["Email"] = p.Email ?? "", ["IsSiteAdmin"] = p.IsSiteAdmin,
    };

    private static JsonObject DefinitionJson(int type) => new()
    {
        ["BasePermissions"] = new JsonObject
        {
            ["High"] = Definitions[type].High.ToString(CultureInfo.InvariantCulture), ["Low"] = Definitions[type].Low.ToString(CultureInfo.InvariantCulture),
        },
        ["Hidden"] = type == 1, ["Id"] = 1073741824 + type, ["Name"] = Definitions[type].Name, ["RoleTypeKind"] = type,
    };
}
