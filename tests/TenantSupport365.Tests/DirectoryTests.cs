using System.Net;
using System.Text.RegularExpressions;
using MicrosoftCloud;
using TenantSupport365.Services;
using Group = MicrosoftCloud.Group;

namespace TenantSupport365.Tests;

/// <summary>Users and groups of a customer, through the pages, against the stand-in's directory of Fabrikam
/// (Frank its Global Administrator, Eva and Daan colleagues, Lisa blocked, Jan a guest).</summary>
[Collection("app")]
public sealed class DirectoryTests(AppFixture app)
{
    private const string Eva = "0eb1654a-08ab-5dc8-835a-359b0d153391";
    /// <summary>
    /// A licence SKU id posted to the Licences handler, and expected back unchanged as the only
    /// entry in AssignedLicenses.
    /// </summary>
    private const string ExchangeSku = "4b9405b0-7788-4568-add1-99614e613b69";

    /// <summary>
    /// Goes through the program's own sign-in flow on every call, as the tenant's first Global
    /// Administrator (the SignedInAt default). It also puts the tenant in the program's list if it
    /// is missing.
    /// </summary>
    private HttpClient Fabrikam() => app.SignedInAt("fabrikam.nl");

    private Tenant FabrikamTenant => app.Cloud.Cloud.Tenant("fabrikam.nl")!;

    private T Read<T>(Func<Tenant, T> read) { lock (app.Cloud.Cloud.Gate) return read(FabrikamTenant); }

    /// <summary>Posts a page's form handler with the page's antiforgery token; the answer after any redirect.</summary>
    private static async Task<(string Path, string Html)> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        // Scrapes the hidden antiforgery field from a fresh GET of the page. If the pattern
        // doesn't match, Groups[1].Value is "" and the POST goes out with an empty token.
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The handler is always joined with "?", so page must carry no query of its own.
        var answer = await client.PostAsync(page + "?handler=" + handler,
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
        // RequestUri belongs to the last request after redirects, so Path shows where a handler
        // sent the browser, for example /Users/Edit/{new id} after a create. The body is
        // HTML-decoded so asserts can compare plain text.
        return (answer.RequestMessage!.RequestUri!.AbsolutePath, WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync()));
    }

    /// <summary>
    /// Takes the one-time password out of its styled code element. It returns "" when the page
    /// shows none.
    /// </summary>
    private static string Secret(string html) => Regex.Match(html, "<code class=\"fs-5 user-select-all ms-2\">([^<]+)</code>").Groups[1].Value;

    [Fact]
    public async Task UsersAreListedFoundByNameAndFiltered()
    {
        var client = Fabrikam();
        Assert.Contains("Noah Peters", await client.GetStringAsync("/Users"));
        // A search that matches a single user redirects to that user's edit page instead of
        // listing results.
        Assert.Equal("/Users/Edit/" + Eva, (await client.GetAsync("/Users?q=eva")).RequestMessage!.RequestUri!.AbsolutePath);
        var guests = await client.GetStringAsync("/Users?show=guests");
        Assert.Contains("Jan Hendriks", guests);
        Assert.DoesNotContain("Eva de Boer", guests);
        var blocked = await client.GetStringAsync("/Users?show=blocked");
        Assert.Contains("Lisa Mulder", blocked);
        Assert.DoesNotContain("Noah Peters", blocked);
    }

    [Fact]
    public async Task AUserIsCreatedChangedAndDeleted()
    {
        var client = Fabrikam();
        var (page, html) = await Post(client, "/Users/Edit", "Save", ("Form.DisplayName", "Kim Test"), ("UpnName", "kim.test"),
            ("UpnDomain", "fabrikam.nl"), ("Form.UsageLocation", "NL"));
        // Create redirects to /Users/Edit/{id}, so the last path segment is the new user's id.
        var id = page.Split('/')[^1];
        User Kim() => Read(t => t.User(id)!);
        Assert.Contains("Kim Test was created.", html);
        Assert.Equal(Kim().Password, Secret(html));
        // Reloading the same page shows no secret, so the password appears only in the answer to
        // the create.
        Assert.Equal("", Secret(await client.GetStringAsync(page)));

        Assert.Contains("Saved.", (await Post(client, page, "Save", ("Form.DisplayName", "Kim Tester"), ("Form.JobTitle", "Planner"), ("Form.UsageLocation", "NL"))).Html);
        Assert.Equal(("Kim Tester", "Planner"), (Kim().DisplayName, Kim().JobTitle));

        // pwMode auto shows a new password once. The following own mode sets the given password,
        // and because it sends no mustChange field, ForceChangePasswordNextSignIn ends up false.
        html = (await Post(client, page, "Password", ("pwMode", "auto"), ("mustChange", "true"))).Html;
        Assert.Equal(Kim().Password, Secret(html));
        await Post(client, page, "Password", ("pwMode", "own"), ("ownPassword", "Zomer-2026-fiets"));
        Assert.Equal(("Zomer-2026-fiets", false), (Kim().Password, Kim().ForceChangePasswordNextSignIn));

        lock (app.Cloud.Cloud.Gate) Kim().AuthMethods.Add(new AuthMethod { Id = "m1", Type = "microsoftAuthenticator", DisplayName = "Kim's phone" });
        Assert.Contains("MFA is reset for Kim Tester.", (await Post(client, page, "ResetMfa")).Html);
        Assert.Empty(Kim().AuthMethods);

        // Taken before the post, so a SessionsValidFrom stamped by SignOut must be at or after it.
        var before = DateTimeOffset.UtcNow;
        await Post(client, page, "SignOut");
        Assert.True(Kim().SessionsValidFrom >= before);
        await Post(client, page, "Enabled", ("enabled", "false"));
        Assert.False(Kim().AccountEnabled);
        await Post(client, page, "Enabled", ("enabled", "true"));
        Assert.True(Kim().AccountEnabled);

        await Post(client, page, "Licences", ("skus", ExchangeSku));
        Assert.Equal([ExchangeSku], Kim().AssignedLicenses);
        // A post with no skus field clears every licence.
        await Post(client, page, "Licences");
        Assert.Empty(Kim().AssignedLicenses);

        // Delete redirects to the list. The audit entry carries the UPN built from UpnName and
        // UpnDomain.
        Assert.Equal("/Users", (await Post(client, page, "Delete")).Path);
        Assert.Null(Read(t => t.User(id)));
        Assert.Contains(AuditLog.Recent(20), l => l[3] == "User deleted" && l[4] == "kim.test@fabrikam.nl");
    }

    [Fact]
    public async Task AnEmptyDisplayNameAndAMalformedEmailNameAreRefused()
    {
        var client = Fabrikam();
        // A display name of only a space counts as empty.
        Assert.Contains("A display name is needed.", (await Post(client, "/Users/Edit", "Save", ("Form.DisplayName", " "), ("UpnName", "kim"))).Html);
        // An e-mail name ending in a dot is refused as malformed.
        Assert.Contains("Fill in the e-mail name (the part before the @)",
            (await Post(client, "/Users/Edit", "Save", ("Form.DisplayName", "Kim"), ("UpnName", "kim."), ("UpnDomain", "fabrikam.nl"))).Html);
        // Neither refused form may leave a user behind.
        Assert.Null(Read(t => t.Users.FirstOrDefault(u => u.DisplayName == "Kim")));
    }

    [Fact]
    public async Task TwoPeopleAreComparedWithTheirDifferencesMarked()
    {
        var html = WebUtility.HtmlDecode(await Fabrikam().GetStringAsync("/Users/Compare?a=frank@fabrikam.nl&b=eva@fabrikam.nl"));
        // Rows where the two people differ get the table-warning class; a role held by only one
        // shows ✔ against —.
        Assert.Matches("<tr class=\"table-warning\"><td>Global Administrator</td><td>✔</td><td>—</td></tr>", html);
        Assert.Matches("<tr class=\"\"><td>Fabrikam Finance</td><td>✔</td><td>✔</td></tr>", html);
        Assert.Matches(@"\d+ differences, marked in yellow\.", html);
    }

    [Theory]
    [InlineData("m365")]
    [InlineData("security")]
    public async Task AGroupIsCreatedRenamedGivenAndRelievedOfAMemberAndAnOwnerAndDeleted(string kind)
    {
        var client = Fabrikam();
        var (page, html) = await Post(client, "/Groups/Edit", "Create", ("kind", kind), ("name", "Test " + kind), ("description", "for a test"));
        var id = page.Split('/')[^1];
        Group Made() => Read(t => t.Group(id)!);
        Assert.Contains($"Group Test {kind} was created.", html);
        // The m365 kind must yield a Unified, mail-enabled group that is not security-enabled. The
        // security kind must yield the reverse.
        Assert.Equal(kind == "m365" ? (true, true, false) : (false, false, true), (Made().GroupTypes.Contains("Unified"), Made().MailEnabled, Made().SecurityEnabled));

        await Post(client, page, "Save", ("name", "Renamed " + kind), ("description", ""));
        // An empty description is stored as null, not as "".
        Assert.Equal(("Renamed " + kind, null), (Made().DisplayName, Made().Description));

        // Runs the same add-then-remove round for both relations. The label field is only the text
        // echoed back in the answer.
        foreach (var relation in new[] { "members", "owners" })
        {
            await Post(client, page, "Add", ("relation", relation), ("upn", "eva@fabrikam.nl"));
            Assert.Contains(Eva, relation == "owners" ? Made().Owners : Made().Members);
            Assert.Contains("eva@fabrikam.nl was removed.",
                (await Post(client, page, "Remove", ("relation", relation), ("objectId", Eva), ("label", "eva@fabrikam.nl"))).Html);
            Assert.DoesNotContain(Eva, relation == "owners" ? Made().Owners : Made().Members);
        }

        Assert.Contains($"Group Renamed {kind} was deleted.", (await Post(client, page, "Delete")).Html);
        Assert.Null(Read(t => t.Group(id)));
    }
}
