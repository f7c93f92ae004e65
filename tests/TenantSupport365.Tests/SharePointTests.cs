/*
 * Exercises the SharePoint pages against one tenant's sites in the in-process Microsoft cloud:
 * finding sites, showing a library's access, granting and removing access, and the SharePoint rows
 * of the user comparison. Fabrikam() makes sure the tenant has granted the SharePoint permission
 * before signing in, Post sends a form handler with the page's antiforgery token, and Read
 * inspects a site inside the cloud's Gate lock. The checks compare the rendered pages with the
 * role assignments the cloud holds afterwards.
 */
using System.Net;
using System.Text.RegularExpressions;
using MicrosoftCloud;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>SharePoint sites, libraries and their access at Fabrikam, through the pages, against the stand-in's sites
/// (Finance with its own Archief library and a Salarissen folder that only the owners and Frank reach).</summary>
[Collection("app")]
public sealed class SharePointTests(AppFixture app)
{
    /// <summary>
    /// Site URLs and list or group ids as the seeded cloud holds them; they must match the seed
    /// exactly.
    /// </summary>
    private const string Finance = "https://fabrikam.sharepoint.com/sites/Finance";
    private const string Archief = "03f5844f-afde-5877-8498-d4c17810c4c8";
    private const string Verkoop = "https://fabrikam.sharepoint.com/sites/Verkoop";
    private const string VerkoopDocuments = "8adf40ef-1a6b-59b9-b7da-b9ee5076a238";
    private const string Printers = "6acb51e7-881b-5a7c-9c1b-3f9028259a27";

    /// <summary>
    /// The site URL is escaped for the query string, while the list id goes in as written.
    /// </summary>
    private static string Library(string site, string list) => $"/SharePoint/Library?url={Uri.EscapeDataString(site)}&list={list}";

    /// <summary>Posts a page's form handler with the page's antiforgery token; the page after any redirect.</summary>
    private static async Task<string> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The handler is always joined with &, so page must already carry a query, as the
        // addresses from Library do.
        var answer = await client.PostAsync(page + "&handler=" + handler,
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
        // Decoding lets the asserts use plain quotes and apostrophes.
        return WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync());
    }

    private T Read<T>(string siteUrl, Func<Site, T> read)
    {
        // First throws when the tenant has no site with that URL.
        lock (app.Cloud.Cloud.Gate) return read(app.Cloud.Cloud.Tenant("fabrikam.nl")!.Sites.First(s => s.Url == siteUrl));
    }

    /// <summary>Frank, Fabrikam's Global Administrator, signed in, with the app's SharePoint permission granted there.</summary>
    private HttpClient Fabrikam()
    {
        // The grant is added only when it is missing, so repeated calls leave a single grant, and
        // the check and the add happen under one lock.
        lock (app.Cloud.Cloud.Gate)
            if (app.Cloud.Cloud.Tenant("fabrikam.nl")! is var t && t.Grant(Cloud.SharePointAppId) is null)
                t.Grants.Add(new Grant { Id = "sharepoint", ResourceAppId = Cloud.SharePointAppId, Scope = "AllSites.FullControl" });
        return app.SignedInAt("fabrikam.nl");
    }

    [Fact]
    public async Task SitesAreSearchedWithoutOneDrivesAndASiteListsItsLibraries()
    {
        var client = Fabrikam();
        var all = await client.GetStringAsync("/SharePoint");
        Assert.Contains(Verkoop, all);
        // Neither OneDrive sites (-my) nor content storage sites may appear in the site list.
        Assert.DoesNotContain("-my.sharepoint.com", all);
        Assert.DoesNotContain("/contentstorage/", all);
        // The search term fin must keep the Finance site and drop the other one.
        var found = await client.GetStringAsync("/SharePoint?q=fin");
        Assert.Contains(Finance, found);
        Assert.DoesNotContain(Verkoop, found);
        var site = await client.GetStringAsync("/SharePoint/Site?url=" + Uri.EscapeDataString(Finance));
        Assert.Contains($"list={Archief}\">Archief</a>", site);
        Assert.Contains(">Documents</a>", site);
    }

    [Fact]
    public async Task ALibrarysAccessShowsTheSharePointGroupsWithTheirMembers()
    {
        var html = WebUtility.HtmlDecode(await Fabrikam().GetStringAsync(Library(Finance, Archief)));
        Assert.Contains("<div class=\"fw-semibold\">Finance Owners</div>", html);
        Assert.Contains("<li>Fabrikam Finance Owners</li>", html);
        Assert.Contains("<div class=\"fw-semibold\">Eva de Boer</div>", html);
    }

    [Fact]
    public async Task AUserAndAGroupGetEachLevelAreRemovedAndTheLibraryInheritsAgain()
    {
        var client = Fabrikam();
        var page = Library(Verkoop, VerkoopDocuments);
        // Own gives each own assignment's login name and role ids, or an empty list while the
        // library still inherits from its site.
        List<(string Login, List<int> Roles)> Own() => Read<List<(string, List<int>)>>(Verkoop, s => s.Libraries.First(l => l.Id == VerkoopDocuments) is { HasUniqueRoleAssignments: true } l
            ? l.RoleAssignments.Select(a => (s.Principals.First(p => p.Id == a.PrincipalId).LoginName, a.Roles.ToList())).ToList() : []);

        // For each access level in turn, a user and then a group are granted it, and afterwards
        // each holds exactly one role whose id is that level's numeric value.
        foreach (var level in Enum.GetValues<AccessLevel>())
        {
            // The sign-in name is sent with a capital letter, yet the page reports it lower-cased.
            Assert.Contains("noah@fabrikam.nl has", await Post(client, page, "Grant", ("kind", "user"), ("upn", "Noah@fabrikam.nl"), ("level", level.ToString())));
            Assert.Equal(new[] { (int)level }, Own().Single(a => a.Login == "i:0#.f|membership|noah@fabrikam.nl").Roles);
            Assert.Contains("Printers has", await Post(client, page, "Grant", ("kind", "group"), ("groupId", Printers), ("level", level.ToString())));
            Assert.Equal(new[] { (int)level }, Own().Single(a => a.Login == "c:0t.c|tenant|" + Printers).Roles);
        }
        // Repeated grants replace rather than add: the library ends with five assignments in all,
        // one of them for the user and one for the group.
        Assert.Equal(5, Own().Count);

        // Remove takes the principal's numeric id within the site, found here by the end of its
        // login name.
        var noah = Read(Verkoop, s => s.Principals.First(p => p.LoginName.EndsWith("noah@fabrikam.nl")).Id);
        Assert.Contains("Noah Peters no longer has access to Documents.",
            await Post(client, page, "Remove", ("principalId", noah.ToString()), ("label", "Noah Peters")));
        Assert.DoesNotContain(Own(), a => a.Login.EndsWith("noah@fabrikam.nl"));

        // Inherit drops the library's own assignments, so Own is empty again afterwards.
        Assert.Contains("Documents uses the site's permissions again.", await Post(client, page, "Inherit"));
        Assert.Empty(Own());
    }

    [Fact]
    public async Task AnEmptySignInNameIsRefused()
    {
        // A blank sign-in name is refused before anything changes.
        var html = await Post(Fabrikam(), Library(Finance, Archief), "Grant", ("kind", "user"), ("upn", " "), ("level", "Read"));
        Assert.Contains("Enter the user's sign-in name.", html);
        // The library still has the two assignments it had before.
        Assert.Equal(2, Read(Finance, s => s.Libraries.First(l => l.Id == Archief).RoleAssignments.Count));
    }

    [Fact]
    public async Task CompareWithSharePointShowsEachSiteUniqueLibraryAndFolderWithBothLevels()
    {
        // A folder of its own behind 5000 files comes on SharePoint's second page of items.
        var documents = Read(Finance, s => s.Libraries.First(l => l.Title == "Documents"));
        // Range(1000, 5000) adds ids 1000 to 5999, and the extra folder gets id 9000 and takes the
        // role assignments of the Salarissen folder.
        lock (app.Cloud.Cloud.Gate)
            documents.Items.AddRange([.. Enumerable.Range(1000, 5000).Select(id => new SpItem { Id = id, Path = $"Facturen/{id}.pdf" }),
                new SpItem { Id = 9000, Path = "Loon", IsFolder = true, HasUniqueRoleAssignments = true,
                    RoleAssignments = documents.Items.First(i => i.Path == "Salarissen").RoleAssignments }]);
        // Everything added above has an id of 1000 or more, so the finally block removes it with
        // that single test.
        try
        {
            // With sp=true the comparison includes SharePoint rows; each row shows the first
            // user's level, then the second's, with — for no access.
            var html = WebUtility.HtmlDecode(await Fabrikam().GetStringAsync("/Users/Compare?a=frank@fabrikam.nl&b=eva@fabrikam.nl&sp=true"));
            Assert.Contains("<td>Finance</td><td>Full control</td><td>Can edit</td>", html);
            Assert.Contains("<td>Finance › Archief</td><td>Full control</td><td>Can read</td>", html);
            Assert.Contains("<td>Finance › Documents › Salarissen</td><td>Full control</td><td>—</td>", html);
            Assert.Contains("<td>Finance › Documents › Loon</td><td>Full control</td><td>—</td>", html);
        }
        finally { lock (app.Cloud.Cloud.Gate) documents.Items.RemoveAll(i => i.Id >= 1000); }
    }
}
