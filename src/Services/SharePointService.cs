using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>SharePoint Online libraries and their permissions.</summary>
public sealed class SharePointService(MicrosoftApi api, AuditLog audit)
{
    private MicrosoftApi Api { get; } = api;
    private AuditLog Audit { get; } = audit;

    /// <summary>All site collections (skips OneDrive personal sites).</summary>
    public async Task<List<SiteRow>> SitesAsync(string? search)
    {
        // An empty search becomes a wildcard that returns all sites.
        var filter = string.IsNullOrWhiteSpace(search) ? "*" : Uri.EscapeDataString(search.Trim());
        var sites = await Api.GraphListAsync(
            "/sites?search=" + filter + "&$select=id,displayName,name,webUrl");
        return sites
            .Where(s => !s.Str("webUrl").Contains("-my.sharepoint.com", StringComparison.OrdinalIgnoreCase)
                     && !s.Str("webUrl").Contains("/contentstorage/", StringComparison.OrdinalIgnoreCase))
            .Select(s => new SiteRow(s.Str("id"),
                s.Str("displayName") is { Length: > 0 } t ? t : s.Str("name"), s.Str("webUrl")))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<string> SiteTitleAsync(string siteUrl)
    {
        var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl, "/_api/web?$select=Title");
        return node.Str("Title");
    }

    /// <summary>Document libraries on a site (hidden system lists are left out).</summary>
    public async Task<List<LibraryRow>> LibrariesAsync(string siteUrl)
    {
        var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl,
            "/_api/web/lists?$filter=BaseTemplate eq 101 and Hidden eq false" +
            "&$select=Id,Title,ItemCount,HasUniqueRoleAssignments,RootFolder/ServerRelativeUrl&$expand=RootFolder");
        var host = new Uri(siteUrl).GetLeftPart(UriPartial.Authority);
        return node?["value"]?.AsArray().Where(l => l is not null).Select(l => new LibraryRow(
            l!.Str("Id"), l.Str("Title"), l.Int("ItemCount"), l.Bool("HasUniqueRoleAssignments"),
            host + l["RootFolder"].Str("ServerRelativeUrl"))).OrderBy(l => l.Title,
            StringComparer.CurrentCultureIgnoreCase).ToList() ?? [];
    }

    public async Task<LibraryRow> LibraryAsync(string siteUrl, string listId)
        => (await LibrariesAsync(siteUrl)).FirstOrDefault(l => l.Id.Equals(listId,
            StringComparison.OrdinalIgnoreCase))
           ?? throw new MicrosoftApiException(HttpStatusCode.NotFound, Tr.T("Library not found."));

    /// <summary>
    /// Guid.Parse throws on an id that is not a GUID, before any request is sent.
    /// </summary>
    private static string List(string listId) => $"/_api/web/lists(guid'{Guid.Parse(listId)}')";

    /// <summary>What <paramref name="upnA"/> and <paramref name="upnB"/> each
    /// effectively have on every site, every unique document library and every
    /// unique folder on the tenant's sites, as SharePoint itself calculates it.
    /// A site that fails is recorded in <paramref name="skipped"/> instead of
    /// failing the whole report.</summary>
    public async Task<List<(string Where, string ALevel, string BLevel)>> CompareAccessAsync(
        string upnA, string upnB, List<(string Site, string Reason)> skipped)
    {
        var sites = await SitesAsync(null);
        var rows = new ConcurrentBag<(int Order, string Where, string ALevel, string BLevel)>();
        // The login is lower-cased here, but LoginFor passes its value through unchanged.
        var loginA = SharePointLogin(upnA);
        var loginB = SharePointLogin(upnB);
        // At most four sites are scanned at once; every site still starts a task, but the rest
        // wait here.
        using var gate = new SemaphoreSlim(4);

        await Task.WhenAll(sites.Select(async (site, index) =>
        {
            // Each site gets its own block of ten thousand order numbers, so rows gathered in
            // parallel sort back into site order and keep library and folder order within a site.
            // A site with more than ten thousand rows would run into the next site's block.
            var order = index * 10_000;
            await gate.WaitAsync();
            try
            {
                await Add(site.Name, "/_api/web");
                foreach (var lib in await LibrariesAsync(site.Url))
                {
                    // A library that inherits gives the same answer as the site row, so only
                    // libraries with their own permissions get a row; the folders of every
                    // library are scanned, since a folder can have its own in an inheriting one.
                    if (lib.UniquePermissions)
                        await Add($"{site.Name} › {lib.Title}", List(lib.Id));
                    foreach (var item in await UniqueFoldersAsync(site.Url, lib))
                        await Add($"{site.Name} › {lib.Title} › {item.Path}",
                            $"{List(lib.Id)}/items({item.Id})");
                }
            }
            catch (MicrosoftApiException ex)
            {
                // The caller's list is a plain List, so concurrent site tasks must lock it before
                // adding a skipped site.
                lock (skipped) skipped.Add((site.Name, ex.Message));
            }
            finally { gate.Release(); }

            async Task Add(string where, string path)
            {
                var aLevel = await EffectiveLevelAsync(site.Url, path, loginA);
                var bLevel = await EffectiveLevelAsync(site.Url, path, loginB);
                // The order counter is local to this site's lambda and Add runs one call at a
                // time, so incrementing it here needs no lock; only the shared bag must take
                // concurrent adds.
                rows.Add((order++, where, aLevel, bLevel));
            }
        }));

        return rows.OrderBy(r => r.Order).Select(r => (r.Where, r.ALevel, r.BLevel)).ToList();
    }

    /// <summary>The SharePoint claims login for a user.</summary>
    private static string SharePointLogin(string upn)
        => "i:0#.f|membership|" + upn.ToLowerInvariant();

    /// <summary>The library's folders with unique permissions, as paths
    /// relative to the library root, from bulk /items queries of 5000 items a page rather
    /// than one request per folder.</summary>
    private async Task<List<(int Id, string Path)>> UniqueFoldersAsync(string siteUrl, LibraryRow library)
    {
        var items = new List<JsonNode?>();
        string? next = List(library.Id) + "/items?$select=Id,FileRef,FileSystemObjectType,HasUniqueRoleAssignments&$top=5000";
        while (next is not null)
        {
            var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl, next);
            items.AddRange(node?["value"]?.AsArray() ?? []);
            // The next page comes as a full address on the same site.
            next = node.Str("odata.nextLink") is { Length: > 0 } link ? link[siteUrl.TrimEnd('/').Length..] : null;
        }
        // Type 1 marks a folder; files and folders that inherit are left out.
        var folders = items.Where(i => i.Int("FileSystemObjectType") == 1 && i.Bool("HasUniqueRoleAssignments")).ToList();
        var libraryRoot = Uri.UnescapeDataString(new Uri(library.Url).AbsolutePath).TrimEnd('/') + "/";
        return folders.Select(i =>
        {
            var fileRef = i.Str("FileRef");
            // FileRef is a server-relative path; the library root is unescaped to match it, and a
            // FileRef outside the root is kept whole.
            var relative = fileRef.StartsWith(libraryRoot, StringComparison.OrdinalIgnoreCase)
                ? fileRef[libraryRoot.Length..] : fileRef;
            return (i.Int("Id"), Path: relative);
        }).OrderBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>What one user effectively has on one library or folder,
    /// named the way SharePoint names it.</summary>
    private async Task<string> EffectiveLevelAsync(string siteUrl, string path, string login)
    {
        var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl,
            path + "/getusereffectivepermissions(@u)?@u='"
            + Uri.EscapeDataString(login.Replace("'", "''")) + "'");
        // The mask may come wrapped or bare, with Low as a string or a number. Handle both.
        var mask = node?["GetUserEffectivePermissions"] ?? node;
        // The mask may carry Low as a string holding an unsigned number or as a plain number;
        // anything else counts as no rights. A string above long.MaxValue still round-trips, since
        // the cast to long and back to ulong keeps the same bits.
        var low = (ulong)(mask?["Low"] is JsonValue v
            ? v.TryGetValue<string>(out var s) && ulong.TryParse(s, out var u) ? (long)u
                : v.TryGetValue<long>(out var l) ? l : 0L
            : 0L);
        // Only the low half of the permission mask is read; the first bit found, from most to
        // least powerful, names the level, and no bit at all shows as a dash.
        const ulong ManagePermissions = 0x0000000002000000;
        const ulong EditListItems = 0x0000000000000004;
        const ulong AddListItems = 0x0000000000000002;
        const ulong ViewListItems = 0x0000000000000001;
        return (low & ManagePermissions) != 0 ? Tr.T("Full control")
            : (low & EditListItems) != 0 ? Tr.T("Can edit")
            : (low & AddListItems) != 0 ? Tr.T("Can add")
            : (low & ViewListItems) != 0 ? Tr.T("Can read")
            : "—";
    }

    /// <summary>Who has a direct role assignment (SharePoint groups, plus Entra
    /// users/groups added straight to the library).</summary>
    public async Task<List<AccessRow>> AccessAsync(string siteUrl, string listId)
    {
        var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl,
            List(listId) + "/roleassignments?$expand=Member,RoleDefinitionBindings");
        return (node?["value"]?.AsArray() ?? [])
            .Select(a =>
            {
                var m = a?["Member"];
                var roles = (a?["RoleDefinitionBindings"]?.AsArray() ?? []).Where(r => r is not null && !r.Bool("Hidden"))
                    .Select(r => r.Str("Name")).ToList();
                // Principal types 1, 4 and 8 are mapped; any other value is shown as Other.
                var type = m.Int("PrincipalType") switch { 1 => "User", 4 => "Entra group",
                    8 => "SharePoint group", _ => "Other" };
                // An assignment whose only roles are hidden, such as limited access, is dropped so
                // only visible roles are listed.
                return roles.Count == 0 ? null : new AccessRow(m.Int("Id"), m.Str("Title"),
                    m.Str("LoginName"), m.Str("Email"), type, roles);
            })
            .Where(r => r != null)
            .OrderBy(r => r!.PrincipalType != "SharePoint group").ThenBy(r => r!.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList()!;
    }

    public static string PrincipalTypeText(string type) => type switch
    {
        "User" => Tr.T("User"), "Entra group" => Tr.T("Entra group"),
        "SharePoint group" => Tr.T("SharePoint group"), "Other" => Tr.T("Other"),
        _ => type,
    };

    /// <summary>The members of a SharePoint group, shown one level down.</summary>
    public async Task<List<string>> SharePointGroupMembersAsync(string siteUrl, int groupId)
    {
        var node = await Api.SharePointAsync(HttpMethod.Get, siteUrl,
            $"/_api/web/sitegroups/getbyid({groupId})/users?$select=Title,Email,LoginName");
        return node?["value"]?.AsArray().Where(u => u is not null)
            .Select(u => u!.Str("Email") is { Length: > 0 } e ? u.Str("Title") + " <" + e + ">" : u.Str("Title"))
            .Order(StringComparer.CurrentCultureIgnoreCase).ToList() ?? [];
    }

    /// <summary>The SharePoint claims login for a user, an M365 group or a
    /// security group.</summary>
    public static string LoginFor(string kind, string value) => kind switch
    {
        "user" => "i:0#.f|membership|" + value,
        "m365group" => "c:0o.c|federateddirectoryclaimprovider|" + value,
        "securitygroup" => "c:0t.c|tenant|" + value,
        _ => throw new ArgumentException("Unknown principal kind " + kind),
    };

    /// <summary>Gives a user, Entra group or M365 group a role on one library:
    /// breaks its permissions (copying the current ones) the first time, then
    /// replaces any role they already hold there with the one chosen.</summary>
    public async Task GrantAsync(string siteUrl, LibraryRow library, string login, string label, AccessLevel level)
    {
        // The library is made unique before the assignment changes, so the grant applies to the
        // library and not to the whole site.
        await EnsureUniqueAsync(siteUrl, library);
        // ensureuser adds the principal to the site if needed and returns the site-local id that
        // role assignments require.
        var user = await Api.SharePointAsync(HttpMethod.Post, siteUrl, "/_api/web/ensureuser",
            new JsonObject { ["logonName"] = login });
        var principalId = user.Int("Id");
        var definition = await Api.SharePointAsync(HttpMethod.Get, siteUrl,
            $"/_api/web/roledefinitions/getbytype({(int)level})?$select=Id,Name");
        // An existing assignment is removed first, so the principal ends up holding only the
        // chosen role instead of gaining a second one.
        await RemoveAssignmentIfAnyAsync(siteUrl, library.Id, principalId);
        await Api.SharePointAsync(HttpMethod.Post, siteUrl,
            $"{List(library.Id)}/roleassignments/addroleassignment(principalid={principalId},roledefid={definition.Int("Id")})");
        Audit.Write("Library access granted", library.Title + " (" + siteUrl + ")",
            label + ": " + definition.Str("Name"));
    }

    public async Task RemoveAsync(string siteUrl, LibraryRow library, int principalId, string label)
    {
        await EnsureUniqueAsync(siteUrl, library);
        await RemoveAssignmentIfAnyAsync(siteUrl, library.Id, principalId);
        Audit.Write("Library access removed", library.Title + " (" + siteUrl + ")", label);
    }

    /// <summary>Sets the library back to inheriting from its site.</summary>
    public async Task InheritAsync(string siteUrl, LibraryRow library)
    {
        await Api.SharePointAsync(HttpMethod.Post, siteUrl, List(library.Id) + "/resetroleinheritance");
        Audit.Write("Library inherits site permissions again", library.Title + " (" + siteUrl + ")", null);
    }

    /// <summary>Breaks the library's permission inheritance (copying the
    /// current permissions) if it isn't already unique, so grants and
    /// removals aren't themselves at risk of a hidden site-wide change.</summary>
    private async Task EnsureUniqueAsync(string siteUrl, LibraryRow library)
    {
        // This relies on the flag in the LibraryRow as it was loaded; a stale row that says not
        // unique leads to a second break call.
        if (library.UniquePermissions) return;
        await Api.SharePointAsync(HttpMethod.Post, siteUrl,
            List(library.Id) + "/breakroleinheritance(copyRoleAssignments=true,clearSubscopes=false)");
        Audit.Write("Library given its own permissions (copied from site)", library.Title + " (" + siteUrl + ")", null);
    }

    private async Task RemoveAssignmentIfAnyAsync(string siteUrl, string listId, int principalId)
    {
        try
        {
            await Api.SharePointAsync(HttpMethod.Post, siteUrl,
                $"{List(listId)}/roleassignments/getbyprincipalid({principalId})/deleteobject");
        }
        catch (MicrosoftApiException ex) when (ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
        {
            // No assignment of their own here — nothing to remove.
        }
    }
}
