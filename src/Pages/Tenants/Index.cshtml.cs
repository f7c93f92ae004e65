using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Tenants;

public class IndexModel(TenantStore tenants,
                        TenantLookup lookup,
                        CurrentTenant current,
                        TokenStore tokens,
                        DirectoryService directory,
                        PermissionRepair repair,
                        GdapRequests requests,
                        GdapWatcher watcher,
                        ILogger<IndexModel> log) : AppPageModel
{
    public IReadOnlyList<TenantEntry> List { get; private set; } = Array.Empty<TenantEntry>();

    public string? ActiveId { get; private set; }
    public string? Domain { get; private set; }
    public TenantLookupResult? Found { get; private set; }
    public bool AlreadyAdded { get; private set; }
    public bool NoTenant { get; private set; }

    // Where a company stands: ready once signed in in its own tenant; a
    // company imported through a partner first needs GDAP access, then
    // preparing; otherwise a partner sign-in when one is remembered, or
    // a sign-in still to do.
    public string StatusOf(TenantEntry t)
    {
        // Order matters: an own admin sign-in wins over everything, so a prepared customer that
        // also has a pending GDAP state still counts as ready.
        if (tokens.HasOwnAdmin(t.TenantId)) { return "ready"; }
        if (t.Via != null && t.GdapState != null) { return "gdap"; }
        if (t.Via != null && t.PreparedOn == null) { return "prepare"; }
        return tokens.Has(t.TenantId) ? "partner" : "signin";
    }

    // The imported customers you haven't prepared yet, grouped by the
    // partner company they came in through, so the overview can lead you
    // through it step by step.
    public List<(TenantEntry partner, int count)> Unprepared =>
        List.Where(t => !t.Hidden && StatusOf(t) == "prepare")
            .GroupBy(t => t.Via!)
            .Select(g => (partner: tenants.Find(g.Key), count: g.Count()))
            .Where(g => g.partner != null)
            .Select(g => (partner: g.partner!, count: g.count))
            .ToList();

    // Partner companies behind imported customers for which the watcher
    // reports expiring access, with how many.
    public List<(TenantEntry? partner, int more)> Expiring =>
        List.Where(t => t.Via != null).Select(t => t.Via).Distinct()
            .Select(id => (partner: tenants.Find(id), more: watcher.Expiring(id)))
            .Where(p => p.partner != null && p.more > 0)
            .Select(p => (partner: p.partner!, more: p.more))
            .ToList();

    // Partner companies used for the import but without GDAP access to
    // some of those customers yet.
    public List<(TenantEntry partner, int count)> WithoutGdap =>
        List.Where(t => !t.Hidden && StatusOf(t) == "gdap")
            .GroupBy(t => t.Via!)
            .Select(g => (partner: tenants.Find(g.Key), count: g.Count()))
            .Where(g => g.partner != null)
            .Select(g => (partner: g.partner!, count: g.count))
            .ToList();

    // The partner company behind a list row, when the row came in
    // through one.
    public string? PartnerName(TenantEntry t) =>
        t.Via == null ? null : tenants.Find(t.Via)?.Label;

    public bool ShowHidden { get; private set; }
    public int HiddenCount { get; private set; }

    public void OnGet(bool hidden = false)
    {
        ShowHidden = hidden;
        Load();
    }

    private void Load()
    {
        var all = tenants.AllWithHidden();
        HiddenCount = all.Count(t => t.Hidden);
        // HiddenCount is taken from the full list before filtering, so the "show hidden" link can
        // show a count while those rows are off screen.
        List = ShowHidden ? all : all.Where(t => !t.Hidden).ToList();
        ActiveId = current.TenantId;
    }

    // Hides a company from the list without touching its remembered
    // sign-in or anything else: the customer isn't removed, it just gets
    // out of the way until you want it back.
    public IActionResult OnPostHide(string tenantId, string? returnUrl) => SetHidden(tenantId, true, returnUrl);

    public IActionResult OnPostShow(string tenantId, string? returnUrl) => SetHidden(tenantId, false, returnUrl);

    private IActionResult SetHidden(string tenantId, bool hidden, string? returnUrl)
    {
        var entry = tenants.Find(tenantId);
        if (entry != null)
        {
            tenants.Update(entry.TenantId, t => t.Hidden = hidden);
            Flash = hidden
                ? Tr.T("{0} is hidden. You can show it again with \"Show hidden customers\" at the bottom of the list.", entry.Label)
                : Tr.T("{0} is in the list again.", entry.Label);
        }
        // On success the redirect keeps the hidden list showing after showing a row again, so the
        // user can keep showing others; after hiding it returns to the plain list. Only local URLs
        // are followed, so the form cannot send the browser off-site.
        return returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl)
            ? Redirect(returnUrl)
            : RedirectToPage(new { hidden = !hidden ? (bool?)true : null });
    }

    // Looks up the tenant behind a domain. No answer means no Microsoft
    // directory for that domain, which is not an error: there's simply
    // nothing to sign in to.
    public async Task<IActionResult> OnPostLookupAsync(string domain)
    {
        // A null domain becomes empty so Normalize always gets a string; an unusable value
        // surfaces as ArgumentException below.
        Domain = domain;
        try
        {
            Domain = TenantLookup.Normalize(domain ?? "");
            Found = await lookup.FindAsync(Domain);
            // A null result from the lookup is the normal "no directory" case, not an error.
            NoTenant = Found == null;
            AlreadyAdded = Found != null && tenants.Find(Found.TenantId) != null;
        }
        catch (ArgumentException)
        {
            Error = Tr.T("\"{0}\" doesn't look like a domain name. Type the part after the @ in an e-mail address, for example contoso.nl.", domain);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts get this message; any other exception is left to
            // propagate.
            Error = Tr.T("Microsoft could not be reached. Check the internet connection and try again.");
        }
        // The list is reloaded in every branch because this handler renders the page instead of
        // redirecting.
        Load();
        return Page();
    }

    // Saves the company and goes straight to its sign-in, where you
    // choose the account to use.
    public IActionResult OnPostAdd(string tenantId, string domain)
    {
        // A tenant id that isn't a GUID is dropped silently and never reaches the store or the
        // sign-in URL.
        if (!Guid.TryParse(tenantId, out var guid))
        {
            return RedirectToPage();
        }

        // The tenant id is stored in the Guid's lowercase hyphenated form, so one tenant typed in
        // different casing maps to a single entry.
        tenants.Add(guid.ToString(), TenantLookup.Normalize(domain));
        return Redirect($"/signin/{guid}?prompt=select_account&returnUrl=%2F");
    }

    // Clicking a company makes it the current tenant, so "which customer
    // am I working on" is decided in one place. A company that came in
    // through a partner and still lacks GDAP access goes to the GDAP page
    // instead. Everything else goes back to the local page it was opened
    // from, or to the start page when that was this list.
    public IActionResult OnPostSelect(string tenantId, string? returnUrl)
    {
        var entry = tenants.Find(tenantId);
        if (entry == null)
        {
            return RedirectToPage();
        }

        // GDAP is checked before the company is made current, so a company without access never
        // becomes the tenant the rest of the console works on.
        if (entry.Via != null && entry.GdapState != null)
        {
            return Redirect("/Tenants/Gdap?partnerId=" + Uri.EscapeDataString(entry.Via));
        }

        current.Select(entry.TenantId);
        // Targets under /Tenants fall back to the start page, so picking a company never lands
        // back on this list or the GDAP page; the prefix check ignores case because page routes
        // do.
        string target = returnUrl is { Length: > 0 } && Url.IsLocalUrl(returnUrl)
                        && !returnUrl.StartsWith("/Tenants", StringComparison.OrdinalIgnoreCase)
            ? returnUrl
            : "/";
        return Redirect(target);
    }

    // Fetches the delegated customers behind your own business-partner
    // sign-in and adds them. Where no GDAP access exists yet, that stays
    // visible on the page rather than being silently left out.
    public async Task<IActionResult> OnPostImportAsync()
    {
        var partner = current.Tenant;
        if (partner == null)
        {
            FlashError = Tr.T("Choose your own company at the top right first (the tenant you use for Partner Center), then click Import again.");
            return RedirectToPage();
        }

        log.LogInformation("GDAP import from {Partner}", partner.Label);

        try
        {
            // Checks first whether the permission to read GDAP relationships
            // is missing: if it hasn't been approved yet, asks for approval
            // again; otherwise repairs it before importing.
            var (missing, consented) = await repair.CheckAsync();
            // Only the missing GDAP read permission stops the import; other missing permissions
            // are left to the directory call to fail on.
            if (missing.Contains("DelegatedAdminRelationship.Read.All"))
            {
                // When consent was not yet asked for, the user is sent to the consent prompt and
                // the import is not attempted; the flash asks them to press Import again
                // afterwards.
                if (!consented)
                {
                    Flash = Tr.T("Approve once more, then click Import Partner Center customers again.");
                    return Redirect($"/signin/{partner.TenantId}?prompt=consent&returnUrl=%2FTenants");
                }
                await repair.RepairAsync();
            }

            // Runs under the current tenant's sign-in, which is why the partner company must be
            // the one selected.
            var customers = await directory.GdapCustomersAsync();
            var (added, withoutGdap) = await requests.ImportAsync(partner, customers);
            log.LogInformation("GDAP import from {Partner}: {Count} with GDAP, {Added} added, {Without} without GDAP",
                partner.Label, customers.Count, added, withoutGdap);

            Flash = Tr.T("{0} customers added from Partner Center. They use your sign-in for {1}.", added, partner.Label)
                  + (withoutGdap > 0 ? " " + Tr.T("{0} of your Partner Center customers don't have GDAP access yet: click \"Arrange GDAP\".", withoutGdap) : "");
        }
        catch (MicrosoftApiException ex)
        {
            log.LogWarning("GDAP import from {Partner} refused: {Error}", partner.Label, ex.Message);
            FlashError = Tr.T("Partner Center customers could not be read from {0}: {1}", partner.Label, ex.Message)
                       + " " + Tr.T("Is {0} the company you use for Partner Center? If not, choose that one at the top right first.", partner.Label);
        }
        return RedirectToPage();
    }

    // Removes the remembered sign-in but keeps the company in the list,
    // so the next time you work on it Microsoft asks you to sign in again.
    public IActionResult OnPostForget(string tenantId)
    {
        var entry = tenants.Find(tenantId);
        if (entry == null)
        {
            return RedirectToPage();
        }

        tokens.Forget(entry.TenantId);
        Flash = Tr.T("The sign-in for {0} is forgotten. The next time you work on it, Microsoft asks you to sign in.", entry.Label);
        return RedirectToPage();
    }

    public IActionResult OnPostForgetAll()
    {
        tokens.ForgetAll();
        Flash = Tr.T("All remembered sign-ins are forgotten.");
        return RedirectToPage();
    }

    // Removes the customer from the list entirely (the forget above only
    // drops the sign-in), and forgets its sign-in too. Nothing changes for
    // the customer itself.
    public IActionResult OnPostRemove(string tenantId)
    {
        var entry = tenants.Find(tenantId);
        if (entry == null)
        {
            return RedirectToPage();
        }

        // The sign-in is forgotten before the entry is removed, while its tenant id is still known
        // from the looked-up entry.
        tokens.Forget(entry.TenantId);
        tenants.Remove(entry.TenantId);
        Flash = Tr.T("{0} was removed from your list. Nothing changed for the customer itself.", entry.Label);
        return RedirectToPage();
    }
}
