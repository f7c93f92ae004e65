using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// Gives one security group of the partner the role that may authorize apps at every customer that isn't prepared
/// yet, as a background job the page follows; the signed-in account joins the group.
/// </summary>
public class GroupRoleModel(TenantStore tenants, CurrentTenant current, TokenStore tokens, GdapAssign assign, GdapJobs jobs) : AppPageModel
{
    public TenantEntry Partner { get; private set; } = null!;

    /// <summary>The partner's customers that aren't prepared yet, the same set Prepare all works on.</summary>
    public List<TenantEntry> Customers { get; private set; } = [];

    /// <summary>The partner's security groups, to choose the one that gets the role.</summary>
    public List<(string Id, string Name)> SecurityGroups { get; private set; } = [];
    public string? LookupError { get; private set; }
    public GroupRoleJob? Job { get; private set; }

    public async Task<IActionResult> OnGetAsync(string? partnerId, string? id)
    {
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        Partner = partner;
        Customers = Unprepared(partner.TenantId);
        Job = jobs.Find(id, partner.TenantId) ?? (jobs.Running(partner.TenantId) is { Kind: "role" } r ? r : null);
        current.UseForThisRequest(partner.TenantId);
        try { SecurityGroups = await assign.SecurityGroupsAsync(); }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException) { LookupError = e.Message; }
        return Page();
    }

    /// <summary>Starts the job with the chosen group, or "new" for the standard group.</summary>
    public IActionResult OnPostStart(string partnerId, string groupId)
    {
        if (Find(partnerId) is not { } partner) return RedirectToPage("Index");
        var job = jobs.Start(partner.TenantId, Unprepared(partner.TenantId), groupId == "new" ? null : groupId);
        return Back(partner.TenantId, job.Id);
    }

    /// <summary>Asks the job to stop after the customer it is working on.</summary>
    public IActionResult OnPostStop(string partnerId, string id)
    {
        jobs.Find(id, partnerId)?.RequestStop();
        return Back(partnerId, id);
    }

    /// <summary>The state of the job, for the progress display the page polls.</summary>
    public IActionResult OnGetProgress(string partnerId, string id) =>
        jobs.Find(id, partnerId) is not { } job ? NotFound() : new JsonResult(job.Progress());

    private TenantEntry? Find(string? partnerId) => tenants.Find(partnerId) ?? tenants.HomePartner();

    private List<TenantEntry> Unprepared(string partnerId) => tenants.All()
        .Where(t => t.Via == partnerId && !t.PreparedOn.HasValue && t.GdapState is null && !tokens.HasOwnAdmin(t.TenantId))
        .ToList();

    private RedirectResult Back(string partnerId, string id) =>
        Redirect("/Tenants/GroupRole?partnerId=" + Uri.EscapeDataString(partnerId) + "&id=" + Uri.EscapeDataString(id));
}
