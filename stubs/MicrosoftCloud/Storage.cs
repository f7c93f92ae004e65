// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud;

/// <summary>
/// SharePoint Online's storage calls, computed from the seeded files and their versions: site usage
/// (<c>site/usage</c>: files, their versions and the recycle bin), a library's storage metrics
/// (<c>RootFolder/StorageMetrics</c>), a file's versions with their sizes, recycling or deleting one by id, and the
/// search index's <c>search/query</c> for <c>path:"..." Size&gt;N</c>.
/// </summary>
public static partial class Storage
{
    private const string FilePattern = @"web/GetFileByServerRelativePath\(decodedurl='(?<path>.*)'\)/Versions";

    public static void Map(WebApplication app)
    {
        SharePointRest.Add(app, "GET", "site/usage", c =>
        {
            c.RequireLevel(2);
            var used = c.Site.Libraries.Sum(TotalSize) + c.Site.RecycleBin.Sum(r => r.Size);
            return Graph.Ok(new JsonObject
            {
                ["Bandwidth"] = 0, ["DiscussionStorage"] = 0, ["Hits"] = 0, ["Visits"] = 0,
                ["Storage"] = used, ["StoragePercentageUsed"] = used / (1024.0 * 1024 * 1024 * 1024),
            });
        });

        // 64-bit numbers come as strings, as SharePoint writes them.
        SharePointRest.Add(app, "GET", @"web/lists\(guid'(?<id>[^']+)'\)/RootFolder/StorageMetrics", c =>
        {
            c.RequireLevel(2);
            var library = Library(c);
            var files = library.Items.Where(i => !i.IsFolder).ToList();
            return Graph.Ok(new JsonObject
            {
                ["LastModified"] = files.Select(f => f.Modified).DefaultIfEmpty(DateTimeOffset.UtcNow).Max(),
                ["TotalFileCount"] = files.Count.ToString(CultureInfo.InvariantCulture),
                ["TotalFileStreamSize"] = files.Sum(f => f.Size).ToString(CultureInfo.InvariantCulture),
                ["TotalSize"] = TotalSize(library).ToString(CultureInfo.InvariantCulture),
            });
        });

        SharePointRest.Add(app, "GET", FilePattern, c =>
        {
            c.RequireLevel(2);
            var (library, file) = File(c);
            return Graph.Ok(new JsonObject
            {
                ["value"] = new JsonArray(file.Versions.Select(v => (JsonNode)Query.Select(c.Http, new JsonObject
                {
                    ["CheckInComment"] = "", ["Created"] = v.Created, ["ID"] = v.Id, ["IsCurrentVersion"] = false,
                    ["Length"] = v.Size.ToString(CultureInfo.InvariantCulture), ["Size"] = v.Size, ["VersionLabel"] = v.Label,
                    ["Url"] = $"_vti_history/{v.Id}/{library.Folder}/{file.Path}",
                })).ToArray()),
            });
        });

        // A removed version goes to the site's recycle bin, where it still counts towards the site's storage, or is gone.
        SharePointRest.Add(app, "POST", FilePattern + @"/(?<how>RecycleByID|DeleteByID)\(vid=(?<vid>\d+)\)", c =>
        {
            c.RequireLevel(3);
            var (library, file) = File(c);
            var version = file.Versions.FirstOrDefault(v => v.Id.ToString(CultureInfo.InvariantCulture) == c["vid"])
                ?? throw new CloudError(404, "-2147024894, System.IO.FileNotFoundException", "File with specified version identifier cannot be found.");
            file.Versions.Remove(version);
            if (c["how"].Equals("RecycleByID", StringComparison.OrdinalIgnoreCase))
            {
                var path = ServerRelative(c.Site, library, file.Path);
                c.Site.RecycleBin.Add(new RecycledItem
                {
                    Id = Guid.NewGuid().ToString(), Title = $"{path[(path.LastIndexOf('/') + 1)..]} ({version.Label})",
                    DirName = path[..path.LastIndexOf('/')].TrimStart('/'), Size = version.Size, DeletedBy = c.Caller.User.UserPrincipalName,
                });
            }
            return Graph.Ok(new JsonObject { ["odata.null"] = true });
        });

        SharePointRest.Add(app, "GET", "search/query", Search);
    }

    /// <summary>The search index over every site of the tenant the caller may read: the files whose address starts with
    /// the <c>path:"..."</c> of the query text and whose size is above its <c>Size&gt;N</c>, biggest first when
    /// <c>sortlist='Size:descending'</c>, in pages of <c>rowlimit</c> from <c>startrow</c>.</summary>
    private static IResult Search(SpCall c)
    {
        var q = c.Http.Request.Query;
        var text = q["querytext"].ToString().Trim('\'').Replace("''", "'");
        var path = PathTerm().Match(text) is { Success: true } p ? p.Groups[1].Value : "";
        var above = SizeTerm().Match(text) is { Success: true } s ? long.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
        var hits = c.Tenant.Sites
            .Where(site => SharePointRest.Rank(SharePointRest.Level(site, c.Tenant, c.Caller.User, c.Caller.Wids, site.RoleAssignments)) > 0)
            .SelectMany(site => site.Libraries.SelectMany(l => l.Items.Where(i => !i.IsFolder).Select(i => (site, l, i))))
            .Select(h => (h.site, h.i, Url: h.site.Url.TrimEnd('/') + "/" + h.l.Folder + "/" + h.i.Path))
            .Where(h => h.Url.StartsWith(path, StringComparison.OrdinalIgnoreCase) && h.i.Size > above)
            .ToList();
        if (q["sortlist"].ToString().Contains("Size:descending", StringComparison.OrdinalIgnoreCase))
            hits = hits.OrderByDescending(h => h.i.Size).ToList();
        var wanted = q["selectproperties"].ToString().Trim('\'').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var start = int.TryParse(q["startrow"], out var from) ? from : 0;
        var rows = hits.Skip(start).Take(int.TryParse(q["rowlimit"], out var limit) ? limit : 10).Select(h =>
        {
            var all = new Dictionary<string, (string Value, string Type)>(StringComparer.OrdinalIgnoreCase)
            {
                ["Path"] = (h.Url, "Edm.String"), ["Filename"] = (h.i.Path.Split('/')[^1], "Edm.String"),
                ["Title"] = (Path.GetFileNameWithoutExtension(h.i.Path), "Edm.String"),
                ["Size"] = (h.i.Size.ToString(CultureInfo.InvariantCulture), "Edm.Int64"),
                ["SPWebUrl"] = (h.site.Url.TrimEnd('/'), "Edm.String"), ["SiteTitle"] = (h.site.Title, "Edm.String"),
                ["LastModifiedTime"] = (h.i.Modified.UtcDateTime.ToString("s", CultureInfo.InvariantCulture) + "Z", "Edm.DateTime"),
            };
            return (JsonNode)new JsonObject { ["Cells"] = new JsonArray(wanted.Where(all.ContainsKey).Select(k => (JsonNode)new JsonObject
            {
                ["Key"] = k, ["Value"] = all[k].Value, ["ValueType"] = all[k].Type,
            }).ToArray()) };
        }).ToArray();
        return Graph.Ok(new JsonObject
        {
            ["ElapsedTime"] = 5,
            ["PrimaryQueryResult"] = new JsonObject
            {
                ["QueryId"] = Guid.NewGuid().ToString(),
                ["RelevantResults"] = new JsonObject
                {
                    ["RowCount"] = rows.Length, ["TotalRows"] = hits.Count, ["TotalRowsIncludingDuplicates"] = hits.Count,
                    ["Table"] = new JsonObject { ["Rows"] = new JsonArray(rows) },
                },
            },
        });
    }

    /// <summary>What a library takes up: its files with all their versions.</summary>
    private static long TotalSize(Library library) => library.Items.Where(i => !i.IsFolder).Sum(i => i.Size + i.Versions.Sum(v => v.Size));

    private static Library Library(SpCall c) =>
        c.Site.Libraries.FirstOrDefault(l => Guid.TryParse(c["id"], out var id) && Guid.TryParse(l.Id, out var own) && id == own)
        ?? throw new CloudError(404, "-1, System.ArgumentException", "List does not exist.");

    /// <summary>The file a <c>decodedurl</c> names (escaped or not, quotes doubled), in whichever library of the site holds it.</summary>
    private static (Library Library, SpItem File) File(SpCall c)
    {
        var path = Uri.UnescapeDataString(c["path"]).Replace("''", "'");
        foreach (var library in c.Site.Libraries)
            foreach (var item in library.Items.Where(i => !i.IsFolder))
                if (ServerRelative(c.Site, library, item.Path).Equals(path, StringComparison.OrdinalIgnoreCase))
                    return (library, item);
        throw new CloudError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
    }

    /// <summary>A file's path from the host on, e.g. /sites/Finance/Shared Documents/Plan.docx.</summary>
    public static string ServerRelative(Site site, Library library, string path) =>
        SharePointRest.ServerRelativeUrl(site).TrimEnd('/') + "/" + library.Folder + "/" + path;

    [GeneratedRegex("path:\"([^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex PathTerm();

    [GeneratedRegex(@"Size>(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex SizeTerm();
}
