/*
 * Drives the overview pages, the problems page and the language switch end to end through
 * signed-in clients of the shared app. PostAsync fetches a page for its antiforgery token before
 * posting a handler, ThroughPartner registers a customer as prepared under the partner tenant, and
 * ReadAsync starts an overview job and waits for it to finish. Expected values are computed from
 * the in-process Microsoft cloud under its Gate lock and then looked for in the rendered HTML.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>The overviews over all customers, the problems page and the Dutch pages.</summary>
[Collection("app")]
public sealed class OverviewTests(AppFixture app)
{
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        var html = await client.GetStringAsync(page);
        // Groups[1] is empty when the page has no such field, and the post then goes out without a
        // valid token.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The handler is joined with & when the page already has a query, so /Problems?id=x
        // becomes /Problems?id=x&handler=Note.
        return await client.PostAsync(page + (page.Contains('?') ? "&" : "?") + "handler=" + handler,
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
    }

    /// <summary>The partner signed in, with <paramref name="domain"/> a prepared customer reached through it.</summary>
    private (HttpClient Client, TenantEntry Customer) ThroughPartner(string domain)
    {
        var client = app.SignedInAt("northwindit.nl");
        string partner, customer;
        // Both ids are read inside Gate, the lock the cloud's state must be read under.
        lock (app.Cloud.Cloud.Gate) (partner, customer) = (app.Cloud.Cloud.Tenant("northwindit.nl")!.Id, app.Cloud.Cloud.Tenant(domain)!.Id);
        var tenants = app.Services.GetRequiredService<TenantStore>();
        tenants.Add(customer, domain, via: partner);
        // After Add, Update stamps PreparedOn with the current time and sets Via again, so the
        // customer counts as prepared through the partner.
        tenants.Update(customer, t => (t.Via, t.PreparedOn) = (partner, DateTimeOffset.Now));
        return (client, tenants.Find(customer)!);
    }

    /// <summary>Starts an overview, follows its progress to the end and gives the page's text with the result.</summary>
    private static async Task<string> ReadAsync(HttpClient client, string page)
    {
        // Posting Read starts the job; the loop below then polls the Progress handler every 100 ms
        // until its JSON says done is true.
        await PostAsync(client, page, "Read");
        while (!(await client.GetFromJsonAsync<JsonObject>(page + "?handler=Progress"))!["done"]!.GetValue<bool>()) await Task.Delay(100);
        // HtmlDecode lets the asserts match plain text, such as apostrophes that the page encodes.
        return WebUtility.HtmlDecode(await client.GetStringAsync(page));
    }

    [Fact]
    public async Task TheSecurityOverviewReadsTheReadableCustomersAndRanksTheWeakOneRed()
    {
        var (client, weak) = ThroughPartner("adatumzorg.nl");
        // The readable set is taken before the run so it can be compared with every tenant the job
        // touched.
        var readable = app.Services.GetRequiredService<OverviewJobs>().Readable().Select(t => t.TenantId).Order().ToList();

        var html = await ReadAsync(client, "/Overview/Security");

        var job = app.Services.GetRequiredService<OverviewJobs>().Latest(TenantSupport365.Pages.Overview.SecurityModel.Kind)!;
        // Each readable tenant must end up in Results or in Errors; Distinct covers a tenant that
        // appears in both.
        Assert.Equal(readable, job.Results.Keys.Concat(job.Errors.Keys).Distinct().Order().ToList());
        // The tempered (?!</tr>) part keeps the match inside the one row that holds the customer's
        // label.
        var row = Regex.Match(html, "<tr>(?:(?!</tr>).)*" + Regex.Escape(weak.Label) + ".*?</tr>", RegexOptions.Singleline).Value;
        Assert.Contains("🔴", row);
        Assert.Contains("MFA isn't required", row);
        Assert.Contains("2 Global Administrators without MFA", row);
    }

    [Fact]
    public async Task TheLicenceOverviewListsFreeSeatsAndTheSubscriptionsOfAPartnerCustomer()
    {
        var (client, customer) = ThroughPartner("adatumzorg.nl");
        int free;
        DateTimeOffset renewal;
        lock (app.Cloud.Cloud.Gate)
        {
            var tenant = app.Cloud.Cloud.Tenant("adatumzorg.nl")!;
            // Free seats per SKU are enabled plus warning seats minus the users holding that SKU,
            // floored at zero, then summed; for example 5 + 1 seats with 4 users gives 2.
            free = tenant.Skus.Sum(s => Math.Max(0, s.Enabled + s.Warning - tenant.Users.Count(u => u.AssignedLicenses.Contains(s.SkuId))));
            // The earliest commitment end among the partner's subscriptions for this customer is
            // the date the card must show.
            renewal = app.Cloud.Cloud.Tenant("northwindit.nl")!.Customers.Single(c => c.TenantId == tenant.Id).Subscriptions.Min(s => s.CommitmentEndDate)!.Value;
        }

        var html = await ReadAsync(client, "/Overview/Licences");

        var card = html[html.IndexOf("<span class=\"fw-semibold\">" + customer.Label + "</span>")..];
        // The card runs from the customer's label to the start of the next card, or to the end of
        // the page when it is the last one.
        card = card[..(card.IndexOf("<div class=\"card mb-3\">") is > 0 and var end ? end : card.Length)];
        Assert.Contains($"{free} unused", card);
        Assert.Contains("Subscriptions through Partner Center", card);
        // The date is compared in local time in the en-GB short date format.
        Assert.Contains("renews on " + renewal.ToLocalTime().ToString("d", CultureInfo.GetCultureInfo("en-GB")), card);
    }

    [Fact]
    public async Task APageErrorAndATrackedProblemAppearOnProblemsWithANote()
    {
        var client = app.SignedIn();
        // An empty domain makes the Add handler fail with a 500, which the problem log records as
        // a crash.
        var crash = await PostAsync(client, "/Tenants", "Add", ("tenantId", Guid.NewGuid().ToString()), ("domain", ""));
        Assert.Equal(HttpStatusCode.InternalServerError, crash.StatusCode);
        var blocked = Guid.NewGuid().ToString();
        app.Services.GetRequiredService<TenantStore>().Add(blocked, "blocked.example");
        // Opening Prepare with reason=blocked is what leads to the warning that names this
        // customer's domain.
        await client.GetStringAsync($"/Tenants/Prepare?tenantId={blocked}&reason=blocked");
        var tracked = ProblemLog.Read().First(p => p.Kind == "warning" && p.Message.Contains("blocked.example"));

        await PostAsync(client, "/Problems?id=" + tracked.Id, "Note", ("note", "opened the blocked customer"));

        var page = await client.GetStringAsync("/Problems?id=" + tracked.Id);
        Assert.Contains("opened the blocked customer", page);
        Assert.Contains(tracked.Id, page);
        // The page for one problem also lists others, here the crash that Read lists first.
        Assert.Contains(ProblemLog.Read().First(p => p.Kind == "crash").Id, page);
    }

    [Fact]
    public async Task LangNlTurnsAPageDutchWithDutchDatesAndLangEnBack()
    {
        var client = app.SignedIn();
        // Record returns the new problem's id; its stored time is what both language versions must
        // show.
        var id = app.Services.GetRequiredService<ProblemLog>().Record("warning", "language check", "test", "")!;
        var at = ProblemLog.Read().First(p => p.Id == id).At.ToLocalTime();

        var dutch = await client.GetStringAsync("/lang/nl?returnUrl=/Problems");
        Assert.Contains("<h1 class=\"h3 mb-1\">⚠️ Problemen</h1>", dutch);
        // The same instant is formatted with nl-NL here and en-GB below, so each page must show
        // its own culture's date.
        Assert.Contains(at.ToString("g", CultureInfo.GetCultureInfo("nl-NL")), dutch);

        var english = await client.GetStringAsync("/lang/en?returnUrl=/Problems");
        Assert.Contains("<h1 class=\"h3 mb-1\">⚠️ Problems</h1>", english);
        Assert.Contains(at.ToString("g", CultureInfo.GetCultureInfo("en-GB")), english);
        // A return address that a browser reads as another host ("/\host") goes to the start page instead.
        var outside = await client.GetAsync("/lang/en?returnUrl=/%5Cevil.example/Problems");
        // The address finally reached after the redirect must not point to the host named in
        // returnUrl.
        Assert.DoesNotContain("evil.example", outside.RequestMessage!.RequestUri!.ToString());
    }
}
