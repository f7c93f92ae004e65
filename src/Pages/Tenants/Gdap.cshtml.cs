using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// GDAP for your customers. A GDAP request is made in your own Partner Center
/// and is approved by the customer; until then nothing at the customer changes.
/// </summary>
[Authorize(Roles = nameof(Role.Operator))]
public class GdapModel(Gdap gdap, GdapWatcher watcher, TenantTrack track, TenantRegistry registry) : PageModel
{
    /// <summary>The Partner Center tenant the page is about.</summary>
    public TenantEntry Partner { get; private set; } = null!;

    /// <summary>The customers: every Partner Center customer, with its GDAP status.</summary>
    public IReadOnlyList<TenantEntry> Customers { get; private set; } = [];

    /// <summary>The roles of the ready-made approval e-mails.</summary>
    public List<string>? Roles { get; private set; }

    /// <summary>The default group, when a GDAP request was made to one: a customer only gets its roles on it.</summary>
    public string? DefaultGroupName { get; private set; }

    /// <summary>The scheduled watcher: what it finished for the customers since the last visit.</summary>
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

    public Task OnGetAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        Track();
        Partner = registry.Current;
        ViewData["Title"] = T("GDAP for your customers");

        // What the tenant has already done by itself since the last visit.
        Recent = watcher.TakeRecent(Partner.TenantId);

        var lookup = await gdap.StatusAsync(Partner.TenantId);
        LookupError = lookup.Error;
        var byTenant = lookup.Rows.ToDictionary(
            r => r.Customer.TenantId, StringComparer.OrdinalIgnoreCase);

        // The visible customers: every Partner Center customer, hidden removed.
        var hidden = registry.RegisteredWho?.HiddenCustomerIds ?? [];
        var customers = registry.Managed
            .Where(c => Named(c) && !hidden.Contains(c.TenantId))
            .OrderByDescending(c => byTenant.ContainsKey(c.TenantId))
            .ThenBy(c => c.DisplayName).ToList();
        foreach (var c in customers)
        {
            var row = byTenant.GetValueOrDefault(c.TenantId);
            c.GdapState = row?.State ?? "none";
            c.GdapRequestId = row?.Id;
            c.Code = "";
        }
        Customers = customers;

        // The ready-made e-mail tells a customer that has been asked: which
        // roles and that the relationship extends itself by half a year.
        Roles = (await gdap.AskRolesAsync(Partner.TenantId)).When(lookup.Error);
        WithGlobalAdmin = lookup.Rows.Count(r => r.GlobalAdmin);

        var fallback = registry.Current.DefaultRoles;
        if (Roles is { Count: > 0 })
        {
            DefaultGroupName = Partner.DefaultGroupName;
            GlobalAdminLeftOut = fallback is { Count: > 0 } d && d.Contains("01090000-0000-0000-c000-000000000000");

            // Roles taken from another customer of the tenant: what it carries
            // that the baseline can't know about.
            RolesFromOtherCustomers = fallback is null || !fallback.SetEquals(Roles);
        }

        SecurityGroups = (await gdap.SecurityGroupsAsync(Partner.TenantId)).ToList();

        Job = TenantSupport365.Services.GroupRoleJob.Current(track.Current?.TenantId);
    }

    public IActionResult OnPostAskAsync()
        => Run(partnerId => gdap.AskAllAsync(partnerId));

    public async Task<IActionResult> OnPostAskOneAsync(string tenantId)
    {
        Track();
        var partnerId = registry.RegisteredWho?.TenantId;
        var customer = registry.Managed.FirstOrDefault(c => string.Equals(c.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
        if (partnerId is not null && customer is not null)
            await gdap.AskOneAsync(partnerId, customer);

        // Back to the customer that came from; only one from this site.
        var back = Request.Form["returnUrl"].ToString();
        return Url.IsLocalUrl(back) ? LocalRedirect(back) : RedirectToPage();
    }

    /// <summary>Hide a customer that no longer is one; show it again on the customer list.</summary>
    public IActionResult OnPostHideAsync(string tenantId)
    {
        Track();
        var partnerId = registry.RegisteredWho?.TenantId;
        var customer = registry.Managed.FirstOrDefault(c => string.Equals(c.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
        if (partnerId is not null && customer is not null)
            registry.HideCustomer(partnerId, customer);

        // Back where it came from; only an address on this site.
        var back = Request.Form["returnUrl"].ToString();
        return Url.IsLocalUrl(back) ? LocalRedirect(back) : RedirectToPage();
    }

    public IActionResult OnPostFinishAsync()
        => Run(Finish);

    private async IAsyncEnumerable<GroupRoleJob.Row> Finish(string partnerId)
    {
        var pending = await gdap.PendingAsync(partnerId);
        await foreach (var row in gdap.FinishAsync(partnerId, pending.Select(p => p.TenantId)))
            yield return row;
    }

    /// <summary>Which group is the default group.</summary>
    public IActionResult OnPostDefaultGroupAsync(string groupId, string? groupName = null)
    {
        Track();
        var partnerId = registry.RegisteredWho?.TenantId;
        if (partnerId is not null) registry.SetDefaultGroup(partnerId, string.IsNullOrWhiteSpace(groupId) ? null : groupId, groupName);
        return RedirectToPage();
    }

    /// <summary>A state-changing run as a background job: the requests run on a
    /// worker and the page refreshes against its progress; the watcher is paused
    /// until it is done.</summary>
    private IActionResult Run(Func<string, IAsyncEnumerable<GroupRoleJob.Row>> go)
    {
        Track();
        var partnerId = registry.RegisteredWho?.TenantId;
        if (partnerId is null) return RedirectToPage();
        GroupRoleJob.Start(track.Current?.TenantId ?? partnerId,
            track.Current?.Label ?? partnerId, go(partnerId));
        return RedirectToPage();
    }

    public IActionResult OnPostStopAsync(string id)
    {
        if (GroupRoleJob.Get(id) is { } job) job.StopRequested = true;
        return RedirectToPage();
    }

    public IActionResult OnGetProgress(string id)
    {
        var job = GroupRoleJob.Get(id);
        return job is null
            ? new OkObjectResult(new { status = "error", percent = 0, text = T("Unknown job."), current = "", log = new object[0], finished = true })
            : new OkObjectResult(new { status = "ok", percent = job.Percent, text = T("Customer {0} of {1}", Math.Min(job.Rows.Count + 1, job.Total), job.Total), current = job.Current, log = job.Rows, finished = job.Finished, grouped = false });
    }

    /// <summary>Asks as a job, so the worker keeps running in the background when the page is left.</summary>
    public IActionResult OnPostBackgroundAsync()
    {
        Track();
        if (registry.RegisteredWho is not { } partner) return RedirectToPage();
        var tenant = track.Current;

        GroupRoleJob.Start(tenant?.TenantId ?? partner.TenantId, tenant?.Label ?? partner.Label, Run());
        return RedirectToPage();

        async IAsyncEnumerable<GroupRoleJob.Row> Run()
        {
            var withoutGdap = (await gdap.StatusAsync(partner.TenantId)).Rows
                .Where(r => r.State is "none" or "ended" || r.State == "")
                .Select(r => r.Customer).ToList();
            await foreach (var row in gdap.AskAllAsync(partner.TenantId, withoutGdap))
                yield return row;
        }
    }

    /// <summary>Only named things are customers here, not code strings that Partner Center sometimes gives out as a name.</summary>
    private static bool Named(TenantEntry c)
    {
        string name = c.DisplayName;
        return name.Length > 0 && name.Contains(' ') && !name.Contains('{');
    }

    /// <summary>Remembers this visit, like the other pages: the background watcher leaves it alone.</summary>
    private void Track()
    {
        track.Touch();
        track.ClearUnreadableTenant();
    }
}
