namespace TenantSupport365.Services;

/// <summary>The customer this request works on: the one chosen in the browser (cookie ts365.tenant), or one set for
/// this request alone by a background job or a partner page.</summary>
public sealed class CurrentTenant(IHttpContextAccessor http, TenantStore tenants)
{
    public const string CookieName = "ts365.tenant";
    private string? _forThisRequest;

    public string? TenantId => _forThisRequest ?? tenants.Find(http.HttpContext?.Request.Cookies[CookieName])?.TenantId;

    public TenantEntry? Tenant => tenants.Find(TenantId);

    /// <summary>The tenant id, or <see cref="NoTenantSelectedException"/> when none is chosen.</summary>
    public string Require() => TenantId ?? throw new NoTenantSelectedException();

    /// <summary>Makes the tenant the browser's choice, from this request on.</summary>
    public void Select(string tenantId)
    {
        _forThisRequest = tenantId;
        if (http.HttpContext is { } context) Select(context, tenantId);
    }

    public static void Select(HttpContext context, string tenantId)
        => context.Response.Cookies.Append(CookieName, tenantId, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Lax, Secure = context.Request.IsHttps, IsEssential = true,
            Expires = DateTimeOffset.Now.AddYears(1),
        });

    /// <summary>Works on the tenant for this request only, leaving the browser's choice alone.</summary>
    public void UseForThisRequest(string tenantId) => _forThisRequest = tenantId;
}
