using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// Finds the GDAP (Partner Center) role at a customer that may authorize apps and gives that role to one of our
/// security groups. The technician who is signed in is then put into that group.
/// </summary>
public sealed class GdapAssign
{
    private readonly MicrosoftApi _api;
    private readonly PermissionRepair _repair;
    private readonly TokenStore _tokens;
    private readonly CurrentTenant _current;
    private readonly DirectoryService _directory;
    private readonly AuditLog _audit;
    private readonly ILogger<GdapAssign> _log;

    public const string NewGroupName = "TenantSupport365 admins";

    public GdapAssign(MicrosoftApi api, PermissionRepair repair, TokenStore tokens, CurrentTenant current,
        DirectoryService directory, AuditLog audit, ILogger<GdapAssign> log)
    {
        _api = api;
        _repair = repair;
        _tokens = tokens;
        _current = current;
        _directory = directory;
        _audit = audit;
        _log = log;
    }

    /// <summary>
    /// The best active partner relationship to this customer, with the strongest role there that may authorize apps.
    /// </summary>
    public sealed record Plan(string RelationshipId, string RoleId, string RoleName);

    public async Task<Plan?> PlanAsync(string customerId)
    {
        var relationships = await _api.GraphListAsync(
            "/tenantRelationships/delegatedAdminRelationships?$select=id,status,customer,accessDetails", 5000);
        return PlanFrom(relationships, customerId);
    }

    private static Plan? PlanFrom(List<JsonNode> relationships, string customerId)
    {
        // Relationships are tried in the order the list returns them. The first active one for
        // this customer that has any preferred role is used, and later ones are not looked at.
        foreach (var relationship in relationships.Where(
            r => r.Str("status") == "active" && r["customer"].Str("tenantId").Equals(customerId, StringComparison.OrdinalIgnoreCase)))
        {
            var roles = relationship["accessDetails"]?["unifiedRoles"]?.AsArray() ?? [];
            var installed = roles.Select(x => x.Str("roleDefinitionId")).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Picks by the order of Preferred, not by the order the relationship lists its roles,
            // so the weakest role that can still authorize apps wins.
            var chosen = Preferred.FirstOrDefault(installed.Contains);
            if (chosen != null)
            {
                return new Plan(relationship.Str("id"), chosen, GdapCheck.RoleName(chosen));
            }
        }

        return null;
    }

    /// <summary>Security groups wherever they live. Only those may authorize: an M365 group or a distribution list is refused.</summary>
    public async Task<List<(string Id, string Name)>> SecurityGroupsAsync()
    {
        // $count=true is sent along with the securityEnabled and mailEnabled filter.
        var groups = await _api.GraphListAsync("/groups?$filter=securityEnabled eq true and mailEnabled eq false&$select=id,displayName&$count=true", advanced: true);
        // Sorted by name for display, without case, using the current culture.
        return groups.Select(g => (Id: g.Str("id"), Name: g.Str("displayName"))).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds the group to a working partner relationship with its strongest role, then puts the technician into the
    /// group.
    /// </summary>
    public async Task<string> GiveRoleAsync(TenantEntry customer, string? groupId)
    {
        var plan = await PlanAsync(customer.TenantId)
            ?? throw new MicrosoftApiException(HttpStatusCode.BadRequest,
                Tr.T("The Partner Center relationship with {0} has no active role that may authorize apps. Nothing was changed.", customer.Label));

        // The scope is added before the group is looked up or created, so a missing permission
        // stops the work before anything changes.
        await _repair.AddGraphScopeAsync("DelegatedAdminRelationship.ReadWrite.All");

        var (id, name, made) = await GroupAsync(groupId);
        if (await AssignWithPatienceAsync(plan, id, made, customer.Label))
        {
            _audit.Write("GDAP role given to a security group", customer.Label,
                $"{name}: {plan.RoleName}");
        }

        await JoinAsync(id, name, customer.Label);
        // Cached tokens for the customer are dropped so the next call picks up the new role.
        _tokens.ForgetAccessTokens(customer.TenantId);
        return name;
    }

    /// <summary>
    /// The same thing for several customers. <paramref name="job"/> is told what happened at each customer.
    /// </summary>
    public async Task GiveRoleToAllAsync(IReadOnlyList<TenantEntry> customers, string? groupId, GroupRoleJob job)
    {
        await _repair.AddGraphScopeAsync("DelegatedAdminRelationship.ReadWrite.All");

        var (id, name, made) = await GroupAsync(groupId);
        job.GroupName = name;
        // Read once for the whole batch; every customer is planned from this one snapshot rather
        // than one call each.
        var relationships = await _api.GraphListAsync(
            "/tenantRelationships/delegatedAdminRelationships?$select=id,status,customer,accessDetails", 5000);

        foreach (var customer in customers)
        {
            // A stop is checked only between customers, so the customer in progress always
            // finishes.
            if (job.StopRequested)
            {
                job.Stopped = true;
                break;
            }

            job.Current = customer.Label;
            var plan = PlanFrom(relationships, customer.TenantId);
            if (plan == null)
            {
                job.Add(customer.Label, GroupRoleJob.Outcome.Skipped,
                    Tr.T("The Partner Center relationship has no active role that may authorize apps."));
                continue;
            }

            try
            {
                if (await AssignWithPatienceAsync(plan, id, made, customer.Label))
                {
                    _audit.Write("GDAP role given to a security group", customer.Label, $"{name}: {plan.RoleName}");
                    job.Add(customer.Label, GroupRoleJob.Outcome.Given, plan.RoleName);
                }
                else
                {
                    job.Add(customer.Label, GroupRoleJob.Outcome.Already,
                        Tr.T("The group already had a role that may authorize apps here."));
                }

                // Once one customer has accepted the group, Partner Center knows it, so later
                // customers start with the short wait. A failure leaves the flag alone, so the
                // next customer still gets the long wait.
                made = false;
            }
            catch (MicrosoftApiException ex)
            {
                job.Add(customer.Label, GroupRoleJob.Outcome.Failed, ex.Message);
            }

            // Runs after both success and failure, so the next call at this customer gets a fresh
            // token that reflects any change.
            _tokens.ForgetAccessTokens(customer.TenantId);
        }

        // The technician joins once, after the loop, and only if at least one customer ended with
        // the group holding a role. Skipped or failed customers alone add nobody.
        if (job.Rows.Any(r => r.Kind is GroupRoleJob.Outcome.Given or GroupRoleJob.Outcome.Already))
        {
            await JoinAsync(id, name, Tr.T("{0} customers", job.Rows.Count));
        }

        job.Current = "";
    }

    /// <summary>
    /// Either the group picked from the list, or one created for the purpose. A group nobody controls saves roles to
    /// no one.
    /// </summary>
    public async Task<(string Id, string Name, bool New)> GroupAsync(string? groupId)
    {
        var existing = await SecurityGroupsAsync();
        if (groupId != null)
        {
            var group = existing.FirstOrDefault(g => g.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase));
            // A default tuple has a null Id, which is how "not in the list" shows here. Only
            // groups that SecurityGroupsAsync returns are accepted.
            if (group.Id == null)
            {
                throw new MicrosoftApiException(HttpStatusCode.BadRequest, Tr.T("That group isn't a security group of yours. Nothing was changed."));
            }

            return (group.Id, group.Name, false);
        }

        // Reuses a group with the standard name, compared without case, so repeated runs do not
        // create duplicates.
        var named = existing.FirstOrDefault(g => g.Name.Equals(NewGroupName, StringComparison.OrdinalIgnoreCase));
        if (named.Id != null)
        {
            return (named.Id, named.Name, false);
        }

        var id = await _directory.CreateGroupAsync(NewGroupName,
            "Partner Center (GDAP): may authorize apps such as TenantSupport365 at customers.",
            "TenantSupport365admins", m365: false, privateGroup: false);
        // True tells the assignment that the group is brand new and needs the longer wait.
        return (id, NewGroupName, true);
    }

    /// <summary>
    /// Partner Center can take a while before it may use a group; a newly created group needs longer.
    /// </summary>
    private Task<bool> AssignWithPatienceAsync(Plan plan, string groupId, bool newGroup, string customer)
    {
        return GiveRolesAsync(plan.RelationshipId, groupId, [plan.RoleId], newGroup, customer, onlyWithoutConsentRole: true);
    }

    /// <summary>
    /// Gives a working relationship at a customer any number of roles, to a group. Waits out Partner Center picking
    /// the group up. False when every role was there already.
    /// </summary>
    public async Task<bool> GiveRolesAsync(string relationshipId, string groupId, IReadOnlyCollection<string> roles,
        bool newGroup, string customer, bool onlyWithoutConsentRole = false)
    {
        var wait = newGroup ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(8);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await AssignAsync(relationshipId, groupId, roles, onlyWithoutConsentRole);
            }
            catch (MicrosoftApiException ex) when (IsWaiting(ex))
            {
                // Nine tries in all, with eight waits between them. Only errors that IsWaiting
                // accepts are retried; any other error leaves at once.
                if (attempt >= 8)
                {
                    throw new MicrosoftApiException(HttpStatusCode.ServiceUnavailable,
                        Tr.T("{0} hasn't started using the group yet. The role was {1}.", customer, ex.Message));
                }

                await Task.Delay(wait);
                // Each wait grows by 10 seconds up to 60. A new group waits 30, 40, 50, then 60
                // five times, about seven minutes; an existing group waits 8, 18, 28, 38, 48, 58,
                // 60, 60, about five minutes.
                wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds + 10, 60));
            }
        }
    }

    /// <summary>
    /// Puts the technician who is signed in into the group, so the role given to the group reaches them.
    /// </summary>
    public async Task JoinAsync(string groupId, string groupName, string forWhat)
    {
        var me = await _api.GraphGetAsync("/me?$select=id,userPrincipalName");
        try
        {
            await _directory.AddMemberAsync(groupId, groupName, "members", me.Str("id"),
                $"{me.Str("userPrincipalName")} (GDAP role at {forWhat})");
        }
        catch (MicrosoftApiException ex) when (ex.Status == HttpStatusCode.BadRequest && ex.Message.Contains("already exist"))
        {
        }

        // Tokens are dropped for the signed-in tenant, since group membership there changed.
        _tokens.ForgetAccessTokens(_current.Require());
    }

    private async Task<bool> AssignAsync(string relationshipId, string groupId,
        IReadOnlyCollection<string> wanted, bool onlyWithoutConsentRole)
    {
        var path = "/tenantRelationships/delegatedAdminRelationships/" +
            Uri.EscapeDataString(relationshipId) + "/accessAssignments";
        // An assignment that is deleted or being deleted counts as absent, so a new one is posted
        // rather than patching one that is going away.
        var existing = (await _api.GraphListAsync(path))
            .FirstOrDefault(a =>
                a["accessContainer"].Str("accessContainerId").Equals(groupId, StringComparison.OrdinalIgnoreCase)
                && a.Str("status") is not ("deleted" or "deleting"));

        if (existing == null)
        {
            await _api.GraphSendAsync(HttpMethod.Post, path, new JsonObject
            {
                ["accessContainer"] = new JsonObject { ["accessContainerId"] = groupId, ["accessContainerType"] = "securityGroup" },
                ["accessDetails"] = new JsonObject { ["unifiedRoles"] = new JsonArray(wanted.Select(r => (JsonNode)new JsonObject { ["roleDefinitionId"] = r }).ToArray()) },
            });
            // True means a change was made and should be written to the audit log.
            return true;
        }

        var held = existing["accessDetails"]?["unifiedRoles"]?.AsArray() ?? [];
        var roles = held.Select(x => x.Str("roleDefinitionId")).ToList();
        // Used by the single-role path: if the group already holds any preferred role here,
        // nothing is added, even when it is a different role from the one planned.
        if (onlyWithoutConsentRole && roles.Any(r => Preferred.Contains(r, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        var add = wanted.Where(w => !roles.Contains(w, StringComparer.OrdinalIgnoreCase)).ToList();
        if (add.Count == 0)
        {
            // Every wanted role is already present, so nothing is sent.
            return false;
        }

        // The PATCH replaces the whole role list, so the roles already held are sent along with
        // the new ones.
        roles.AddRange(add);
        await _api.GraphSendAsync(HttpMethod.Patch, path + "/" + Uri.EscapeDataString(existing.Str("id")), new JsonObject
        {
            ["accessDetails"] = new JsonObject { ["unifiedRoles"] = new JsonArray(roles.Select(r => (JsonNode)new JsonObject { ["roleDefinitionId"] = r }).ToArray()) },
        }, ifMatch: existing.Str("@odata.etag"));
        return true;
    }

    private static readonly string[] Preferred =
    [
        "158c047a-c907-4556-b7ef-446551a6b5f7", // Cloud Application Administrator
        "9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3", // Application Administrator
        "e8611ab8-c189-46e8-94e1-60213ab1f814", // Privileged Role Administrator
        "62e90394-69f5-4237-9190-012177145e10", // Global Administrator
    ];

    /// <summary>Partner Center's refusals that mean it doesn't use the group yet: the group given as access container
    /// isn't known to it (yet), answered as a bad request or as not found.</summary>
    public static bool IsWaiting(MicrosoftApiException ex) =>
        ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
        && (ex.Message.Contains("accessContainer", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("security group", StringComparison.OrdinalIgnoreCase));
}
