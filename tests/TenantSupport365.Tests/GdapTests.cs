using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>Partner Center and GDAP, signed in as Anna of the partner Northwind IT, against the stand-in's customers:
/// Wingtip Toys and Relecloud (active GDAP whose role that may authorize apps no group of Northwind holds; Relecloud's
/// term ends in 50 days), Woodgrove Bank (GDAP ended, only in Partner Center).</summary>
[Collection("app")]
public sealed class GdapTests(AppFixture app) : IDisposable
{
    private const string Partner = "c1a85e2e-d432-58b2-a080-660b7b17ae25";
    private const string Wingtip = "48a843fc-5357-5b26-81a3-009df5ceebe3";
    private const string Woodgrove = "60fe127a-ec6c-5009-877c-9c26c51179c8";
    private const string Relecloud = "30112dce-d7b6-5be1-9e4b-f254450a9da6";
    private const string Anna = "9030f39a-be75-534b-9e80-368cad222cb8";
    /// <summary>
    /// The role definition id that AnnaMayAuthorize looks for in an assignment; the unit tests also
    /// put it in their relationships.
    /// </summary>
    private const string CloudAppAdmin = "158c047a-c907-4556-b7ef-446551a6b5f7";

    private TenantStore Tenants => app.Services.GetRequiredService<TenantStore>();
    private TenantEntry Entry(string id) => Tenants.Find(id)!;

    /// <summary>The imported customers leave the list again, so other tests find it as they left it.</summary>
    public void Dispose()
    {
        // AllWithHidden is used so that customers hidden by the GroupRole test are removed too.
        foreach (var t in Tenants.AllWithHidden().Where(t => t.Via == Partner)) Tenants.Remove(t.TenantId);
    }

    /// <summary>Posts a page's form handler with the page's antiforgery token; the answer after any redirect.</summary>
    private static async Task<(string Path, string Html)> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // Joins the handler with & when the page already has a query such as ?partnerId=, and with
        // ? otherwise.
        var answer = await client.PostAsync(page + (page.Contains('?') ? "&" : "?") + "handler=" + handler,
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
        // PathAndQuery, not AbsolutePath, so a redirect's query is kept and the GroupRole test can
        // fetch its result page again.
        return (answer.RequestMessage!.RequestUri!.PathAndQuery, WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync()));
    }

    /// <summary>Anna signed in at the partner, its customers imported.</summary>
    private async Task<HttpClient> PartnerAsync()
    {
        var client = app.SignedInAt("northwindit.nl");
        await Post(client, "/Tenants", "Import");
        return client;
    }

    /// <summary>Waits for the partner's background job to end.</summary>
    private async Task Idle()
    {
        var jobs = app.Services.GetRequiredService<GdapJobs>();
        // Up to 300 tries at 100 ms, about 30 seconds, while Running(Partner) still reports a job.
        // The assert makes a job that never ends fail the test instead of passing silently.
        for (var i = 0; i < 300 && jobs.Running(Partner) is not null; i++) await Task.Delay(100);
        Assert.Null(jobs.Running(Partner));
    }

    /// <summary>The customer's Global Administrator approves the request on the stand-in's admin page.</summary>
    private async Task Approve(string domain, string relationshipId, string account)
    {
        using var browser = new HttpClient();
        var page = await browser.PostAsync($"{app.Cloud.Address}/admin.microsoft.com/approve/{domain}",
            new FormUrlEncodedContent([new("relationship", relationshipId), new("account", account)]));
        Assert.Contains("Approved.", await page.Content.ReadAsStringAsync());
    }

    private T Read<T>(Func<MicrosoftCloud.State, T> read) { lock (app.Cloud.Cloud.Gate) return read(app.Cloud.Cloud.State); }

    /// <summary>Whether Anna is in a group of Northwind that holds the role authorizing apps at the customer.</summary>
    private bool AnnaMayAuthorize(string customer) => Read(s =>
        s.Relationships.Where(r => r.CustomerTenantId == customer && r.Status == "active").SelectMany(r => r.Assignments)
            .Any(a => a.Roles.Contains(CloudAppAdmin) && s.Tenants.First(t => t.Id == Partner).GroupsOf(Anna).Any(g => g.Id == a.GroupId)));

    [Fact]
    public async Task ImportAddsThePartnersCustomersWithTheirGdapState()
    {
        await PartnerAsync();
        Assert.All(Read(s => s.Tenants.First(t => t.Id == Partner).Customers), c => Assert.NotNull(Tenants.Find(c.TenantId)));
        // Imported entries record the partner in Via, and an active GDAP shows as a null
        // GdapState.
        Assert.Equal((Partner, null, "Wingtip Toys"), (Entry(Wingtip).Via, Entry(Wingtip).GdapState, Entry(Wingtip).Name));
    }

    [Fact]
    public async Task GdapIsAskedApprovedByTheCustomerAndFinishedByCheckNow()
    {
        var client = await PartnerAsync();
        // Only in Partner Center: its GDAP ended.
        Assert.Equal(("ended", "Woodgrove Bank", "woodgrovebank.onmicrosoft.com"), (Entry(Woodgrove).GdapState, Entry(Woodgrove).Name, Entry(Woodgrove).Domain));
        var page = "/Tenants/Gdap?partnerId=" + Partner;
        Assert.Contains("Woodgrove Bank", (await Post(client, page, "Request", ("partnerId", Partner), ("tenantId", Woodgrove))).Html);
        await Idle();
        // The job leaves the request pending and stores its id in GdapRequestId, which Approve
        // then posts.
        Assert.Equal("pending", Entry(Woodgrove).GdapState);
        await Approve("woodgrovebank.nl", Entry(Woodgrove).GdapRequestId!, "iris@woodgrovebank.nl");

        await Post(client, page, "Finish", ("partnerId", Partner));
        await Idle();
        // After approval, Finish clears the state and gives the role to a group Anna is in.
        Assert.Null(Entry(Woodgrove).GdapState);
        Assert.True(AnnaMayAuthorize(Woodgrove));
    }

    [Fact]
    public async Task TermsListEndDatesAndARenewalIsAskedApprovedAndFinishedByTheWatcher()
    {
        var client = await PartnerAsync();
        var page = "/Tenants/Terms?partnerId=" + Partner;
        var terms = await client.GetStringAsync(page);
        // Slices the HTML from Relecloud's row up to its </tr>, so the days-left text is checked
        // in that row only.
        var row = terms[terms.IndexOf($"id=\"c-{Relecloud}\"")..];
        Assert.Contains("49 days left", row[..row.IndexOf("</tr>")]);
        await Post(client, page, "Renew", ("partnerId", Partner), ("tenantId", Relecloud));
        await Idle();
        var renewal = Entry(Relecloud).GdapRenewalId!;
        await Approve("relecloud.nl", renewal, "joris@relecloud.nl");
        // Sets a new group as the partner's default. The watcher then assigns this group on the
        // renewal.
        await Post(client, "/Tenants/Gdap?partnerId=" + Partner, "DefaultGroup", ("partnerId", Partner), ("groupId", "new"));
        var watcher = app.Services.GetRequiredService<GdapWatcher>();

        // Runs one watcher pass directly and awaits it, rather than waiting for a background pass.
        await watcher.CheckAsync();
        Assert.Null(Entry(Relecloud).GdapRenewalId);
        Assert.Contains(watcher.Recent(Partner), f => f.Customer == "Relecloud");
        // The renewal relationship must give a role to the default group, whose id is stored in
        // the partner's entry as DefaultGroupId.
        Assert.True(Read(s => s.Relationships.First(r => r.Id == renewal).Assignments.Any(a => a.GroupId == Entry(Partner).DefaultGroupId)));
        // Adatum's term still runs out; Relecloud's goes on through its renewal.
        Assert.Equal(1, watcher.Expiring(Partner));
    }

    [Fact]
    public async Task ACustomerWithoutAnAuthorizingRoleSaysWhyGetsItThroughAssignAndThenOpens()
    {
        var client = await PartnerAsync();
        var page = $"/Tenants/Prepare?tenantId={Wingtip}&reason=prepare";
        Assert.Contains("No security group of yours has been given a role at this customer that may authorize apps.",
            (await Post(client, page, "One", ("tenantId", Wingtip))).Html);
        // The customer list shows the reason with the customer's row.
        Assert.Matches("Wingtip Toys</.*?To be prepared once</a>\\s*<div[^>]*>⚠ Last attempt: No security group of yours",
            WebUtility.HtmlDecode(await client.GetStringAsync("/Tenants")).ReplaceLineEndings(" "));

        // A groupId of new creates a group, and the answer must say Anna's account is in it.
        var assigned = await Post(client, page, "Assign", ("tenantId", Wingtip), ("groupId", "new"));
        Assert.Contains("Your account is in the group", assigned.Html);
        Assert.True(AnnaMayAuthorize(Wingtip));

        var opened = await Post(client, page, "One", ("tenantId", Wingtip));
        Assert.Equal("/", opened.Path);
        Assert.Contains("Wingtip Toys is prepared.", opened.Html);
        Assert.Contains("Lars de Wit", await client.GetStringAsync("/Users"));
    }

    [Fact]
    public async Task GroupRoleGivesTheRoleAtEveryUnpreparedCustomerAndPrepareAllPreparesThem()
    {
        var client = await PartnerAsync();
        // Relecloud (and Woodgrove once it has GDAP) take part; Wingtip is left to Assign, the other customers stay unprepared.
        foreach (var t in Tenants.All().Where(t => t.Via == Partner && t.TenantId is not (Relecloud or Woodgrove)))
            Tenants.Update(t.TenantId, e => e.Hidden = true);
        var page = "/Tenants/GroupRole?partnerId=" + Partner;
        // Start redirects to a result page; its path and query are kept so the page can be fetched
        // once the job has ended.
        var (result, _) = await Post(client, page, "Start", ("partnerId", Partner), ("groupId", "new"));
        await Idle();
        Assert.Matches("Relecloud</td>\\s*<td[^>]*>✔ Role given: Cloud Application Administrator", WebUtility.HtmlDecode(await client.GetStringAsync(result)));
        Assert.True(AnnaMayAuthorize(Relecloud));

        await Post(client, $"/Tenants/Prepare?tenantId={Relecloud}&reason=prepare", "All", ("partnerId", Partner));
        // Every listed customer with active GDAP (a null GdapState) must have a PreparedOn date
        // after All.
        Assert.All(Tenants.All().Where(t => t.Via == Partner && t.GdapState is null),
            t => Assert.NotNull(t.PreparedOn));
    }

    [Fact]
    public void OnlyARefusalNamingTheGroupMeansPartnerCenterDoesntUseItYet()
    {
        // IsWaiting is true only for a BadRequest whose message says the accessContainer isn't a
        // security group. Another BadRequest, or a Forbidden that mentions a security group, gives
        // false.
        Assert.True(GdapAssign.IsWaiting(new(HttpStatusCode.BadRequest, "The accessContainer 'x' isn't a security group of the partner tenant.")));
        Assert.False(GdapAssign.IsWaiting(new(HttpStatusCode.BadRequest, "The role 'x' isn't part of the relationship.")));
        Assert.False(GdapAssign.IsWaiting(new(HttpStatusCode.Forbidden, "Insufficient privileges: security group")));
    }

    /// <summary>
    /// Builds a relationship in the shape the GdapRequests helpers read: status, end, auto-extend
    /// duration, customer tenant id and role definition ids.
    /// </summary>
    private static JsonNode Relationship(string customer, string status, string? end, string extend, params string[] roles) => new JsonObject
    {
        ["id"] = Guid.NewGuid().ToString(), ["status"] = status, ["endDateTime"] = end, ["autoExtendDuration"] = extend,
        ["customer"] = new JsonObject { ["tenantId"] = customer },
        ["accessDetails"] = new JsonObject { ["unifiedRoles"] = new JsonArray(roles.Select(r => (JsonNode)new JsonObject { ["roleDefinitionId"] = r }).ToArray()) },
    };

    [Fact]
    public void TermsNeverExtendWithGlobalAdministratorAndSortByTheirEnd()
    {
        // The role id that Terms must flag as GlobalAdmin and that RolesToAsk must leave out.
        const string ga = "62e90394-69f5-4237-9190-012177145e10";
        var soon = DateTimeOffset.Now.AddDays(20).ToString("o");
        // Three relationships: a long active term, a short active term holding ga, and an expired
        // one.
        var terms = GdapRequests.Terms([
            Relationship("a", "active", DateTimeOffset.Now.AddDays(400).ToString("o"), "P180D", CloudAppAdmin),
            Relationship("b", "active", soon, "P180D", ga, CloudAppAdmin),
            Relationship("c", "expired", soon, "PT0S", CloudAppAdmin)]);
        // The expired relationship is left out, and the rest are sorted by end date with the
        // soonest first.
        Assert.Equal(new[] { "b", "a" }, terms.Select(t => t.CustomerId));
        // Holding ga stops b from extending despite its P180D, and its 20 days fall within
        // ExpiryWarningDays.
        Assert.Equal((false, true, true), (terms[0].Extends, terms[0].GlobalAdmin, terms[0].EndsWithin(GdapWatcher.ExpiryWarningDays)));
        // Term a ends 400 days out yet doesn't count as ending within 1000 days, so a term that
        // extends never counts as ending.
        Assert.False(terms[1].EndsWithin(1000));
    }

    [Fact]
    public void RolesToAskReuseWhatCustomersGrantWithoutGlobalAdministrator()
    {
        const string ga = "62e90394-69f5-4237-9190-012177145e10";
        // With no relationships, RolesToAsk returns exactly RecommendedRoles.
        Assert.Equal(GdapRequests.RecommendedRoles, GdapRequests.RolesToAsk([]));
        var roles = GdapRequests.RolesToAsk([Relationship("a", "active", null, "PT0S", ga, "x"), Relationship("b", "active", null, "PT0S", "x", ga)]);
        // The role "x" that both customers grant comes first, followed by RecommendedRoles, and ga
        // is dropped.
        Assert.Equal(["x", .. GdapRequests.RecommendedRoles], roles);
        // For customer a, an approvalPending relationship next to an expired one makes the state
        // pending.
        Assert.Equal("pending", GdapRequests.StateOf([Relationship("a", "expired", null, "PT0S", "x"), Relationship("a", "approvalPending", null, "PT0S", "x")], "a"));
    }
}
