using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>The program as it joins itself, on a data folder of its own, without Caddy or tray icon.</summary>
public sealed class AppFixture : WebApplicationFactory<Program>
{
    public static readonly string Data = Directory.CreateTempSubdirectory("ts365-").FullName;

    static AppFixture()
    {
        Environment.SetEnvironmentVariable("TENANTSUPPORT365_DATA", Data);
        Environment.SetEnvironmentVariable("TenantSupport__UseCaddy", "false");
        Environment.SetEnvironmentVariable("TenantSupport__ShowTrayIcon", "false");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production");

    /// <summary>A browser let in with this run's key.</summary>
    public HttpClient SignedIn()
    {
        var client = CreateClient();
        client.GetAsync(LocalAccess.OpenPath(Services.GetRequiredService<LocalAccess>().Key)).GetAwaiter().GetResult();
        return client;
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
