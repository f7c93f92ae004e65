using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages;

/// <summary>Adds whichever TenantSupport365 permission is missing on the tenant this engineer is working on, then sends
/// them back to the page they were on with one line saying how it went.</summary>
public class FixModel(PermissionRepair repair, CurrentTenant current) : AppPageModel
{
    /// <summary>Nothing happens without POST: a stray GET (browser restore, crawler) must not re-run the grant.</summary>
    public IActionResult OnGet() => Redirect("/");

    public async Task<IActionResult> OnPostAsync(string? returnUrl)
    {
        // Only local URLs are followed back; anything else, or empty, returns to the home page.
        var back = returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl) ? returnUrl : "/";
        var tenantId = current.Require();

        // The missing list is taken before repair, so "already in order" needs both nothing
        // touched and nothing missing.
        var (missing, consented) = await repair.CheckAsync();
        // Without consent the repair cannot run: the sign-in asks for it again.
        if (!consented)
            return Redirect($"/signin/{tenantId}?prompt=consent&returnUrl={Uri.EscapeDataString(back)}");

        try
        {
            var touched = await repair.RepairAsync();
            if (touched.Count == 0 && missing.Count == 0)
            { Flash = T("Everything was already in order at {0}.", current.Tenant?.Label ?? ""); return Redirect(back); }

            // The grant can take a moment to show up: check again for up to half a minute before sending the engineer back.
            var caughtUp = false;
            // Ten tries three seconds apart: 10 × 3 s = 30 s at most, and the delay comes before
            // each check.
            for (var attempt = 0; attempt < 10 && !caughtUp; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                caughtUp = (await repair.CheckAsync()).Missing.Count == 0;
            }
            // Either way the engineer is sent back; a slow catch-up only changes the wording.
            if (caughtUp)
                Flash = T("Fixed: TenantSupport365 updated its permissions at {0}.", current.Tenant?.Label ?? "");
            else
                Flash = T("The permission is added at {0}. Microsoft needs a few more minutes before it works everywhere; try again shortly.", current.Tenant?.Label ?? "");
        }
        catch (MicrosoftApiException ex)
        { FlashError = T("TenantSupport365 could not update its permissions at {0}. Your account needs to be Global Administrator there.", current.Tenant?.Label ?? "") + " (" + ex.Message + ")"; }
        // Success and failure both return to the same safe link.
        return Redirect(back);
    }
}
