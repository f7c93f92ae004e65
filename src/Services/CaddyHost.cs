using System.ComponentModel;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;

namespace TenantSupport365.Services;

/// <summary>Caddy in front of the program for HTTPS on the LAN; without it, the bound address is the public one.</summary>
public sealed class CaddyHost(IServer server, IHostApplicationLifetime lifetime, PublicAddress address,
    IOptions<TenantSupportOptions> options, ILogger<CaddyHost> log) : IHostedService
{
    private Process? _caddy;

    /// <summary>The Caddyfile written for the run, in the user's data folder.</summary>
    public static string ConfigFile => Path.Combine(AppPaths.UserData, "Caddyfile");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The port is known only once Kestrel listens: the program binds 127.0.0.1:0 when Caddy is in front.
        lifetime.ApplicationStarted.Register(() =>
        {
            var bound = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "";
            if (!options.Value.UseCaddy) { address.Url = bound; return; }
            var site = options.Value.PublicUrl.TrimEnd('/');
            // No admin endpoint (a second Caddy on the machine keeps its own), no listener on port 80 for redirects.
            File.WriteAllText(ConfigFile, $$"""
                {
                	admin off
                	auto_https disable_redirects
                }
                {{site}} {
                	tls internal
                	reverse_proxy 127.0.0.1:{{new Uri(bound).Port}}
                }
                """);
            // The caddy beside the program, else the one on the PATH.
            var beside = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "caddy.exe" : "caddy");
            try
            {
                _caddy = Process.Start(new ProcessStartInfo(File.Exists(beside) ? beside : "caddy",
                    ["run", "--config", ConfigFile, "--adapter", "caddyfile"]) { CreateNoWindow = true });
                address.Url = site;
                log.LogInformation("Caddy serves {Site} for {Bound}", site, bound);
            }
            catch (Win32Exception e)
            {
                log.LogError("Caddy could not be started ({Error}); TenantSupport365 answers on {Bound} only.", e.Message, bound);
                address.Url = bound;
            }
        });
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Caddy ends with the program.
        if (_caddy is { HasExited: false }) { _caddy.Kill(entireProcessTree: true); _caddy.WaitForExit(5000); }
        return Task.CompletedTask;
    }

    /// <summary>Opens an address or a folder with the system's handler (xdg-open elsewhere than Windows); nothing happens when there is none.</summary>
    public static void OpenBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
