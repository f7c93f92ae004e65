using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;

namespace TenantSupport365.Pages;

/// <summary>Every change TenantSupport365 made, in order, so the admin can see what went through their account.</summary>
public class AuditModel : PageModel
{
    public IReadOnlyList<string[]> Lines { get; private set; } = [];

    /// <summary>
    /// Caps the page at 500 entries.
    /// </summary>
    public void OnGet() => Lines = AuditLog.Recent(500);
}
