/*
 * Tests the local access gate end to end: a browser gets in only through the open path built from
 * the key LocalAccess reads, while a wrong key, no cookie, or a cookie whose run claim holds a
 * fresh random value all end on /Locked. The last test adds an entry to ApiActivity and reads it
 * back through /activity as a signed-in client.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Options;
using System.Text.Json.Nodes;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

[Collection("app")]
public sealed class LocalAccessTests(AppFixture app)
{
    [Fact]
    public async Task TheKeyFromLaunchKeyLetsTheBrowserIn()
    {
        var client = app.CreateClient();
        // The client follows redirects, so RequestUri is the page finally reached, and that must
        // not be /Locked.
        var open = await client.GetAsync(LocalAccess.OpenPath(LocalAccess.ReadKey()!));
        Assert.Equal(HttpStatusCode.OK, open.StatusCode);
        Assert.NotEqual("/Locked", open.RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task AWrongKeyLandsOnLocked()
    {
        var answer = await app.CreateClient().GetAsync("/open?key=wrong");
        Assert.Equal("/Locked", answer.RequestMessage!.RequestUri!.AbsolutePath);
        // A fresh client carries no cookie, so even a page asked for without any key is sent to
        // /Locked.
        Assert.Equal("/Locked", (await app.CreateClient().GetAsync("/Tenants")).RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task ACookieOfAnEarlierRunIsRefused()
    {
        // The ticket is protected with the app's own cookie format, so it unprotects fine and only
        // its run claim can decide the refusal.
        var cookies = app.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(CookieAuthenticationDefaults.AuthenticationScheme);
        var earlier = new ClaimsPrincipal(new ClaimsIdentity([new Claim(LocalAccess.RunClaim, Guid.NewGuid().ToString("N"))], CookieAuthenticationDefaults.AuthenticationScheme));
        // Cookie handling is off so the hand-made Cookie header goes out exactly as written.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Add("Cookie", "ts365.access=" + cookies.TicketDataFormat.Protect(new AuthenticationTicket(earlier, CookieAuthenticationDefaults.AuthenticationScheme)));
        Assert.Equal("/Locked", (await client.GetAsync("/Tenants")).RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task ActivityAnswersWithTheCountAndEntries()
    {
        app.Services.GetRequiredService<ApiActivity>().Add("Contoso", HttpMethod.Get, "https://graph.microsoft.com/v1.0/me", 200, 12);
        var json = JsonNode.Parse(await app.SignedIn().GetStringAsync("/activity"))!;
        // At least one, since the shared app may already hold entries from other tests.
        Assert.True(json["count"]!.GetValue<long>() >= 1);
        Assert.Contains(json["entries"]!.AsArray(), e => e!["url"]!.GetValue<string>().EndsWith("/v1.0/me"));
    }
}
