/*
 * Serves a page whose GET handler loads nothing, so the page renders as written.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Solutions;

public class IndexModel : PageModel
{
    public void OnGet() { }
}
