using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.Tenants;

/// <summary>Signing a customer in with an admin account of its own: its global admins offered one click each.</summary>
public class AdminModel(TenantStore tenants, TokenStore tokens, CurrentTenant current, DirectoryService directory) : AppPageModel
{
    public TenantEntry Customer { get; private set; } = null!;
    /// <summary>Where the sign-in returns to.</summary>
    public string Back { get; private set; } = "/";
    /// <summary>The customer's own admin account TenantSupport365 already signs in with, if any.</summary>
    public string? OwnAccount { get; private set; }
    public List<(string Name, string Upn)> Admins { get; private set; } = [];
    /// <summary>The admins could be read (through whatever sign-in the customer has now).</summary>
    public bool Looked { get; private set; }

    public async Task<IActionResult> OnGetAsync(string id, string? returnUrl)
    {
        if (tenants.Find(id) is not { } customer) return RedirectToPage("Index");
        Customer = customer;
        Back = returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl) ? returnUrl : "/";
        OwnAccount = tokens.HasOwnAdmin(customer.TenantId) ? tokens.AccountFor(customer.TenantId) : null;
        // Without any sign-in there is nothing to ask Microsoft with; the page then offers the plain sign-in.
        if (tokens.Has(customer.TenantId))
        {
            current.UseForThisRequest(customer.TenantId);
            try { Admins = await directory.GlobalAdminsAsync(); Looked = true; }
            catch (Exception ex) when (ex is MicrosoftApiException or SignInRequiredException) { }
        }
        return Page();
    }
}
