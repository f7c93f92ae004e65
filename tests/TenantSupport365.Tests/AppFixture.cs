using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>The whole program, on a data folder of its own, without Caddy or tray icon.</summary>
public sealed class AppFixture : WebApplicationFactory<Program>
{
    public static readonly string Data = Directory.CreateTempSubdirectory("ts365-").FullName;

    static AppFixture()
    {
        Environment.SetEnvironmentVariable("TENANTSUPPORT365_DATA", Data);
        Environment.SetEnvironmentVariable("TenantSupport__UseCaddy", "false");
        Environment.SetEnvironmentVariable("TenantSupport__ShowTrayIcon", "false");
    }

    /// <summary>The Microsoft cloud stand-in the program reaches through TenantSupport:MicrosoftAt.</summary>
    public MicrosoftCloudFixture Cloud { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production")
        .UseSetting("TenantSupport:MicrosoftAt", Cloud.Address)
        .UseSetting("TenantSupport:ClientId", Cloud.Cloud.State.App.ClientId)
        .UseSetting("TenantSupport:ClientSecret", Cloud.Cloud.State.App.ClientSecret);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Cloud.Dispose();
    }

    /// <summary>A browser let in with this run's key.</summary>
    public HttpClient SignedIn()
    {
        var client = CreateClient();
        client.GetAsync(LocalAccess.OpenPath(Services.GetRequiredService<LocalAccess>().Key)).GetAwaiter().GetResult();
        return client;
    }

    /// <summary>A browser on the program and the stand-in at once (cookies and redirects across both), let in with this run's key.</summary>
    public HttpClient Browser()
    {
        var client = CreateDefaultClient(new RedirectHandler(), new CookieContainerHandler(), new ToCloud());
        client.GetAsync(LocalAccess.OpenPath(Services.GetRequiredService<LocalAccess>().Key)).GetAwaiter().GetResult();
        return client;
    }

    /// <summary>A browser signed in at a tenant of the stand-in (added to the list if needed) through the program's
    /// sign-in, as <paramref name="account"/> or else the tenant's first Global Administrator, consenting when asked.</summary>
    public HttpClient SignedInAt(string domain, string? account = null)
    {
        var client = Browser();
        string id;
        lock (Cloud.Cloud.Gate)
        {
            var tenant = Cloud.Cloud.Tenant(domain)!;
            id = tenant.Id;
            account ??= tenant.Users.First(u => tenant.RolesOf(u.Id).Contains(MicrosoftCloud.Cloud.GlobalAdministrator)).UserPrincipalName;
        }
        Services.GetRequiredService<TenantStore>().Add(id, domain);
        AnswerAsync(client, client.GetAsync($"/signin/{id}?prompt=select_account").Result, account).GetAwaiter().GetResult();
        return client;
    }

    /// <summary>Answers the stand-in's sign-in page: picks the account and gives <paramref name="consent"/> when asked;
    /// the program's page after that.</summary>
    public static async Task<HttpResponseMessage> AnswerAsync(HttpClient client, HttpResponseMessage page, string account, string consent = "yes")
    {
        for (var step = 0; step < 3 && page.RequestMessage!.RequestUri!.Host != "localhost"; step++)
        {
            var asks = (await page.Content.ReadAsStringAsync()).Contains("name=\"consent\"");
            page = await client.PostAsync(page.RequestMessage.RequestUri, new FormUrlEncodedContent(
                asks ? [new("account", account), new("consent", consent)] : [new KeyValuePair<string, string>("account", account)]));
        }
        return page;
    }

    /// <summary>Sends what isn't for the program (the stand-in) over the network.</summary>
    private sealed class ToCloud : DelegatingHandler
    {
        private static readonly HttpMessageInvoker Network = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.Host == "localhost" ? base.SendAsync(request, cancellationToken) : Network.SendAsync(request, cancellationToken);
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
