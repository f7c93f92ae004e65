/*
 * Covers the program's frame around the customer pages: a second start, the tray icon, a run
 * behind Caddy, setup, the customer list, backup and restore, audit and the error page. A fake
 * xdg-open placed first on PATH records each address or folder the program asks the system to
 * open, and WaitOpened polls that record. Most tests use the shared AppFixture host and its data
 * folder. The second-start test runs the entry point in the same process, while the Caddy test
 * starts a separate dotnet process with a data folder of its own. PostAsync fetches a page for its
 * antiforgery token before posting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>The frame: second start, tray icon, Caddy, setup, the customer list, backup, audit and the error page.</summary>
[Collection("app")]
public sealed class FrameTests(AppFixture app)
{
    // The system's handler for addresses and folders (xdg-open) writes what it was given here.
    private static readonly string Bin = Directory.CreateTempSubdirectory("ts365-bin-").FullName;
    /// <summary>
    /// The fake handler appends each argument here as a line. Tests look for one line, not the
    /// whole file, because several tests write to it.
    /// </summary>
    private static readonly string OpenedFile = Path.Combine(Bin, "opened");

    static FrameTests()
    {
        // The script appends its first argument to OpenedFile. The path is single-quoted so the
        // temp folder is used as it stands.
        File.WriteAllText(Path.Combine(Bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{OpenedFile}'\n");
        // The execute bits are needed, or the shell can't run the script through PATH.
        File.SetUnixFileMode(Path.Combine(Bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // Prepended to PATH so this xdg-open is found before any installed one, for the rest of
        // the test process.
        Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static async Task WaitOpened(string what)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, because the open happens on another
        // thread or in another process.
        for (var i = 0; i < 100 && !(File.Exists(OpenedFile) && File.ReadAllLines(OpenedFile).Contains(what)); i++) await Task.Delay(100);
        // The assert after the loop gives the failure message when the line never appeared.
        Assert.Contains(what, File.ReadAllLines(OpenedFile));
    }

    /// <summary>
    /// Unlike the other test files' Post, handler may be null to post to the page's default
    /// handler, and the raw response is returned.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string page, string? handler, params (string, string)[] fields)
    {
        var html = await client.GetStringAsync(page);
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync(page + (handler is null ? "" : "?handler=" + handler),
            new FormUrlEncodedContent([new("__RequestVerificationToken", token), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));
    }

    [Fact]
    public async Task ASecondStartOpensTheBrowserOnTheRunningOneWithTheKey()
    {
        var key = app.Services.GetRequiredService<LocalAccess>().Key;
        // Runs Program's entry point again in this process while the fixture's host still holds
        // the key. The second start must hand over by opening the browser on port 5999 with the
        // running instance's key.
        typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "--TenantSupport:UseCaddy=false", "--TenantSupport:HttpPort=5999" }]);
        await WaitOpened("http://127.0.0.1:5999" + LocalAccess.OpenPath(key));
        // The key file still holds the running instance's key, so the second start did not replace
        // it.
        Assert.Equal(key, LocalAccess.ReadKey());
    }

    [Fact]
    public async Task TheTrayIconOpensShowsTheFolderAndStops()
    {
        // A lifetime of its own, so the tray menu's stop item stops this object and not the shared
        // host.
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var tray = new TrayIcon(lifetime, new PublicAddress { Url = "https://tray.test" }, app.Services.GetRequiredService<LocalAccess>(),
            Options.Create(new TenantSupportOptions { ShowTrayIcon = true }));
        await tray.StartAsync(default);
        // The icon is shown on another thread, so this waits up to five seconds for
        // NotifyIcon.Shown to be set.
        for (var i = 0; i < 50 && System.Windows.Forms.NotifyIcon.Shown is null; i++) await Task.Delay(100);
        var icon = System.Windows.Forms.NotifyIcon.Shown!;
        icon.PerformDoubleClick();
        await WaitOpened("https://tray.test" + LocalAccess.OpenPath(app.Services.GetRequiredService<LocalAccess>().Key));
        // Menu items are taken by position: item 1 must open the user data folder and item 3 must
        // stop the lifetime. Reordering the menu breaks these lines.
        icon.ContextMenuStrip!.Items[1].PerformClick();
        await WaitOpened(AppPaths.UserData);
        icon.ContextMenuStrip.Items[3].PerformClick();
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
        await tray.StopAsync(default);
        // The icon goes away after StopAsync, so this waits up to five seconds for Shown to be
        // cleared.
        for (var i = 0; i < 50 && System.Windows.Forms.NotifyIcon.Shown is not null; i++) await Task.Delay(100);
        Assert.Null(System.Windows.Forms.NotifyIcon.Shown);
        // A line logged while the host shuts down, after the log file's provider is gone, is dropped.
        var log = new FileLogProvider();
        log.Dispose();
        // The test passes if this call returns without throwing on the disposed provider.
        log.CreateLogger("stop").LogInformation("after the stop");
    }

    [Fact]
    public async Task WithCaddyTheProgramAnswersOverHttpsAndCaddyEndsWithIt()
    {
        // Only where Debian's caddy is installed (.ci/run installs it).
        if (!Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, "caddy")))) return;
        // Listening on port 0 lets the system pick a free port. The port is released again so the
        // child process can use it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "--TenantSupport:UseCaddy=true",
            $"--TenantSupport:PublicUrl=https://localhost:{port}", "--TenantSupport:ShowTrayIcon=false"]);
        // A data folder of its own, so the child doesn't share the fixture's key and settings
        // files.
        start.Environment["TENANTSUPPORT365_DATA"] = Directory.CreateTempSubdirectory("ts365-caddy-").FullName;
        using var program = Process.Start(start)!;
        try
        {
            // Caddy serves localhost with its own certificate, which this client would otherwise
            // reject.
            using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
            HttpResponseMessage? answer = null;
            // Up to 120 tries, 500 ms apart (about a minute), while the child starts. Only
            // connection failures are retried; any HTTP answer ends the loop.
            for (var i = 0; i < 120 && answer is null; i++)
                try { answer = await https.GetAsync($"https://localhost:{port}/Locked"); }
                catch (HttpRequestException) { await Task.Delay(500); }
            Assert.Equal(HttpStatusCode.OK, answer?.StatusCode);

            // Sends SIGTERM through kill so the program stops through its normal shutdown path,
            // which Process.Kill would skip.
            Process.Start("kill", ["-TERM", program.Id.ToString()])!.WaitForExit();
            Assert.True(program.WaitForExit(20_000));
            // Once the program has exited, the HTTPS port must refuse connections, showing Caddy
            // ended with it.
            await Assert.ThrowsAsync<HttpRequestException>(() => https.GetAsync($"https://localhost:{port}/Locked"));
        }
        finally { if (!program.HasExited) program.Kill(entireProcessTree: true); }
    }

    [Fact]
    public async Task SetupWritesTheSettingsFile()
    {
        // Posts every settings field. Of these, only ClientId, ClientSecret, PublicUrl, UseCaddy
        // and HttpPort are checked in the written file.
        await PostAsync(app.SignedIn(), "/Setup", null, ("Settings.ClientId", "client-1"), ("Settings.ClientSecret", "secret-1"),
            ("Settings.PublicUrl", "https://support.local"), ("Settings.UseCaddy", "false"), ("Settings.HttpPort", "5400"), ("Settings.ShowTrayIcon", "true"));
        // Reads the machine settings file that the form wrote, under its TenantSupport section.
        var section = JsonNode.Parse(File.ReadAllText(AppPaths.MachineSettingsFile))!["TenantSupport"]!;
        Assert.Equal("client-1", (string?)section["ClientId"]);
        Assert.Equal("secret-1", (string?)section["ClientSecret"]);
        Assert.Equal("https://support.local", (string?)section["PublicUrl"]);
        Assert.False((bool)section["UseCaddy"]!);
        Assert.Equal(5400, (int)section["HttpPort"]!);
    }

    [Fact]
    public async Task ACustomerIsSelectedHiddenShownForgottenAndRemoved()
    {
        var tenants = app.Services.GetRequiredService<TenantStore>();
        var tokens = app.Services.GetRequiredService<TokenStore>();
        // A fresh GUID, so this entry can't collide with other tests' customers in the shared
        // store.
        var id = Guid.NewGuid().ToString();
        tenants.Add(id, "list.example", "List Customer");
        tokens.Save(id, "admin@list.example", "refresh", "", 0);
        var client = app.SignedIn();

        // Select redirects to the home page, which then names the selected customer.
        var selected = await PostAsync(client, "/Tenants", "Select", ("tenantId", id));
        Assert.Equal("/", selected.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("List Customer", await selected.Content.ReadAsStringAsync());
        await PostAsync(client, "/Tenants", "Hide", ("tenantId", id));
        // All() leaves hidden customers out, so Hide removes the entry from it and Show brings it
        // back.
        Assert.DoesNotContain(tenants.All(), t => t.TenantId == id);
        await PostAsync(client, "/Tenants", "Show", ("tenantId", id));
        Assert.Contains(tenants.All(), t => t.TenantId == id);
        await PostAsync(client, "/Tenants", "Forget", ("tenantId", id));
        // Forget drops the stored tokens but keeps the entry; Remove then deletes the entry.
        Assert.False(tokens.Has(id));
        await PostAsync(client, "/Tenants", "Remove", ("tenantId", id));
        Assert.Null(tenants.Find(id));
    }

    [Fact]
    public async Task ABackupWithAShortOrTwoDifferentPasswordsIsRefused()
    {
        var client = app.SignedIn();
        // "short" is under the 12-character minimum. The second pair are long enough but differ.
        var page = await (await PostAsync(client, "/Backup", "Download", ("password", "short"), ("repeat", "short"))).Content.ReadAsStringAsync();
        Assert.Contains("at least 12 characters", page);
        page = await (await PostAsync(client, "/Backup", "Download", ("password", "a long password"), ("repeat", "another password"))).Content.ReadAsStringAsync();
        // The expected text is HTML-encoded because the raw response body is read.
        Assert.Contains("aren&#x27;t the same", page);
    }

    [Fact]
    public async Task AGoodBackupRestoresAndAWrongPasswordIsRefused()
    {
        var tenants = app.Services.GetRequiredService<TenantStore>();
        var tokens = app.Services.GetRequiredService<TokenStore>();
        var id = Guid.NewGuid().ToString();
        tenants.Add(id, "backup.example", "Backup Customer");
        tenants.Update(id, t => t.AdminAccount = "admin@backup.example");
        tokens.Save(id, "admin@backup.example", "refresh", "", 0);
        var client = app.SignedIn();
        // The downloaded file is taken while the entry and its token exist. Both are then removed,
        // so only a restore can bring them back.
        var file = await (await PostAsync(client, "/Backup", "Download", ("password", "a long password"), ("repeat", "a long password"))).Content.ReadAsByteArrayAsync();
        tenants.Remove(id);
        tokens.Forget(id);

        async Task<HttpResponseMessage> Restore(string password)
        {
            var html = await client.GetStringAsync("/Backup");
            // Restore is a multipart upload, with the antiforgery token sent as one of its parts.
            var form = new MultipartFormDataContent
            {
                { new StringContent(Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" },
                { new StringContent(password), "password" },
                { new ByteArrayContent(file), "file", "backup.ts365backup" },
            };
            return await client.PostAsync("/Backup?handler=Restore", form);
        }

        // A wrong password must answer with the refusal and restore nothing.
        Assert.Contains("doesn&#x27;t fit this backup", await (await Restore("the wrong password")).Content.ReadAsStringAsync());
        Assert.Null(tenants.Find(id));
        // A good password redirects to /Tenants and brings back both the entry's admin account and
        // the token's account.
        Assert.Equal("/Tenants", (await Restore("a long password")).RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Equal("admin@backup.example", tenants.Find(id)?.AdminAccount);
        Assert.Equal("admin@backup.example", tokens.AccountFor(id));
    }

    [Fact]
    public async Task TheAuditPageListsAChange()
    {
        using (var scope = app.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<AuditLog>().Write("Group deleted", "Audit Test Group");
        Assert.Contains("Audit Test Group", await app.SignedIn().GetStringAsync("/Audit"));
    }

    [Fact]
    public async Task AnUnhandledErrorShowsTheErrorPageWithARecordedReference()
    {
        // Posting Add with an empty domain must fail unhandled and answer 500.
        var answer = await PostAsync(app.SignedIn(), "/Tenants", "Add", ("tenantId", Guid.NewGuid().ToString()), ("domain", ""));
        Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
        // The error page shows a hex reference, which must match the Id of a crash entry in
        // ProblemLog.
        var reference = Regex.Match(await answer.Content.ReadAsStringAsync(), "Reference: ([0-9A-F]+)").Groups[1].Value;
        Assert.Contains(ProblemLog.Read(), p => p.Id == reference && p.Kind == "crash");
    }
}
