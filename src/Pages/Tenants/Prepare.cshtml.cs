using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// The page that prepares companies. Each one has to be sent there once by approving Microsoft's request for
/// partner administration (GDAP); after that it opens straight away.
/// </summary>
public class PrepareModel(TenantStore tenants, CurrentTenant current, TokenStore tokens, PartnerConsent partnerConsent,
                          PermissionRepair repair, GdapCheck gdapCheck, GdapAssign gdapAssign, MicrosoftApi api,
                          DirectoryService directory)
    : AppPageModel
{
    public TenantEntry? Customer { get; private set; }
    public TenantEntry? Partner { get; private set; }
    public string Reason { get; private set; } = "prepare";
    public int UnpreparedCount { get; private set; }

    /// <summary>The customer's security groups with their permissions, with a note on any group the partner is not
    /// a member of.</summary>
    public List<GdapCheck.ConsentGroup>? ConsentGroups { get; private set; }
    public string? ConsentGroupsError { get; private set; }

    public TenantSupport365.Services.GdapAssign.Plan? AssignPlan { get; private set; }

    /// <summary>The security groups the customer can put a partner administrator into, as id → name.</summary>
    public List<(string Id, string Name)> SecurityGroups { get; private set; } = [];

    /// <summary>Why the customer can't be opened ("prepare" or "blocked"), and for preparing: which groups of the
    /// partner may authorize apps there, the role a group could be given, and how many customers wait.</summary>
    public async Task<IActionResult> OnGetAsync(string tenantId, string? reason)
    {
        Customer = tenants.Find(tenantId);
        if (Customer is null) return RedirectToPage("Index");
        Reason = reason == "blocked" ? "blocked" : "prepare";
        Partner = tenants.Find(Customer.Via);
        if (Reason == "blocked" || Partner is null) return Page();
        UnpreparedCount = Unprepared(Partner.TenantId).Count;
        // The groups live in the partner's own directory.
        current.UseForThisRequest(Partner.TenantId);
        try
        {
            ConsentGroups = await gdapCheck.ConsentGroupsAsync(Customer.TenantId);
            // Without a group to join, the way to give one the role.
            if (ConsentGroups.Count == 0)
            {
                AssignPlan = await gdapAssign.PlanAsync(Customer.TenantId);
                SecurityGroups = await gdapAssign.SecurityGroupsAsync();
            }
        }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
        {
            ConsentGroupsError = e.Message;
        }
        return Page();
    }

    /// <summary>Gives a group of the partner ("new": the standard group) the customer's role that may authorize apps,
    /// and puts the signed-in partner account in it.</summary>
    public async Task<IActionResult> OnPostAssignAsync(string tenantId, string groupId)
    {
        var customer = tenants.Find(tenantId);
        var partner = tenants.Find(customer?.Via);
        if (customer is null || partner is null) return RedirectToPage("Index");
        var back = "/Tenants/Prepare?tenantId=" + customer.TenantId + "&reason=prepare";
        current.UseForThisRequest(partner.TenantId);
        try
        {
            var name = await gdapAssign.GiveRoleAsync(customer, groupId == "new" ? null : groupId);
            Flash = Tr.T("The group {0} has the role at {1} now, and your account is in it. Microsoft needs a little time to pass that on, sometimes up to an hour. Then click \"Prepare {1}\" again.", name, customer.Label);
        }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
        {
            FlashError = Tr.T("The role could not be given: {0}", e.Message);
        }
        return Redirect(back);
    }

    /// <summary>Puts the signed-in partner account in the group the customer's GDAP role is assigned to.
    /// </summary>
    public async Task<IActionResult> OnPostJoinAsync(string tenantId, string groupId)
    {
        var customer = tenants.Find(tenantId);
        // A customer with no Via partner, or whose partner is not in the store, has nothing to act
        // through, so the page goes back to the list.
        var partner = tenants.Find(customer?.Via);
        if (customer is null || partner is null) return RedirectToPage("Index");
        var back = "/Tenants/Prepare?tenantId=" + customer.TenantId + "&reason=prepare";
        // All Graph calls below run in the partner's directory, because the customer's GDAP groups
        // live there.
        current.UseForThisRequest(partner.TenantId);
        try
        {
            var groups = await gdapCheck.ConsentGroupsAsync(customer.TenantId);
            // Group ids are compared without regard to case, so an id posted in different case
            // still matches.
            var group = groups.FirstOrDefault(g => g.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase));
            if (group is null)
            {
                FlashError = Tr.T("That group has no role at {0} (anymore). Nothing was changed.", customer.Label);
                return Redirect(back);
            }
            // The signed-in account is added only when it is not already a member, so a repeated
            // click changes nothing.
            if (!group.IsMember)
            {
                var me = await api.GraphGetAsync("/me?$select=id,userPrincipalName");
                try { await directory.AddMemberAsync(group.Id, group.Name, "members", me.Str("id"), me.Str("userPrincipalName") + " (GDAP role at " + customer.Label + ")"); }
                catch (MicrosoftApiException e) when (e.Status == System.Net.HttpStatusCode.BadRequest && e.Message.Contains("already exist")) { }
            }
            // The access tokens of both directories were issued before the change of membership, so they must not
            // be used any further.
            tokens.ForgetAccessTokens(partner.TenantId);
            // Both directories are forgotten because the role reaches the customer through the
            // partner's group membership.
            tokens.ForgetAccessTokens(customer.TenantId);
            Flash = Tr.T("Your account is now in the group {0}. Microsoft needs a little time to pass that on, sometimes up to an hour. Then click \"Prepare {1}\" again.", group.Name, customer.Label);
        }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
        {
            FlashError = Tr.T("Your account could not be added to the group: {0}", e.Message);
        }
        return Redirect(back);
    }

    /// <summary>The customers of this partner that are not prepared yet: no preparation date, no GDAP state, and no
    /// administrator of their own. The same set the Prepare-all action works on.</summary>
    private List<TenantEntry> Unprepared(string partnerId) => tenants.All()
        .Where(t => t.Via is not null && t.Via == partnerId && !t.PreparedOn.HasValue && t.GdapState is null && !tokens.HasOwnAdmin(t.TenantId))
        .ToList();

    /// <summary>Makes sure the partner's consent is in place. If it is not, the partner is sent to sign in with the
    /// consent prompt and comes back afterwards; otherwise the app's permissions are repaired.</summary>
    private async Task<IActionResult?> ReadyPartnerAsync(TenantEntry partner, string back)
    {
        current.UseForThisRequest(partner.TenantId);
        // Consented false means the partner's consent is missing; after the consent sign-in, returnUrl
        // brings the user back to this same page.
        if (!(await repair.CheckAsync()).Consented)
            return Redirect("/signin/" + partner.TenantId + "?prompt=consent&returnUrl=" + Uri.EscapeDataString(back));
        await repair.RepairAsync();
        return null;
    }

    /// <summary>Makes one company ready over Partner Center and then opens it. If that is not possible, the reason
    /// is recorded with the company and shown.</summary>
    public async Task<IActionResult> OnPostOneAsync(string tenantId)
    {
        var customer = tenants.Find(tenantId);
        var partner = tenants.Find(customer?.Via);
        if (customer is null || partner is null) return RedirectToPage("Index");
        var back = "/Tenants/Prepare?tenantId=" + customer.TenantId + "&reason=prepare";
        try
        {
            // A non-null result is the sign-in redirect; it must be returned before any Partner
            // Center call is made.
            if (await ReadyPartnerAsync(partner, back) is { } consent) return consent;
            var problem = await partnerConsent.PrepareAsync(customer);
            if (problem is not null)
            {
                // Every key passed in comes back with a reason, so the lookup by this customer's
                // id always finds one.
                var why = await ExplainAsync(new Dictionary<string, string> { [customer.TenantId] = problem });
                FlashError = Tr.T("{0} could not be prepared: {1}", customer.Label, why[customer.TenantId]);
                return Redirect(back);
            }
        }
        catch (MicrosoftApiException e)
        {
            FlashError = Tr.T("{0} could not be prepared: {1}", customer.Label, e.Message);
            return Redirect(back);
        }
        // The customer is in now. Wait briefly until a token for the customer can be had, so the page opens
        // straight away.
        for (int i = 0; i < 5; i++)
        {
            // Up to five tries with three seconds after each failure, so at most about fifteen
            // seconds. If all five fail, the company is still selected and opened.
            try { await tokens.GetAccessTokenAsync(customer.TenantId, TokenStore.GraphResource); break; }
            catch (SignInRequiredException) { await Task.Delay(TimeSpan.FromSeconds(3)); }
        }
        // The customer becomes the selected company for later requests, so the redirect to the
        // start page opens it.
        CurrentTenant.Select(HttpContext, customer.TenantId);
        Flash = Tr.T("{0} is prepared. From now on it opens straight away.", customer.Label);
        return Redirect("/");
    }

    /// <summary>Makes every unprepared company of the partner ready over Partner Center, four at a time. A company
    /// where that is not possible stays in the list with the reason recorded for it.</summary>
    public async Task<IActionResult> OnPostAllAsync(string partnerId)
    {
        var partner = tenants.Find(partnerId);
        if (partner is null) return RedirectToPage("Index");
        int done;
        try
        {
            if (await ReadyPartnerAsync(partner, "/Tenants") is { } consent) return consent;
        }
        catch (MicrosoftApiException e)
        {
            FlashError = Tr.T("Partner Center could not be used with your sign-in for {0}: {1}", partner.Label, e.Message);
            return RedirectToPage("Index");
        }
        var customers = Unprepared(partner.TenantId);
        // The lambdas below run concurrently, so failures are collected in a concurrent
        // dictionary.
        var failed = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        // At most four PrepareAsync calls run at once.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(customers.Select(async c =>
        {
            await gate.WaitAsync();
            try
            {
                var problem = await partnerConsent.PrepareAsync(c);
                if (problem is not null) failed[c.TenantId] = problem;
            }
            // An error at one customer (no answer, say) is its reason; the others go on.
            catch (MicrosoftApiException e) { failed[c.TenantId] = e.Message; }
            finally { gate.Release(); }
        }));
        // For example, 10 unprepared customers with 3 failures gives 7 prepared.
        done = customers.Count - failed.Count;
        Flash = done == 1 ? Tr.T("1 Partner Center customer prepared.")
                          : Tr.T("{0} Partner Center customers prepared.", done);
        // Each one that could not be prepared gets its reason recorded, to be shown with it in the list.
        if (!failed.IsEmpty)
        {
            // Only the side effect is wanted here: each reason is stored with its company, and the
            // list shows it from there.
            await ExplainAsync(new Dictionary<string, string>(failed));
            FlashError = failed.Count == 1
                ? Tr.T("1 customer could not be prepared. The reason is shown with it in the list below.")
                : Tr.T("{0} customers could not be prepared. The reason is shown with each of them in the list below.", failed.Count);
        }
        return RedirectToPage("Index");
    }

    /// <summary>Finds a reason for each customer that could not be prepared, falling back to Partner Center's own
    /// message, and records it with the customer.</summary>
    private async Task<Dictionary<string, string>> ExplainAsync(Dictionary<string, string> problems)
    {
        Dictionary<string, string> reasons;
        // If the lookup itself fails, every customer falls back to Partner Center's own message
        // instead of the whole run failing.
        try { reasons = await gdapCheck.ExplainAsync(problems.Keys); }
        catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException) { reasons = []; }
        // Keyed without regard to case, so callers can look up a tenant id whatever its case.
        var shown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, error) in problems)
        {
            var why = reasons.TryGetValue(id, out var r) ? r
                    : Tr.T("Partner Center said: {0}", error);
            // The stored reason replaces any earlier one for that company.
            tenants.Update(id, t => t.PrepareProblem = why);
            shown[id] = why;
        }
        return shown;
    }
}
