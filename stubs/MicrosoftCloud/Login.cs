// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud;

/// <summary>
/// Entra ID's sign-in (<c>/login.microsoftonline.com/{tenant}/...</c>, tenant as id, domain, <c>organizations</c> or
/// <c>common</c>): OpenID discovery, the signing keys, a plain authorize page (pick an account, no password; consent
/// when the app isn't there yet or <c>prompt=consent</c>, only by a Global Administrator) and the token endpoint
/// (authorization code with PKCE, refresh tokens; access tokens per resource with the app's grant as <c>scp</c> and
/// the account's roles as <c>wids</c>; a partner's refresh token works at a customer only through active GDAP).
/// </summary>
public static partial class Login
{
    public const string Prefix = "/login.microsoftonline.com";
    private static readonly string[] Authorities = ["organizations", "common"];

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "/{tenant}/v2.0/.well-known/openid-configuration", Discovery);
        app.MapGet(Prefix + "/{tenant}/discovery/v2.0/keys", (Cloud cloud) => Graph.Ok(cloud.Keys()));
        app.MapMethods(Prefix + "/{tenant}/oauth2/v2.0/authorize", ["GET", "POST"], Authorize);
        app.MapPost(Prefix + "/{tenant}/oauth2/v2.0/token", Token);
    }

    [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.IgnoreCase)]
    private static partial Regex DomainName();

    /// <summary>The error a tenant segment gets that names no tenant here.</summary>
    private static (string Code, string Text) UnknownTenant(string tenant) => Guid.TryParse(tenant, out _) || DomainName().IsMatch(tenant)
        ? ("invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.")
        : ("invalid_tenant", $"AADSTS900023: Specified tenant identifier '{tenant}' is neither a valid DNS name, nor a valid external domain.");

    private static IResult Discovery(HttpContext ctx, string tenant, Cloud cloud)
    {
        var segment = tenant.ToLowerInvariant();
        if (!Authorities.Contains(segment))
        {
            lock (cloud.Gate) segment = cloud.Tenant(tenant)?.Id ?? "";
            if (segment.Length == 0) { var (code, text) = UnknownTenant(tenant); return TokenError(400, code, text); }
        }
        // The browser visits the authorize page, so its address is this stand-in's own; the rest stays at Microsoft's
        // address (https, as the program's OpenID Connect handler requires), which the program's handler sends here.
        var at = $"{ctx.Request.Scheme}://{ctx.Request.Host}{Prefix}/{segment}";
        var microsoft = $"https://login.microsoftonline.com/{segment}";
        // tenant_region_scope is always EU here, whatever the tenant. Entra ID reports the
        // tenant's own region.
        return Graph.Ok(new JsonObject
        {
            ["token_endpoint"] = microsoft + "/oauth2/v2.0/token",
            ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "client_secret_basic"),
            ["jwks_uri"] = microsoft + "/discovery/v2.0/keys",
            ["response_modes_supported"] = new JsonArray("query", "fragment", "form_post"),
            ["subject_types_supported"] = new JsonArray("pairwise"),
            ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
            ["response_types_supported"] = new JsonArray("code", "id_token", "code id_token", "id_token token"),
            ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
            ["issuer"] = $"https://login.microsoftonline.com/{(Authorities.Contains(segment) ? "{tenantid}" : segment)}/v2.0",
            ["request_uri_parameter_supported"] = false,
            ["userinfo_endpoint"] = "https://graph.microsoft.com/oidc/userinfo",
            ["authorization_endpoint"] = at + "/oauth2/v2.0/authorize",
            ["end_session_endpoint"] = microsoft + "/oauth2/v2.0/logout",
            ["claims_supported"] = new JsonArray("sub", "iss", "aud", "exp", "iat", "nonce", "preferred_username", "name", "tid", "ver", "oid"),
            ["tenant_region_scope"] = "EU",
            ["cloud_instance_name"] = "microsoftonline.com",
            ["msgraph_host"] = "graph.microsoft.com",
        });
    }

    // ---- authorize ----

    private static async Task<IResult> Authorize(HttpContext ctx, string tenant, Cloud cloud)
    {
        var q = ctx.Request.Query;
        var form = HttpMethods.IsPost(ctx.Request.Method) && ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        string P(string name) => q[name].ToString();
        lock (cloud.Gate)
        {
            var app = cloud.State.App;
            if (P("client_id") != app.ClientId)
                return Page("Sign in", Problem($"AADSTS700016: Application with identifier '{P("client_id")}' was not found in the directory."), 400);
            // Any absolute http or https address passes here. Entra ID accepts only the redirect
            // URIs registered for the app, and answers any other address with AADSTS50011.
            if (!Uri.TryCreate(P("redirect_uri"), UriKind.Absolute, out var back) || back.Scheme is not ("http" or "https"))
                return Page("Sign in", Problem("AADSTS50011: The redirect URI specified in the request does not match the redirect URIs configured for the application."), 400);
            var target = Authorities.Contains(tenant.ToLowerInvariant()) ? null : cloud.Tenant(tenant);
            if (target is null && !Authorities.Contains(tenant.ToLowerInvariant()))
                return Page("Sign in", Problem(UnknownTenant(tenant).Text), 400);
            if (!P("response_type").Split(' ').Contains("code"))
                return Back(ctx, new() { ["error"] = "unsupported_response_type", ["error_description"] = $"AADSTS700054: response_type '{P("response_type")}' is not enabled for the application." });

            var accounts = (target is null ? cloud.State.Tenants : [target])
                .SelectMany(t => t.Users.Where(u => u.UserType == "Member").Select(u => (Tenant: t, User: u))).ToList();
            if (form is null) return Accounts(app, target, accounts, P("login_hint"), null);

            // The account is chosen by its sign-in name alone. Entra ID asks here for the password
            // and any further sign-in methods the account needs.
            var chosen = accounts.FirstOrDefault(a => a.User.UserPrincipalName.Equals(form["account"].ToString(), StringComparison.OrdinalIgnoreCase));
            if (chosen.User is null) return Accounts(app, target, accounts, P("login_hint"), "AADSTS50034: We couldn't find an account with that username.");
            if (!chosen.User.AccountEnabled) return Accounts(app, target, accounts, P("login_hint"), "AADSTS50057: The user account is disabled.");
            var (home, user) = chosen;

            var resource = ResourceOf(P("scope"));
            var resourceApp = Cloud.ResourceAppOf(home, resource) ?? Cloud.GraphAppId;
            var needsConsent = home.AppServicePrincipalId is null || home.Grant(resourceApp) is null || P("prompt") == "consent";
            var answer = form["consent"].ToString();
            // Only Global Administrator counts as an admin for consent here. Entra ID also lets
            // some other admin roles grant consent for the whole organization, and its tenant
            // settings can let users consent to some permissions themselves.
            var admin = home.RolesOf(user.Id).Contains(Cloud.GlobalAdministrator);
            if (needsConsent && (answer != "yes" || !admin))
            {
                if (answer == "no")
                    return Back(ctx, new() { ["error"] = "access_denied", ["error_description"] = "AADSTS65004: User declined to consent to access the app." });
                if (answer == "admin")
                    return Back(ctx, new() { ["error"] = "access_denied", ["error_description"] = $"AADSTS90094: The grant requires admin permission. {app.DisplayName} needs permission to access resources in {home.Name} that only an admin can grant." });
                return ConsentPage(app, home, user, admin);
            }
            if (needsConsent) Consent(cloud, home);

            var code = Cloud.Random();
            cloud.Codes[code] = new AuthCode(home.Id, user.Id, P("redirect_uri"), P("scope"), q["nonce"].FirstOrDefault(),
                q["code_challenge"].FirstOrDefault(), q["code_challenge_method"].FirstOrDefault(), DateTimeOffset.UtcNow.AddMinutes(10));
            return Back(ctx, new() { ["code"] = code, ["session_state"] = Cloud.StableId(user.Id + "/session") });
        }
    }

    /// <summary>An admin's consent: the app's service principal appears and each resource's grant gets every permission the app asks.</summary>
    public static void Consent(Cloud cloud, Tenant t)
    {
        t.AppServicePrincipalId ??= Guid.NewGuid().ToString();
        foreach (var (resourceApp, scopes) in cloud.State.App.Asks)
        {
            var grant = t.Grant(resourceApp);
            if (grant is null) t.Grants.Add(grant = new Grant { Id = Cloud.Random(24), ResourceAppId = resourceApp });
            grant.Scope = string.Join(' ', grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Union(scopes, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>The resource of a scope list: the address before <c>/.default</c> (or before a scope name); Graph when none is named.</summary>
    public static string ResourceOf(string scope) =>
        scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.Contains("://")) is { } full
            ? full[..full.LastIndexOf('/')] : Cloud.GraphResource;

    /// <summary>Back to the app's redirect address with the answer and the state: posted by a form for response_mode=form_post, else in the query.</summary>
    private static IResult Back(HttpContext ctx, Dictionary<string, string> answer)
    {
        var q = ctx.Request.Query;
        if (q.ContainsKey("state")) answer["state"] = q["state"].ToString();
        var redirect = q["redirect_uri"].ToString();
        if (q["response_mode"] == "form_post")
            return Html("Working…", $"<form method=\"post\" action=\"{E(redirect)}\">" +
                string.Concat(answer.Select(a => $"<input type=\"hidden\" name=\"{E(a.Key)}\" value=\"{E(a.Value)}\">")) +
                "<noscript><button type=\"submit\">Continue</button></noscript></form><script>document.forms[0].submit()</script>");
        var query = string.Join('&', answer.Select(a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value)));
        return Results.Redirect(redirect + (q["response_mode"] == "fragment" ? "#" : redirect.Contains('?') ? "&" : "?") + query);
    }

    private static IResult Accounts(AppRegistration app, Tenant? target, List<(Tenant Tenant, User User)> accounts, string hint, string? error)
    {
        var list = new StringBuilder();
        foreach (var group in accounts.GroupBy(a => a.Tenant))
        {
            if (target is null) list.Append($"<h2>{E(group.Key.Name)}</h2>");
            foreach (var (_, u) in group.OrderBy(a => a.User.DisplayName))
                list.Append($"<label class=\"account\"><input type=\"radio\" name=\"account\" value=\"{E(u.UserPrincipalName)}\"" +
                            (u.UserPrincipalName.Equals(hint, StringComparison.OrdinalIgnoreCase) ? " checked" : "") +
                            $"> <b>{E(u.DisplayName)}</b> <span>{E(u.UserPrincipalName)}</span></label>");
        }
        return Page("Pick an account",
            $"<p>to continue to <b>{E(app.DisplayName)}</b>{(target is null ? "" : " at " + E(target.Name))}</p>" + (error is null ? "" : Problem(error)) +
            $"<form method=\"post\">{list}<button type=\"submit\">Sign in</button></form>");
    }

    private static IResult ConsentPage(AppRegistration app, Tenant t, User u, bool admin)
    {
        if (!admin)
            return Page("Need admin approval",
                $"<p><b>{E(app.DisplayName)}</b> needs permission to access resources in {E(t.Name)} that only an admin can grant. " +
                $"Ask a Global Administrator of {E(t.Name)} to sign in and approve it.</p><p>{E(u.UserPrincipalName)}</p>" +
                $"<form method=\"post\"><input type=\"hidden\" name=\"account\" value=\"{E(u.UserPrincipalName)}\"><button name=\"consent\" value=\"admin\">Back to the app</button></form>");
        var asked = string.Concat(app.Asks.Select(a => $"<li><b>{E(Cloud.ResourceApps.GetValueOrDefault(a.Key) ?? a.Key)}</b>: {E(string.Join(", ", a.Value))}</li>"));
        return Page("Permissions requested",
            $"<p><b>{E(app.DisplayName)}</b> asks for these permissions at {E(t.Name)}, signed in as {E(u.UserPrincipalName)}:</p><ul>{asked}</ul>" +
            $"<form method=\"post\"><input type=\"hidden\" name=\"account\" value=\"{E(u.UserPrincipalName)}\">" +
            "<p><label><input type=\"checkbox\" checked disabled> Consent on behalf of your organization</label></p>" +
            "<button name=\"consent\" value=\"yes\">Accept</button> <button name=\"consent\" value=\"no\" class=\"secondary\">Cancel</button></form>");
    }

    private static string Problem(string text) => $"<p class=\"error\">{E(text)}</p>";

    private static IResult Page(string title, string body, int status = 200) =>
        Html(title, $"<main><div class=\"brand\">Microsoft (stand-in)</div><h1>{E(title)}</h1>{body}</main>", status);

    private static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>{E(title)}</title><style>" +
        "body{font-family:sans-serif;background:#f2f2f2}main{max-width:28rem;margin:3rem auto;background:#fff;padding:2rem;box-shadow:0 2px 6px #0003}" +
        ".brand{color:#737373}.account{display:block;padding:.5rem;border-bottom:1px solid #eee}.account span{color:#666}" +
        ".error{color:#a80000}button{margin-top:1rem;background:#0067b8;color:#fff;border:0;padding:.5rem 1.5rem}button.secondary{background:#ccc;color:#000}" +
        $"</style></head><body>{body}</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    // ---- token ----

    private static async Task<IResult> Token(HttpContext ctx, string tenant, Cloud cloud)
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        string F(string name) => form?[name].ToString() ?? "";
        var (clientId, secret) = (F("client_id"), F("client_secret"));
        if (ctx.Request.Headers.Authorization.ToString() is { } basic && basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..].Trim())).Split(':', 2);
            (clientId, secret) = (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
        }
        lock (cloud.Gate)
        {
            var app = cloud.State.App;
            if (clientId != app.ClientId)
                return TokenError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory.");
            if (secret != app.ClientSecret)
                return TokenError(401, "invalid_client", $"AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{clientId}'.");

            var scope = F("scope");
            string? nonce = null;
            (Tenant Tenant, User User)? account;
            switch (F("grant_type"))
            {
                case "authorization_code":
                    if (!cloud.Codes.Remove(F("code"), out var code) || code.Expires < DateTimeOffset.UtcNow)
                        return TokenError(400, "invalid_grant", "AADSTS70008: The provided authorization code or refresh token has expired due to inactivity. Send a new interactive authorization request for this user and resource.");
                    if (code.RedirectUri != F("redirect_uri"))
                        return TokenError(400, "invalid_grant", $"AADSTS500112: The reply address '{F("redirect_uri")}' does not match the reply address '{code.RedirectUri}' provided when requesting Authorization code.");
                    if (code.Challenge is not null && code.Challenge != (code.ChallengeMethod == "S256"
                            ? Cloud.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier")))) : F("code_verifier")))
                        return TokenError(400, "invalid_grant", "AADSTS501481: The Code_Verifier does not match the code_challenge supplied in the authorization request.");
                    account = cloud.FindUser(code.UserId);
                    nonce = code.Nonce;
                    if (scope.Length == 0) scope = code.Scope;
                    break;
                case "refresh_token":
                    // A refresh token stays usable here until the user's sessions are revoked or
                    // the account is disabled. Entra ID also lets refresh tokens expire, for most
                    // after 90 days.
                    if (!cloud.RefreshTokens.TryGetValue(F("refresh_token"), out var refresh))
                        return TokenError(400, "invalid_grant", "AADSTS9002313: Invalid request. Request is malformed or invalid.");
                    account = cloud.FindUser(refresh.UserId);
                    if (account is null || refresh.Issued < account.Value.User.SessionsValidFrom)
                        return TokenError(400, "invalid_grant", "AADSTS50173: The provided grant has expired due to it being revoked, a fresh auth token is needed. The user might have changed or reset their password.");
                    if (!account.Value.User.AccountEnabled)
                        return TokenError(400, "invalid_grant", "AADSTS50057: The user account is disabled.");
                    break;
                default:
                    return TokenError(400, "unsupported_grant_type", $"AADSTS70003: The app requested an unsupported grant type '{F("grant_type")}'.");
            }
            if (account is not { } signedIn)
                return TokenError(400, "invalid_grant", "AADSTS50034: The user account does not exist in the directory.");
            var target = Authorities.Contains(tenant.ToLowerInvariant()) ? signedIn.Tenant : cloud.Tenant(tenant);
            if (target is null) { var (error, text) = UnknownTenant(tenant); return TokenError(400, error, text); }
            return Issue(cloud, signedIn.Tenant, signedIn.User, target, scope, nonce);
        }
    }

    /// <summary>The tokens for one resource at <paramref name="target"/>, for an account of <paramref name="home"/>; the refusals Microsoft gives otherwise.</summary>
    private static IResult Issue(Cloud cloud, Tenant home, User user, Tenant target, string scope, string? nonce)
    {
        var app = cloud.State.App;
        var scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var resource = ResourceOf(scope);
        var resourceApp = Cloud.ResourceAppOf(target, resource);
        if (resourceApp is null)
            return TokenError(400, "invalid_resource", $"AADSTS500011: The resource principal named {resource} was not found in the tenant named {target.Name}. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You might have sent your authentication request to the wrong tenant.");

        List<string> wids;
        if (target == home) wids = [.. home.RolesOf(user.Id), user.UserType == "Guest" ? Cloud.GuestUser : Cloud.MemberUser];
        else
        {
            if (target.BlocksPartnerSignIn)
                return TokenError(400, "invalid_grant", "AADSTS53003: Access has been blocked by Conditional Access policies. The access policy does not allow token issuance.");
            // A partner's account at a customer: the roles of the active GDAP assignments that cover a group it is in.
            var groups = home.GroupsOf(user.Id).Select(g => g.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            wids = cloud.State.Relationships
                .Where(r => r.PartnerTenantId == home.Id && r.CustomerTenantId == target.Id && r.Status == "active" && (r.EndDate is null || r.EndDate > DateTimeOffset.UtcNow))
                .SelectMany(r => r.Assignments.Where(a => a.Status == "active" && groups.Contains(a.GroupId)).SelectMany(a => a.Roles.Intersect(r.Roles)))
                .Distinct().ToList();
            if (wids.Count == 0)
                return TokenError(400, "invalid_grant", $"AADSTS50020: User account '{user.UserPrincipalName}' from identity provider 'https://sts.windows.net/{home.Id}/' does not exist in tenant '{target.Name}' and cannot access the application '{app.ClientId}'({app.DisplayName}) in that tenant. The account needs to be added as an external user in the tenant first.");
        }
        var grant = target.AppServicePrincipalId is null ? null : target.Grant(resourceApp);
        if (grant is null)
            return TokenError(400, "invalid_grant", $"AADSTS65001: The user or administrator has not consented to use the application with ID '{app.ClientId}' named '{app.DisplayName}'. Send an interactive authorization request for this user and resource.");

        // Access tokens live exactly one hour here. Entra ID by default gives each access token a
        // lifetime chosen between 60 and 90 minutes.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var audience = resourceApp == Cloud.SharePointAppId ? "https://" + new Uri(resource).Host : resource.TrimEnd('/');
        var access = new JsonObject
        {
            ["aud"] = audience, ["iss"] = $"https://sts.windows.net/{target.Id}/", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            ["appid"] = app.ClientId, ["app_displayname"] = app.DisplayName, ["tid"] = target.Id, ["oid"] = user.Id,
            ["sub"] = Cloud.StableId(user.Id + "/" + audience), ["upn"] = user.UserPrincipalName, ["unique_name"] = user.UserPrincipalName,
            ["name"] = user.DisplayName, ["scp"] = grant.Scope,
            ["wids"] = new JsonArray(wids.Select(w => (JsonNode)w).ToArray()), ["ver"] = "1.0",
        };
        if (target != home) access["idp"] = $"https://sts.windows.net/{home.Id}/";
        var token = cloud.Sign(access);
        var answer = new JsonObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = string.Join(' ', grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => audience + "/" + s)),
            ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token,
        };
        if (scopes.Contains("offline_access"))
        {
            var refresh = Cloud.Random(48);
            cloud.RefreshTokens[refresh] = new RefreshGrant(user.Id, DateTimeOffset.UtcNow);
            answer["refresh_token"] = refresh;
        }
        if (scopes.Contains("openid"))
            answer["id_token"] = cloud.Sign(new JsonObject
            {
                ["aud"] = app.ClientId, ["iss"] = $"https://login.microsoftonline.com/{target.Id}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
                ["name"] = user.DisplayName, ["nonce"] = nonce, ["oid"] = user.Id, ["preferred_username"] = user.UserPrincipalName,
                ["sub"] = Cloud.StableId(user.Id + "/" + app.ClientId), ["tid"] = target.Id, ["ver"] = "2.0",
                ["at_hash"] = Cloud.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(token))[..16]),
            });
        return Graph.Ok(answer);
    }

    /// <summary>An error of the login endpoints, as Entra ID writes it.</summary>
    public static IResult TokenError(int status, string error, string description) => Graph.Ok(new JsonObject
    {
        ["error"] = error, ["error_description"] = description,
        ["error_codes"] = new JsonArray(int.TryParse(Regex.Match(description, @"AADSTS(\d+)").Groups[1].Value, out var n) ? n : 0),
        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"), ["trace_id"] = Guid.NewGuid().ToString(), ["correlation_id"] = Guid.NewGuid().ToString(),
    }, status);
}
