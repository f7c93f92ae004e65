using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TenantSupport365.Services;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "wwwroot"))
        ? AppContext.BaseDirectory
        : null, // dotnet run from the repo puts content beside the project
});

// The machine-level settings file the Setup page writes, then the command line (last in the chain wins).
builder.Configuration.AddJsonFile(AppPaths.MachineSettingsFile, optional: true, reloadOnChange: false);
// Added again after the machine settings file so command-line values override it.
builder.Configuration.AddCommandLine(args);
builder.Services.Configure<TenantSupport365.Services.TenantSupportOptions>(builder.Configuration.GetSection("TenantSupport"));
// A missing TenantSupport section yields default options rather than null.
var support = builder.Configuration.GetSection("TenantSupport").Get<TenantSupport365.Services.TenantSupportOptions>()
              ?? new TenantSupport365.Services.TenantSupportOptions();
// One instance per machine: the mutex is named after the instance.
var mutex = new Mutex(initiallyOwned: true, AppPaths.InstanceName, out var first);
try
{

// The mutex is already held by a running instance, so this process only opens the browser and
// returns; the finally block still disposes its handle.
if (!first)
{
    // Second run (double-click, or the Windows pin) → launch the browser on the running instance, — via the local-access key when there is one — and leave.
    var key = LocalAccess.ReadKey();
    // Without Caddy the running one answers only on its own port.
    var site = support.UseCaddy ? support.PublicUrl.TrimEnd('/') : $"http://127.0.0.1:{support.HttpPort}";
    CaddyHost.OpenBrowser(key != null ? site + LocalAccess.OpenPath(key) : site);
    return;
}

var localAccess = new LocalAccess();
// Local file log.
builder.Logging.ClearProviders();
builder.Logging.AddProvider(new FileLogProvider());

// 127.0.0.1 only — Caddy is the face on the LAN. UseCaddy:false escape hatch → bind the port and serve on your own.
builder.WebHost.UseUrls(support.UseCaddy ? "http://127.0.0.1:0" : $"http://127.0.0.1:{support.HttpPort}");

// Caddy terminates TLS and sends X-Forwarded-Proto: https — the OpenID Connect handler needs the public HTTPS origin.
builder.Services.Configure<ForwardedHeadersOptions>(o => o.ForwardedHeaders = ForwardedHeaders.XForwardedProto);

builder.Services.AddHttpContextAccessor();
// Microsoft's hosts go to TenantSupport:MicrosoftAt when that is set (the stand-in), on every client.
builder.Services.AddTransient<MicrosoftAtHandler>();
builder.Services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler<MicrosoftAtHandler>());
builder.Services.AddHttpClient(); // the default client, for outgoing requests
// The client for Microsoft's APIs.
builder.Services.AddHttpClient("microsoft", c => c.Timeout = TimeSpan.FromSeconds(60));
// A small client for the login side (discovery + token refresh) — user-facing, so a slow login endpoint fails fast.
builder.Services.AddHttpClient(TokenStore.LoginClient, c => c.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<TenantSupport365.Services.TenantLookup>(c => c.Timeout = TimeSpan.FromSeconds(15));

builder.Services.AddSingleton<TenantSupport365.Services.TenantStore>();
builder.Services.AddSingleton<TenantSupport365.Services.TokenStore>();
builder.Services.AddSingleton<ProblemLog>();
builder.Services.AddSingleton<PublicAddress>();
builder.Services.AddSingleton(localAccess);
builder.Services.AddScoped<TenantSupport365.Services.CurrentTenant>();
builder.Services.AddScoped<TenantSupport365.Services.MicrosoftApi>();
builder.Services.AddScoped<TenantSupport365.Services.AuditLog>();
builder.Services.AddScoped<TenantSupport365.Services.DirectoryService>();
builder.Services.AddScoped<TenantSupport365.Services.SharePointService>();
builder.Services.AddScoped<PermissionRepair>();
builder.Services.AddScoped<PartnerConsent>();
builder.Services.AddScoped<GdapCheck>();
builder.Services.AddScoped<GdapAssign>();
builder.Services.AddScoped<GdapRequests>();
builder.Services.AddScoped<BackupService>();
// The ⬡ menu's counters.
builder.Services.AddSingleton<OverviewJobs>();
// GDAP status — a watcher over the tenants reached through GDAP, run as a hosted service.
builder.Services.AddSingleton<GdapWatcher>();
// Resolved from the singleton so the hosted service and injected consumers share one GdapWatcher
// instance.
builder.Services.AddHostedService(p => p.GetRequiredService<GdapWatcher>());
// Storage — the per-tenant storage snapshot the Storage page reads. Scoped: it works with the current tenant.
builder.Services.AddScoped<StorageService>();
// The periodic refresher for that snapshot.
builder.Services.AddSingleton<StorageJobs>();
// GDAP background jobs.
builder.Services.AddSingleton<GdapJobs>();
// In-memory log of recent Microsoft API calls — session-only, surfaced as the API button badge.
builder.Services.AddSingleton<ApiActivity>();

// Caddy in front, and the tray icon.
builder.Services.AddHostedService<CaddyHost>();
builder.Services.AddHostedService<TrayIcon>();

TenantSupport365.Services.SignIn.Configure(builder.Services);
builder.Services.AddAuthorization();
builder.Services.AddRazorPages(o =>
{
    // Every page needs sign-in except the four listed below, which must stay reachable before any
    // tenant sign-in or when it fails.
    o.Conventions.AuthorizeFolder("/");
    o.Conventions.AllowAnonymousToPage("/Setup");
    o.Conventions.AllowAnonymousToPage("/SignInProblem");
    o.Conventions.AllowAnonymousToPage("/Error");
    o.Conventions.AllowAnonymousToPage("/Locked");
});

var app = builder.Build();

// Trust the one local proxy (Caddy) so X-Forwarded-Proto flips scheme to https.
app.UseForwardedHeaders();

// In development the detailed exception page is left in place instead of /Error.
if (!app.Environment.IsDevelopment())
    app.UseExceptionHandler("/Error");
// The branding (favicon) is a site asset, not a user file — it's served to every visitor, signed in or not.
app.UseStaticFiles();

// The UI language, once per request — before routing so every page and component renders in it. The chosen cookie, else the default.
app.Use((context, next) =>
{
    // Runs before routing so the language is set before any page renders; an unknown cookie value
    // normalizes to null and falls back to the default.
    TenantSupport365.Services.Localization.Languages.Use(
        TenantSupport365.Services.Localization.Languages.Normalize(context.Request.Cookies[TenantSupport365.Services.Localization.Languages.CookieName])
        ?? TenantSupport365.Services.Localization.Languages.Default);
    return next();
});

app.UseRouting();
// Authentication runs before the retry middleware so ChallengeAsync has a configured scheme;
// authorization follows it so pages that throw are caught inside.
app.UseAuthentication();
// A signed-in request that can't go on is handled HERE — so a tenant that doesn't exist, or isn't selected,
// lands on the list instead of a server error; and a tenant whose sign-in has failed or expired starts a new
// sign-in by itself, pointed back where the user was.
app.Use(async (context, next) =>
{
    // The filters check HasStarted because once headers are sent a redirect or challenge can't be
    // written; the exception then propagates to the exception handler.
    try { await next(); }
    catch (NoTenantSelectedException) when (!context.Response.HasStarted) { context.Response.Redirect("/Tenants"); }
    catch (SignInRequiredException error) when (!context.Response.HasStarted)
    {
        // A tenant on someone else's delegated sign-in (a Registration route) can't be opened directly — Microsoft
        // blocks its sign-in page (AADSTS53003) and won't re-consent MY app into it (AADSTS65001). Never retry that
        // into a loop: point the first situation at what makes it work, the second at the prepare step.
        var stored = context.RequestServices.GetRequiredService<TenantSupport365.Services.TenantStore>().Find(error.TenantId);
        // Order matters: AADSTS53003 wins over the consent codes, and "prepare" applies only to
        // tenants reached through another tenant (Via set); a tenant without Via falls through to
        // the retry path.
        var situation = error.Message.Contains("AADSTS53003") ? "blocked"
            : stored?.Via != null && (error.Message.Contains("AADSTS65001") || error.Message.Contains("AADSTS90099")) ? "prepare"
            : null;
        if (situation != null)
        {
            context.RequestServices.GetRequiredService<ILogger<Program>>().LogInformation(
                "{Tenant} can't be opened ({Reason}): {Message}", stored?.Label ?? error.TenantId, situation, error.Message);
            context.Response.Redirect($"/Tenants/Prepare?tenantId={Uri.EscapeDataString(error.TenantId)}&reason={situation}");
            return;
        }

        // One retry per tenant per minute: a second failure lands on the error page instead of looping.
        if (context.Request.Cookies.TryGetValue("ts365.retry", out var repeated) && repeated == error.TenantId)
        {
            context.Response.Cookies.Delete("ts365.retry");
            context.Response.Redirect($"/SignInProblem?message={Uri.EscapeDataString(error.Message)}");
            return;
        }

        context.Response.Cookies.Append("ts365.retry", error.TenantId, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Lax, MaxAge = TimeSpan.FromMinutes(1), Secure = context.Request.IsHttps,
        });

        // The handler part of the query is dropped so returning after sign-in re-renders the page
        // rather than re-posting a handler action.
        var back = context.Request.Path + TenantSupport365.Pages.AppPageModel.QueryWithoutHandler(context.Request.Query);
        var tenants = context.RequestServices.GetRequiredService<TenantSupport365.Services.TenantStore>();
        var tenant = tenants.Find(error.TenantId);
        // A missing consent can't be granted quietly — ask for it explicitly.
        var prompt = error.Message.Contains("AADSTS65001") || error.Message.Contains("consent_required") ? "consent" : null;
        context.RequestServices.GetRequiredService<ILogger<Program>>().LogInformation(
            "Sign-in needed for {Tenant} ({Prompt}): {Reason}", tenant?.Label ?? error.TenantId, prompt ?? "silent", error.Message);
        await context.ChallengeAsync(OpenIdConnectDefaults.AuthenticationScheme,
            tenant == null
                ? TenantSupport365.Services.SignIn.For(error.TenantId, back, prompt)
                : TenantSupport365.Services.SignIn.ForTenant(tenant, tenants, back, prompt));
    }
});
app.UseAuthorization();

app.MapRazorPages();

// An explicit sign-in into a known tenant, as a navigation: picks account or consent from the request.
app.MapGet("/signin/{tenantId}",
    (string tenantId, string? prompt, string? login, string? returnUrl, TenantSupport365.Services.TenantStore tenants) =>
    {
        var tenant = tenants.Find(tenantId);
        if (tenant == null) return Results.Redirect("/Tenants");
        // The list pattern accepts only a local path: it must start with one '/' and not a second or a
        // backslash, so "//host" and "/\host" (protocol-relative) and absolute URLs fall back to "/".
        var back = returnUrl is [ '/', not ('/' or '\\'), ..] ? returnUrl : "/";
        // A sign-in hint makes Microsoft skip its account tile and go straight to the password.
        if (login is { Length: > 3 and < 256 } && login.Contains('@') && !login.Any(char.IsWhiteSpace))
            return Results.Challenge(TenantSupport365.Services.SignIn.For(tenant.TenantId, back, "login", login: login),
                [OpenIdConnectDefaults.AuthenticationScheme]);
        return Results.Challenge(
            TenantSupport365.Services.SignIn.ForTenant(tenant, tenants, back, prompt is "consent" or "select_account" ? prompt : null),
            [OpenIdConnectDefaults.AuthenticationScheme]);
    }).RequireAuthorization();

// The latest Microsoft API calls (up to 100) and how many there have been this session — for the
// API button's popup.
app.MapGet("/activity", (long? after, ApiActivity activity) =>
        Results.Json(new { count = activity.Count, entries = activity.Recent(100, after ?? 0) }))
    .RequireAuthorization();

// Local-access key — signs the browser in without Microsoft for whoever holds the key. See LocalAccess.cs.
app.MapGet("/open", async (HttpContext context, string key, LocalAccess access, TenantSupport365.Services.TenantStore tenants) =>
{
    // A wrong or missing key only redirects and never signs in; the cookie sign-in below happens
    // only after a match.
    if (!access.Matches(key)) return Results.Redirect("/Locked");
    await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, access.Principal());
    // Open on the tenant that most others are reached through, else on the list.
    var partner = tenants.All()
        .Where(t => t.Via is not null)
        .GroupBy(t => t.Via!).OrderByDescending(g => g.Count())
        .Select(g => tenants.Find(g.Key))
        .FirstOrDefault(t => t is not null);
    if (partner is not null) CurrentTenant.Select(context, partner.TenantId);
    else context.Response.Cookies.Delete(CurrentTenant.CookieName);
    return Results.Redirect(partner is null ? "/Tenants" : "/");
}).AllowAnonymous();

// The UI language, chosen in the title bar — a public route (the sign-in previews it). Set the cookie, come back.
app.MapGet("/lang/{code}", (HttpContext context, string code, string? returnUrl) =>
{
    var language = TenantSupport365.Services.Localization.Languages.Normalize(code) ?? TenantSupport365.Services.Localization.Languages.Default;
    context.Response.Cookies.Append(TenantSupport365.Services.Localization.Languages.CookieName, language, new CookieOptions
    {
        HttpOnly = true, SameSite = SameSiteMode.Lax, Secure = context.Request.IsHttps,
        Expires = DateTimeOffset.Now.AddYears(1), IsEssential = true,
    });
    return Results.Redirect(returnUrl is [ '/', not ('/' or '\\'), ..] ? returnUrl : "/");
}).AllowAnonymous();

app.Run();

}
finally
{
    // The mutex is the single-instance lock for the life of the process.
    mutex.Dispose();
}
