using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;

namespace TenantSupport365.Services;

/// <summary>Caddy in front of the program for HTTPS on the LAN; without it, the bound address is the public one.</summary>
public sealed class CaddyHost(IServer server, IHostApplicationLifetime lifetime, PublicAddress address,
    IOptions<TenantSupportOptions> options) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (options.Value.UseCaddy) throw new NotImplementedException("issue 3");
        lifetime.ApplicationStarted.Register(() =>
            address.Url = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Opens an address or a folder with the system's handler.</summary>
    public static void OpenBrowser(string url) => throw new NotImplementedException("issue 3");
}
