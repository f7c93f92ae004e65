using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace TenantSupport365.Services;

/// <summary>How a browser and a tenant sign in: the local-access cookie for the browser, OpenID Connect with
/// Microsoft for each tenant.</summary>
public static class SignIn
{
    public static void Configure(IServiceCollection services)
    {
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o =>
            {
                o.LoginPath = "/Locked";
                o.Cookie.Name = "ts365.access";
                o.Events.OnValidatePrincipal = context =>
                    context.HttpContext.RequestServices.GetRequiredService<LocalAccess>().ValidateAsync(context);
            });
    }

    public static AuthenticationProperties For(string tenantId, string back, string? prompt, string? login = null)
        => throw new NotImplementedException("issue 4");

    public static AuthenticationProperties ForTenant(TenantEntry tenant, TenantStore tenants, string back, string? prompt)
        => throw new NotImplementedException("issue 4");
}
