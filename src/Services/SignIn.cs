using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace TenantSupport365.Services;

/// <summary>How a browser and a tenant sign in: the local-access cookie for the browser, OpenID Connect with
/// Microsoft for each tenant.</summary>
public static partial class SignIn
{
    // The properties' items that carry a sign-in's wishes to the authorize request and back.
    private const string TenantItem = "ts365.tenant", SelectItem = "ts365.select", PromptItem = "ts365.prompt", LoginItem = "ts365.login";

    public static void Configure(IServiceCollection services)
    {
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o =>
            {
                o.LoginPath = "/Locked";
                o.Cookie.Name = "ts365.access";
                o.Events.OnValidatePrincipal = context =>
                    context.HttpContext.RequestServices.GetRequiredService<LocalAccess>().ValidateAsync(context);
            })
            .AddOpenIdConnect(o =>
            {
                // Multi-tenant: the discovery of "organizations", with the tenant asked for put in the authorize address.
                o.Authority = "https://login.microsoftonline.com/organizations/v2.0";
                o.ResponseType = OpenIdConnectResponseType.Code;
                // The answer comes back as a top-level GET, so the correlation cookies can be Lax and work on plain http too.
                o.ResponseMode = OpenIdConnectResponseMode.Query;
                o.CorrelationCookie.SameSite = o.NonceCookie.SameSite = SameSiteMode.Lax;
                o.CorrelationCookie.SecurePolicy = o.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                o.MapInboundClaims = false;
                o.Scope.Clear();
                foreach (var scope in new[] { "openid", "profile", "offline_access", TokenStore.GraphScope }) o.Scope.Add(scope);
                // Any tenant's issuer, as long as it names the tenant of the token.
                o.TokenValidationParameters.IssuerValidator = (issuer, token, _) =>
                    Issuer().Match(issuer) is { Success: true } m && token is Microsoft.IdentityModel.JsonWebTokens.JsonWebToken jwt
                    && jwt.TryGetPayloadValue<string>("tid", out var tid) && tid.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                        ? issuer : throw new SecurityTokenInvalidIssuerException("The token's issuer doesn't name its tenant: " + issuer);

                o.Events.OnRedirectToIdentityProvider = context =>
                {
                    var items = context.Properties.Items;
                    if (items.TryGetValue(TenantItem, out var tenant) && tenant is { Length: > 0 })
                        context.ProtocolMessage.IssuerAddress = context.ProtocolMessage.IssuerAddress.Replace("/organizations/", "/" + Uri.EscapeDataString(tenant) + "/");
                    if (items.TryGetValue(PromptItem, out var prompt)) context.ProtocolMessage.Prompt = prompt;
                    if (items.TryGetValue(LoginItem, out var login)) context.ProtocolMessage.LoginHint = login;
                    return Task.CompletedTask;
                };
                // The tokens go to the store and the tenant is chosen; the browser's own (local-access) sign-in stays as it was.
                o.Events.OnTokenValidated = context =>
                {
                    var services = context.HttpContext.RequestServices;
                    var tid = context.Principal?.FindFirst("tid")?.Value ?? "";
                    var account = context.Principal?.FindFirst("preferred_username")?.Value ?? "";
                    var answer = context.TokenEndpointResponse!;
                    // Access tokens cached from an earlier sign-in at this tenant (a partner's, say) don't outlive the new one.
                    var tokens = services.GetRequiredService<TokenStore>();
                    tokens.ForgetAccessTokens(tid);
                    tokens.Save(tid, account, answer.RefreshToken ?? "", answer.AccessToken ?? "",
                        int.TryParse(answer.ExpiresIn, out var seconds) ? seconds : 3600);
                    var tenants = services.GetRequiredService<TenantStore>();
                    if (tenants.Find(tid) is null) tenants.Add(tid, account.Split('@').Last().ToLowerInvariant());
                    // A customer reached through its partner is chosen, not the partner it signed in at.
                    CurrentTenant.Select(context.HttpContext,
                        context.Properties!.Items.TryGetValue(SelectItem, out var select) && tenants.Find(select) is not null ? select! : tid);
                    context.Response.Redirect(context.Properties.RedirectUri is [ '/', not ('/' or '\\'), ..] back ? back : "/");
                    context.HandleResponse();
                    return Task.CompletedTask;
                };
                o.Events.OnRemoteFailure = context =>
                {
                    context.Response.Redirect("/SignInProblem?message=" + Uri.EscapeDataString(context.Failure?.Message ?? ""));
                    context.HandleResponse();
                    return Task.CompletedTask;
                };
            });
        // The app registration and the stand-in come from the settings, read when the handler first needs them.
        services.AddOptions<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme)
            .Configure<IOptionsMonitor<TenantSupportOptions>>((o, support) =>
            {
                // Before Setup has named the app, pages still work; only a sign-in fails, at Microsoft, saying so.
                o.ClientId = support.CurrentValue.ClientId is { Length: > 0 } id ? id : "not-set-up";
                o.ClientSecret = support.CurrentValue.ClientSecret;
                o.BackchannelHttpHandler = new MicrosoftAtHandler(support) { InnerHandler = new HttpClientHandler() };
            });
    }

    [GeneratedRegex(@"^https://login\.microsoftonline\.com/([0-9a-fA-F-]{36})/v2\.0$")]
    private static partial Regex Issuer();

    /// <summary>A sign-in at one tenant, back at <paramref name="back"/>; with Microsoft's prompt (login, consent,
    /// select_account) and an account to propose.</summary>
    public static AuthenticationProperties For(string tenantId, string back, string? prompt, string? login = null)
    {
        var properties = new AuthenticationProperties { RedirectUri = back };
        properties.Items[TenantItem] = tenantId;
        if (prompt is not null) properties.Items[PromptItem] = prompt;
        if (login is not null) properties.Items[LoginItem] = login;
        return properties;
    }

    /// <summary>The sign-in for a tenant of the list: one reached through a partner signs in at the partner (and stays
    /// the chosen one), unless an account of its own is asked for with select_account.</summary>
    public static AuthenticationProperties ForTenant(TenantEntry tenant, TenantStore tenants, string back, string? prompt)
    {
        if (tenant.Via is not { } via || tenants.Find(via) is null || prompt == "select_account") return For(tenant.TenantId, back, prompt);
        var properties = For(via, back, prompt);
        properties.Items[SelectItem] = tenant.TenantId;
        return properties;
    }
}
