// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
namespace MicrosoftCloud;

/// <summary>
/// Starts the stand-in: <c>dotnet run --project stubs/MicrosoftCloud -- --urls http://127.0.0.1:5399 [--seed file.json]</c>.
/// Requests arrive as <c>/{host}/{path}</c> for login.microsoftonline.com, graph.microsoft.com,
/// {name}.sharepoint.com and api.partnercenter.microsoft.com.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => MicrosoftCloudHost.Build(args).Run();
}

/// <summary>Builds the stand-in, for the command line and for tests that start it in their own process.</summary>
public static class MicrosoftCloudHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The state comes from the seed file beside the program unless --seed names another.
        var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        builder.Services.AddSingleton(new Cloud(seed));
        builder.Services.AddSingleton<SharePointRoutes>();
        var app = builder.Build();
        // Each area maps its own endpoints.
        Login.Map(app);
        Graph.Map(app);
        GraphDirectory.Map(app);
        GraphSecurity.Map(app);
        Gdap.Map(app);
        PartnerCenter.Map(app);
        SharePointRest.Map(app);
        SharePointAccess.Map(app);
        Storage.Map(app);
        return app;
    }
}
