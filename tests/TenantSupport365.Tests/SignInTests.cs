/*
 * Drives sign-in through the in-process cloud's account picker: looking up and adding a customer,
 * checking and fixing the app's permissions, the page that lists a customer's Global
 * Administrators, forgetting a sign-in, limits on the return address, a declined consent, and the
 * middleware's redirects for customers reached through the partner tenant. ThroughPartner signs in
 * at the partner, drops any token the customer holds, adds the customer under the partner and
 * selects it, so each such test starts from the partner's sign-in. Since xUnit builds a fresh
 * instance for each test, Dispose removes those customers after every one of them.
 */
using System.Text.RegularExpressions;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>Looking customers up, signing in at them through the stand-in's sign-in page, checking and fixing the
/// app's permissions, the admin page, and the middleware's answers for customers reached through the partner Northwind IT.</summary>
[Collection("app")]
public sealed class SignInTests(AppFixture app) : IDisposable
{
    private TenantStore Tenants => app.Services.GetRequiredService<TenantStore>();
    /// <summary>
    /// Every read of the cloud's tenants goes through the Gate lock.
    /// </summary>
    private MicrosoftCloud.Tenant CloudTenant(string domain) { lock (app.Cloud.Cloud.Gate) return app.Cloud.Cloud.Tenant(domain)!; }

    /// <summary>The customers added through the partner leave the list again.</summary>
    public void Dispose()
    {
        // AllWithHidden lets customers hidden from the normal list be removed too.
        foreach (var t in Tenants.AllWithHidden().Where(t => t.Via == CloudTenant("northwindit.nl").Id)) Tenants.Remove(t.TenantId);
    }

    /// <summary>Posts a page's form handler with the page's antiforgery token; the answer after any redirect.</summary>
    private static async Task<HttpResponseMessage> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        var token = Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The handler is joined with ?, so page must not have a query of its own.
        return await client.PostAsync(page + "?handler=" + handler,
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
    }

    /// <summary>Signed in as Anna of the partner, with the customer in the list through the partner and chosen.</summary>
    private async Task<HttpClient> ThroughPartner(string domain)
    {
        var client = app.SignedInAt("northwindit.nl");
        var customer = CloudTenant(domain).Id;
        // Forgetting the customer's own token first makes the partner's sign-in the one in use,
        // even after an earlier test signed the customer's admin in.
        app.Services.GetRequiredService<TokenStore>().Forget(customer);
        Tenants.Add(customer, domain, via: CloudTenant("northwindit.nl").Id);
        // Select makes this customer the current one for the pages that follow.
        await Post(client, "/Tenants", "Select", ("tenantId", customer));
        return client;
    }

    [Fact]
    public async Task ACustomerIsLookedUpAddedAndItsAdminSignsInAndConsents()
    {
        // A client that has passed the local access gate but hasn't signed in at any tenant yet.
        var client = app.Browser();
        // The lookup takes an email address with capitals and works with its lower-cased domain.
        var found = await (await Post(client, "/Tenants", "Lookup", ("domain", "Tom@Proseware.nl"))).Content.ReadAsStringAsync();
        var id = CloudTenant("proseware.nl").Id;
        Assert.Contains($"proseware.nl · {id}", found);

        var page = await Post(client, "/Tenants", "Add", ("tenantId", id), ("domain", "proseware.nl"));
        // Adding the customer sends the browser to the cloud's account picker, and AnswerAsync
        // picks the account there and completes the flow.
        Assert.Contains("Pick an account", await page.Content.ReadAsStringAsync());
        var home = await AppFixture.AnswerAsync(client, page, "tom@proseware.nl");

        Assert.Equal("/", home.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Equal("tom@proseware.nl", app.Services.GetRequiredService<TokenStore>().AccountFor(id));
        // The app's service principal exists in the customer's tenant only after consent.
        Assert.NotNull(CloudTenant("proseware.nl").AppServicePrincipalId);
    }

    [Fact]
    public async Task AnUnknownAndAMalformedDomainSaySo()
    {
        var client = app.Browser();
        Assert.Contains("Microsoft has no Microsoft 365 tenant for nobody.example",
            await (await Post(client, "/Tenants", "Lookup", ("domain", "nobody.example"))).Content.ReadAsStringAsync());
        // The raw response encodes the apostrophe, hence &#x27;.
        Assert.Contains("doesn&#x27;t look like a domain name",
            await (await Post(client, "/Tenants", "Lookup", ("domain", "not a domain"))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CheckShowsAMissingPermissionAndFixAddsIt()
    {
        lock (app.Cloud.Cloud.Gate)
        {
            var grant = CloudTenant("fabrikam.nl").Grant(MicrosoftCloud.Cloud.GraphAppId)!;
            // Removing one scope from the Graph grant is what makes Check report it, while the
            // rest of the scope string stays as it was.
            grant.Scope = grant.Scope.Replace("Policy.Read.All", "");
        }
        var client = app.SignedInAt("fabrikam.nl");
        var check = await client.GetStringAsync("/Check");
        Assert.Contains("<code class=\"ms-1\">Policy.Read.All</code>", check);
        Assert.Contains("frank@fabrikam.nl", check);

        // Fix gets the Check page's token and returnUrl=/Check, and the client follows the
        // redirect back to that page.
        var fixedUp = await (await client.PostAsync("/Fix", new FormUrlEncodedContent([new("returnUrl", "/Check"),
            new("__RequestVerificationToken", Regex.Match(check, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value)]))).Content.ReadAsStringAsync();

        Assert.Contains("Fixed: TenantSupport365 updated its permissions", fixedUp);
        Assert.Contains("has every permission it needs here", fixedUp);
        Assert.DoesNotContain("✖", fixedUp);
    }

    [Fact]
    public async Task TheAdminPageListsTheGlobalAdminsAndSignsOneIn()
    {
        var client = await ThroughPartner("adatumzorg.nl");
        var id = CloudTenant("adatumzorg.nl").Id;
        // The partner's SharePoint token, refused there, is cached before the customer's own admin signs in.
        Assert.Contains("Microsoft doesn&#x27;t let partner accounts (GDAP) into the SharePoint sites", await client.GetStringAsync("/Check"));
        var admin = await client.GetStringAsync("/Tenants/Admin/" + id);
        Assert.Contains("peter@adatumzorg.nl", admin);
        // The sign-in link for one admin is taken from the page, and HtmlDecode turns the &amp; in
        // its href back into &.
        var link = System.Net.WebUtility.HtmlDecode(Regex.Match(admin, "href=\"(/signin/[^\"]+login=ilse[^\"]+)\"").Groups[1].Value);

        var page = await client.GetAsync(link);
        // The link carries that admin's login, so the picker opens with that account already
        // checked.
        Assert.Contains("value=\"ilse@adatumzorg.nl\" checked", await page.Content.ReadAsStringAsync());
        await AppFixture.AnswerAsync(client, page, "ilse@adatumzorg.nl");

        // Once the customer's own admin has signed in, that account is used instead of the
        // partner's.
        Assert.True(app.Services.GetRequiredService<TokenStore>().HasOwnAdmin(id));
        Assert.Equal("ilse@adatumzorg.nl", app.Services.GetRequiredService<TokenStore>().AccountFor(id));
        var check = await client.GetStringAsync("/Check");
        Assert.DoesNotContain("✖", check);
        Assert.DoesNotContain("through your partner account (GDAP)", check);
    }

    [Fact]
    public async Task ForgettingASignInMakesTheNextPageAskForANewOne()
    {
        var client = app.SignedInAt("fabrikam.nl");
        // The token is forgotten for the current tenant.
        await Post(client, "/Tenants", "Forget", ("tenantId", CloudTenant("fabrikam.nl").Id));
        var next = await client.GetAsync("/Check");
        // The next page goes straight to the cloud's authorize endpoint because no token is left.
        Assert.EndsWith("/oauth2/v2.0/authorize", next.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Pick an account", await next.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ASignInGoesBackOnlyToAPageOfTheProgram()
    {
        var client = app.SignedInAt("fabrikam.nl");
        // returnUrl starts with /\, which a browser would read as another host.
        var page = await client.GetAsync($"/signin/{CloudTenant("fabrikam.nl").Id}?prompt=select_account&returnUrl=/%5Cevil.example/Users");
        var back = await AppFixture.AnswerAsync(client, page, "frank@fabrikam.nl");
        // After the sign-in the browser lands on the app's start page instead.
        Assert.Equal("http://localhost/", back.RequestMessage!.RequestUri!.ToString());
    }

    [Fact]
    public async Task ADeclinedConsentLandsOnSignInProblem()
    {
        var client = app.Browser();
        // prompt=consent brings up the consent step, and answering no to it is what sends the
        // browser to SignInProblem.
        var page = await client.GetAsync($"/signin/{CloudTenant("fabrikam.nl").Id}?prompt=consent");
        var problem = await AppFixture.AnswerAsync(client, page, "frank@fabrikam.nl", consent: "no");
        // The cloud's error code must be shown on that page.
        Assert.Equal("/SignInProblem", problem.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("AADSTS65004", await problem.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task APartnerWorksAtACustomerThroughGdapButNotInItsSharePoint()
    {
        var client = await ThroughPartner("adatumzorg.nl");
        var check = await client.GetStringAsync("/Check");
        Assert.Contains("anna@northwindit.nl", check);
        Assert.Contains("through your partner account (GDAP)", check);
        Assert.Contains("Microsoft doesn&#x27;t let partner accounts (GDAP) into the SharePoint sites", check);
        // The storage page says so too, with the customer's admins, instead of sizes it couldn't read.
        var storage = await client.GetStringAsync("/Solutions/Storage");
        Assert.Contains("Microsoft doesn&#x27;t let partner accounts (GDAP) into the SharePoint sites", storage);
        Assert.Contains("peter@adatumzorg.nl", storage);
    }

    /// <summary>
    /// A customer that blocks partner access goes to Prepare with reason=blocked, and one that
    /// lacks the app goes there with reason=prepare.
    /// </summary>
    [Theory]
    [InlineData("tailspinbouw.nl", "blocked")]
    [InlineData("litware.nl", "prepare")]
    public async Task ACustomerThatBlocksPartnersOrLacksTheAppGoesToPrepare(string domain, string reason)
    {
        var page = await (await ThroughPartner(domain)).GetAsync("/Check");
        // Path and query are compared whole, so the tenant id and the reason must both match.
        Assert.Equal($"/Tenants/Prepare?tenantId={CloudTenant(domain).Id}&reason={reason}", page.RequestMessage!.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task ASecondRefusalInARowLandsOnSignInProblem()
    {
        // This customer refuses the partner account, so Check asks for an account again.
        var client = await ThroughPartner("proseware.nl");
        var again = await client.GetAsync("/Check");
        Assert.Contains("Pick an account", await again.Content.ReadAsStringAsync());
        // Picking the same account a second time ends on SignInProblem instead of another prompt.
        var problem = await AppFixture.AnswerAsync(client, again, "anna@northwindit.nl");
        Assert.Equal("/SignInProblem", problem.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("AADSTS50020", await problem.Content.ReadAsStringAsync());
    }
}
