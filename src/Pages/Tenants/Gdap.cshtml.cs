using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// GDAP for your customers. A GDAP request is made in your own Partner Center
/// and is approved by the customer; until then nothing at the customer changes.
/// </summary>
public class GdapModel(TenantStore tenants, CurrentTenant current, GdapRequests requests, GdapAssign assign,
    GdapJobs jobs, GdapWatcher watcher) : AppPageModel
{
    /// <summary>The Partner Center tenant the page is about.</summary>
    public TenantEntry Partner { get; private set; } = null!;

    /// <summary>The customers: every Partner Center customer of this partner without working GDAP, with its GDAP status.</summary>
    public IReadOnlyList<TenantEntry> Customers { get; private set; } = [];

    /// <summary>The roles a request asks for, by name, as the ready-made approval e-mails name them.</summary>
    public List<string>? Roles { get; private set; }

    /// <summary>The scheduled watcher: what it finished for the customers today.</summary>
    public IReadOnlyList<GdapWatcher.Finished> Recent { get; private set; } = [];

    /// <summary>How many of the current relationships include Global Administrator, which always ends after a while.</summary>
    public int WithGlobalAdmin { get; private set; }

    /// <summary>The tenant's security groups, for the default group — empty, when Partner Center has none.</summary>
    public List<(string Id, string Name)> SecurityGroups { get; private set; } = [];

    /// <summary>Whether the last roles were taken without Global Administrator, or the roles of some other customer.</summary>
    public bool GlobalAdminLeftOut { get; private set; }
    /// <summary>The roles, when taken from another customer of the tenant.</summary>
    public bool RolesFromOtherCustomers { get; private set; }

    /// <summary>What went past Partner Center while reading, for the message; Partner Center is then only empty lists, not an error.</summary>
    public string? LookupError { get; private set; }

    /// <summary>The job, while making GDAP access runs.</summary>
    public GroupRoleJob? Job { get; private set; }

    public async Task<IActionResult> OnGetAsync(string? partnerId, string? id)
    {
        // An unknown or missing partner id falls back to the home partner, and only when there is
        // none does the page go to Index.
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        Partner = partner;
        Customers = tenants.All().Where(c => c.Via == partner.TenantId && c.GdapState is not null).OrderBy(c => c.Label).ToList();
        // The given job, or the one still running for this partner, so its result still shows after leaving and coming back.
        Job = jobs.Find(id, partner.TenantId) ?? (jobs.Running(partner.TenantId) is { Kind: "request" or "finish" } r ? r : null);
        // What the watcher has done by itself today.
        Recent = watcher.Recent(partner.TenantId);
        current.UseForThisRequest(partner.TenantId);
        try
        {
            var relationships = await requests.RelationshipsAsync();
            // The ready-made e-mail tells a customer that has been asked which roles, and that the relationship
            // extends itself by half a year.
            Roles = GdapRequests.RolesToAsk(relationships).Select(GdapCheck.RoleName).ToList();
            GlobalAdminLeftOut = GdapRequests.OthersHaveGlobalAdmin(relationships);
            RolesFromOtherCustomers = GdapRequests.Terms(relationships).Any(t => t.Roles > 0);
            WithGlobalAdmin = GdapRequests.WithGlobalAdmin(relationships);
            SecurityGroups = await assign.SecurityGroupsAsync();
        }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
        {
            // Values set before the failure stay as they are. The rest keep their defaults: Roles
            // null, lists empty, WithGlobalAdmin 0.
            LookupError = e.Message;
        }
        return Page();
    }

    /// <summary>Asks GDAP for every customer without it, or for the one given, as a background job.</summary>
    public IActionResult OnPostRequest(string partnerId, string? tenantId)
    {
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        // Only customers in state "none" or "ended" are asked. An unknown tenantId gives an empty
        // list and a job with nothing to do.
        var customers = tenants.All().Where(c => c.Via == partner.TenantId && c.GdapState is "none" or "ended"
            && (tenantId is null || c.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase))).ToList();
        // The customer list is fixed here, before the job starts, so customers that appear while
        // it runs are not included.
        var job = jobs.Start(partner.TenantId, customers.Count, "request", async (services, job) =>
        {
            // Services come from the provider the job hands in, because the job keeps running
            // after this request has returned.
            var work = services.GetRequiredService<GdapRequests>();
            await work.EnsureWriteAsync();
            // Relationships and roles are read once per run, so every customer in it is asked for
            // the same roles.
            var relationships = await work.RelationshipsAsync();
            var roles = GdapRequests.RolesToAsk(relationships);
            foreach (var customer in customers)
            {
                // A stop takes effect only between customers.
                if (job.StopRequested) { job.Stopped = true; break; }
                job.Current = customer.Label;
                try
                {
                    var id = await work.RequestAsync(customer, relationships, roles);
                    job.Add(customer.Label, GroupRoleJob.Outcome.Given, T("Waits for the customer's approval."), GdapRequests.ApprovalLink(id));
                }
                catch (MicrosoftApiException e) { job.Add(customer.Label, GroupRoleJob.Outcome.Failed, e.Message); }
            }
            // This runs after a stop too, so no customer is left shown as in progress.
            job.Current = "";
        });
        return Back(partner.TenantId, job.Id);
    }

    /// <summary>Checks the pending requests: approved customers get their roles on the default group, else on the
    /// standard group, with you in it.</summary>
    public IActionResult OnPostFinish(string partnerId)
    {
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        var pending = tenants.All().Where(c => c.Via == partner.TenantId && c.GdapState == "pending").ToList();
        var job = jobs.Start(partner.TenantId, pending.Count, "finish", async (services, job) =>
        {
            var work = services.GetRequiredService<GdapRequests>();
            var gdapAssign = services.GetRequiredService<GdapAssign>();
            // A default group is used as stored, with no lookup, and its id stands in for a
            // missing name. Without one, GroupAsync(null) supplies the standard group, as "new"
            // does below.
            var group = partner.DefaultGroupId is { } groupId
                ? (Id: groupId, Name: partner.DefaultGroupName ?? groupId, New: false)
                : await gdapAssign.GroupAsync(null);
            job.GroupName = group.Name;
            var relationships = await work.RelationshipsAsync();
            foreach (var customer in pending)
            {
                if (job.StopRequested) { job.Stopped = true; break; }
                job.Current = customer.Label;
                try
                {
                    // False means not approved yet. The customer stays pending, and a later Finish
                    // picks it up again.
                    if (await work.FinishAsync(customer, relationships, group))
                        job.Add(customer.Label, GroupRoleJob.Outcome.Given, T("Approved: the group has its roles."));
                    else
                        job.Add(customer.Label, GroupRoleJob.Outcome.Skipped, T("Waits for the customer's approval."));
                }
                catch (MicrosoftApiException e) { job.Add(customer.Label, GroupRoleJob.Outcome.Failed, e.Message); }
            }
            // You join once, when at least one customer's roles are on the group.
            if (job.Rows.Any(r => r.Kind == GroupRoleJob.Outcome.Given))
                await gdapAssign.JoinAsync(group.Id, group.Name, T("{0} customers", job.Rows.Count));
            job.Current = "";
        });
        return Back(partner.TenantId, job.Id);
    }

    /// <summary>Opens the approval link of a customer's pending request in a private window, signed in as the given
    /// account when it looks like a sign-in name, and remembers that account for the customer.</summary>
    public IActionResult OnPostApprove(string partnerId, string tenantId, string? account)
    {
        var customer = tenants.Find(tenantId);
        var requestId = customer?.GdapRequestId;
        // A non-null request id implies the customer was found, which the '!' relies on. A
        // customer without a pending request, or one reached through a different partner, just
        // returns to the page.
        if (requestId is null || customer!.Via != partnerId) return Back(partnerId);
        account = account?.Trim();
        var keyed = account is { Length: > 3 and < 256 } && account.Contains('@') && !account.Any(char.IsWhiteSpace);
        // The account is stored only when it qualifies and differs, so an unchanged account causes
        // no write.
        if (keyed && account != customer.AdminAccount) tenants.Update(tenantId, t => t.AdminAccount = account);
        var link = keyed ? GdapRequests.ApprovalSignInLink(requestId, account!) : GdapRequests.ApprovalLink(requestId);
        if (PrivateBrowser.Open(link, tenantId))
            Flash = keyed
                ? T("A private window for {0} opened, signing in as {1}. Type the password there, confirm on the phone, and click Approve all.", customer.Label, account!)
                : T("A private window for {0} opened. Sign in there with an admin account of {0}, then click Approve all.", customer.Label);
        else
            FlashError = T("Microsoft Edge wasn't found, so no private window could be opened. Open the approval link yourself in a private window: {0}", link);
        return Back(partnerId, null, customer.TenantId);
    }

    /// <summary>Which group is the default group: a chosen one, or "new" for the standard group. You join it.</summary>
    public async Task<IActionResult> OnPostDefaultGroupAsync(string partnerId, string groupId)
    {
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        current.UseForThisRequest(partner.TenantId);
        // "new" becomes null, which means the standard group.
        var (id, name, _) = await assign.GroupAsync(groupId == "new" ? null : groupId);
        await assign.JoinAsync(id, name, T("every customer that approves GDAP"));
        // This is saved only after the join succeeded; an exception from either call leaves the
        // old default in place.
        tenants.Update(partner.TenantId, t => { t.DefaultGroupId = id; t.DefaultGroupName = name; });
        Flash = T("{0} is your default group now, with you in it.", name);
        // The watcher looks right away rather than at its next round.
        watcher.Nudge();
        return Back(partner.TenantId);
    }

    /// <summary>Asks the job to stop after the customer it is working on.</summary>
    public IActionResult OnPostStop(string partnerId, string id)
    {
        // An unknown job is ignored, and a known one stops only between customers.
        jobs.Find(id, partnerId)?.RequestStop();
        return Back(partnerId, id);
    }

    /// <summary>The state of a job, for the progress display the page polls.</summary>
    public IActionResult OnGetProgress(string partnerId, string id) =>
        jobs.Find(id, partnerId) is not { } job ? NotFound() : new JsonResult(job.Progress());

    /// <summary>The partner given, else the one most customers are reached through.</summary>
    private TenantEntry? Find(string? partnerId) => tenants.Find(partnerId) ?? tenants.HomePartner();

    /// <summary>
    /// Each part is escaped; for example, partnerId "a b" becomes "a%20b", and an anchor goes after
    /// "#c-".
    /// </summary>
    private RedirectResult Back(string partnerId, string? id = null, string? anchor = null) =>
        Redirect("/Tenants/Gdap?partnerId=" + Uri.EscapeDataString(partnerId)
            + (id is null ? "" : "&id=" + Uri.EscapeDataString(id))
            + (anchor is null ? "" : "#c-" + Uri.EscapeDataString(anchor)));
}
