using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// Which administrator rights each customer has given the partner, how long each one is for, and the way to ask
/// for it again for a customer whose right has run out.
/// </summary>
public class TermsModel(TenantStore tenants, CurrentTenant current, GdapRequests requests, GdapJobs jobs) : AppPageModel
{
    public TenantEntry? Partner { get; private set; }
    public List<GdapRequests.Term> Terms { get; private set; } = [];
    public string? LookupError { get; private set; }
    public GroupRoleJob? Job { get; private set; }

    /// <summary>
    /// The &amp;&amp; binds tighter than ||: a term is offered for renewal when it does not extend,
    /// and its customer is either unknown or has no pending renewal and is not hidden.
    /// </summary>
    public List<GdapRequests.Term> ToRenew => Terms.Where(t => !t.Extends && !Renewed(t) &&
        (tenants.Find(t.CustomerId) is not { } known || known.GdapRenewalId is null && !known.Hidden)).ToList();

    /// <summary>The customer's access goes on through another term that extends itself.</summary>
    public bool Renewed(GdapRequests.Term term) => Terms.Any(o => o.CustomerId == term.CustomerId && o.Extends);

    public TenantEntry? Customer(GdapRequests.Term term) => tenants.Find(term.CustomerId);

    /// <summary>Shows the partner's terms, with the given renewal run or the one still running for this partner, so
    /// its result still shows after leaving and coming back.</summary>
    public async Task<IActionResult> OnGetAsync(string? partnerId, string? job)
    {
        Partner = tenants.Find(partnerId) ?? tenants.HomePartner();
        if (Partner is null) return RedirectToPage("Index");
        // A job id given in the link wins; otherwise only a running "renew" job is shown, so a run
        // of another kind started for this partner is not shown here.
        var running = jobs.Find(job, Partner.TenantId) ?? (jobs.Running(Partner.TenantId) is { Kind: "renew" } r ? r : null);
        Job = running;
        current.UseForThisRequest(Partner.TenantId);
        try
        {
            var relationships = await requests.RelationshipsAsync();
            // Hidden companies are left out; customers the store does not know are kept.
            Terms = GdapRequests.Terms(relationships).Where(t => tenants.Find(t.CustomerId) is not { Hidden: true }).ToList();
        }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
        {
            LookupError = e.Message;
        }
        return Page();
    }

    /// <summary>The form at the end of each row: ask for the rights again for that one customer, as a background
    /// run the page follows.</summary>
    public IActionResult OnPostRenew(string? partnerId, string tenantId)
    {
        var partner = tenants.Find(partnerId);
        if (partner is null) return RedirectToPage("Index");
        // The work runs after this request has ended, so its services come from the provider the
        // run hands in and not from the page.
        var job = jobs.Start(partner.TenantId, 1, "renew", async (services, job) =>
        {
            var work = services.GetRequiredService<GdapRequests>();
            await work.EnsureWriteAsync();
            var relationships = await work.RelationshipsAsync();
            var roles = GdapRequests.RolesToAsk(relationships);
            // A null tenantId means every customer of the partner is renewed.
            var terms = GdapRequests.Terms(relationships);
            foreach (var customer in terms
                         .Where(t => !t.Extends && !terms.Any(o => o.CustomerId == t.CustomerId && o.Extends)
                                     && (tenantId is null || t.CustomerId.Equals(tenantId, StringComparison.OrdinalIgnoreCase)))
                         .Select(t => tenants.Find(t.CustomerId)).OfType<TenantEntry>()
                         // A company hidden before this ran: skipped, the same filter the button uses, for the
                         // same reason.
                         .Where(c => !c.Hidden && c.GdapRenewalId is null).DistinctBy(c => c.TenantId).ToList())
            {
                // A stop takes effect only between customers; a request already sent still
                // finishes.
                if (job.StopRequested) { job.Stopped = true; break; }
                job.Current = customer.Label;
                try
                {
                    // A failure for one customer is recorded and the loop moves on to the next.
                    var renewalId = await work.RequestAsync(customer, relationships, roles, true);
                    job.Add(customer.Label, GroupRoleJob.Outcome.Given, Tr.T("Waits for the customer's approval."),
                            GdapRequests.ApprovalLink(renewalId));
                }
                catch (MicrosoftApiException e) { job.Add(customer.Label, GroupRoleJob.Outcome.Failed, e.Message, null); }
            }
            // Clearing the name tells the progress display that no customer is being worked on.
            job.Current = "";
        });
        return Back(partner.TenantId, job.Id, tenantId);
    }

    /// <summary>Opens the approval link of a customer's pending request in a private window, signed in as the given
    /// account when it looks like a sign-in name, and remembers that account for the customer. A customer without a
    /// pending request only goes back to the list.</summary>
    public IActionResult OnPostApprove(string partnerId, string tenantId, string? account)
    {
        var customer = tenants.Find(tenantId);
        var renewalId = customer?.GdapRenewalId;
        // Only a customer of the posting partner with a pending renewal is acted on; a non-null
        // renewalId also proves the customer was found.
        if (renewalId is null || customer!.Via != partnerId) return Back(partnerId);
        account = account?.Trim();
        // The accepted length is 4 to 255 characters, with an @ and no whitespace: "a@b" is too
        // short and falls back to the plain link.
        var keyed = account is { Length: > 3 and < 256 } && account.Contains('@') && !account.Any(char.IsWhiteSpace);
        // A name that cannot be anybody's sign-in name is neither used nor remembered.
        if (keyed && account != customer.AdminAccount) tenants.Update(tenantId, t => t.AdminAccount = account);
        var link = keyed ? GdapRequests.ApprovalSignInLink(renewalId, account!) : GdapRequests.ApprovalLink(renewalId);
        if (PrivateBrowser.Open(link, tenantId))
            Flash = keyed
                ? Tr.T("A private window for {0} opened, signing in as {1}. Type the password there, confirm on the phone, and click Approve all.", customer.Label, account!)
                : Tr.T("A private window for {0} opened. Sign in there with an admin account of {0}, then click Approve all.", customer.Label);
        else
            FlashError = Tr.T("Microsoft Edge wasn't found, so no private window could be opened. Open the approval link yourself in a private window: {0}", link);
        return Back(partnerId, null, customer.TenantId);
    }

    /// <summary>The state of a run, for the progress display. The page script polls this about every 1.5 s until
    /// finished is true, then loads the result page.</summary>
    public IActionResult OnGetProgress(string partnerId, string job) =>
        jobs.Find(job, partnerId) is not { } j ? NotFound()
            : new JsonResult(new { finished = j.Finished, text = j.Current, rows = j.Rows.Count });

    /// <summary>
    /// The anchor "#c-" plus the tenant id scrolls the list back to that customer's row.
    /// </summary>
    private RedirectResult Back(string partnerId, string? job = null, string? anchor = null) =>
        Redirect("/Tenants/Terms?partnerId=" + Uri.EscapeDataString(partnerId)
            + (job is null ? "" : "&job=" + Uri.EscapeDataString(job))
            + (anchor is null ? "" : "#c-" + Uri.EscapeDataString(anchor)));
}
