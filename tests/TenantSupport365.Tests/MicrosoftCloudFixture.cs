using Microsoft.AspNetCore.Builder;

namespace TenantSupport365.Tests;

/// <summary>The Microsoft cloud stand-in, started in this process on a loopback port of its own, with the seed's state.</summary>
public sealed class MicrosoftCloudFixture : IDisposable
{
    private readonly WebApplication _app = MicrosoftCloud.MicrosoftCloudHost.Build(["--urls", "http://127.0.0.1:0"]);

    public MicrosoftCloudFixture() => _app.StartAsync().GetAwaiter().GetResult();

    /// <summary>The base address, as TenantSupport:MicrosoftAt takes it.</summary>
    public string Address => _app.Urls.First();

    /// <summary>The stand-in's state (read and change it inside <c>lock (Cloud.Gate)</c>).</summary>
    public MicrosoftCloud.Cloud Cloud => _app.Services.GetRequiredService<MicrosoftCloud.Cloud>();

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
