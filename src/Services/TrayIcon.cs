using System.Drawing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// A notification-area icon that opens TenantSupport365, offers to stop it, and
/// shows that it is running. Runs its own STA message pump; without a message
/// loop the icon never paints.
/// </summary>
public sealed class TrayIcon(IHostApplicationLifetime lifetime, PublicAddress address, LocalAccess access, IOptions<TenantSupportOptions> options) : IHostedService
{
    private Thread? _thread;
    private System.Windows.Forms.ApplicationContext? _context;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // With the option off no thread starts, and StopAsync finds no context to end.
        if (!options.Value.ShowTrayIcon) return Task.CompletedTask;
        _thread = new Thread(Run) { IsBackground = true, Name = "Tray icon" };
        // Windows Forms controls and the menu need a single-threaded apartment.
        _thread.TrySetApartmentState(ApartmentState.STA);
        _thread.Start();
        return Task.CompletedTask;
    }

    private void Run()
    {
        System.Windows.Forms.Application.EnableVisualStyles();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        // The culture is set on this thread, which does not inherit the request culture, so the
        // menu texts follow the Windows install language.
        Languages.Use(Languages.Default);
        var open = menu.Items.Add(Tr.T("Open TenantSupport365"), null, (_, _) => OpenBrowser());
        open.Font = new Font(open.Font, System.Drawing.FontStyle.Bold);
        // Opens the folder that holds the logs and the database.
        menu.Items.Add(Tr.T("Folder with logs"), null, (_, _) => CaddyHost.OpenBrowser(AppPaths.UserData));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(Tr.T("Stop TenantSupport365"), null, (_, _) => lifetime.StopApplication());

        var balloonTitle = Tr.T("TenantSupport365 is running");
        var balloonText = Tr.T("Double-click this icon to open it, right-click to stop it.");

        using var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = Environment.ProcessPath != null ? Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? SystemIcons.Application : SystemIcons.Application,
            Text = "TenantSupport365",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => OpenBrowser();

        // Announce only once the server has an address, waiting up to a minute.
        lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            // Polls every 500 ms, up to 120 times: 60 seconds. After that the balloon is shown
            // even without an address.
            for (var i = 0; i < 120 && address.Url.Length == 0; i++) await Task.Delay(500);
            try { icon.ShowBalloonTip(4000, balloonTitle, balloonText, System.Windows.Forms.ToolTipIcon.Info); }
            catch { }
        }));

        _context = new System.Windows.Forms.ApplicationContext();
        // Blocks until StopAsync calls ExitThread; the icon is then hidden so it does not linger
        // in the notification area.
        System.Windows.Forms.Application.Run(_context);
        icon.Visible = false;
    }

    // Opens the app in the browser, with the local access key.
    private void OpenBrowser() { if (address.Url.Length > 0) CaddyHost.OpenBrowser(address.Url + LocalAccess.OpenPath(access.Key)); }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Called from a host thread; ExitThread posts to the tray thread's loop. Failures are
        // ignored so shutdown goes on.
        try { _context?.ExitThread(); } catch { }
        return Task.CompletedTask;
    }
}
