using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// Access to customer tenants through GDAP (granular delegated admin privileges). Per customer a
/// delegatedAdminRelationship is created and locked for approval, the customer approves it through
/// a link, and once it is active its roles are given to the partner's security group.
/// </summary>
public sealed class GdapRequests(IHttpClientFactory httpFactory, MicrosoftApi api, TokenStore tokens,
    TenantStore tenants, CurrentTenant current, PermissionRepair repair, GdapAssign assign,
    AuditLog audit, ApiActivity activity, ILogger<GdapRequests> log)
{

    /// <summary>The extension method as a plain call, as this class reads JSON.</summary>
    private static string Str(JsonNode? node, string name) => node.Str(name);

    /// <summary>The link the customer's Global Administrator opens to approve the request.</summary>
    public static string ApprovalLink(string relationshipId) =>
        "https://admin.microsoft.com/AdminPortal/Home#/partners/invitation/granularAdminRelationships/" + Uri.EscapeDataString(relationshipId);

    /// <summary>
    /// The approval page reached through admin.microsoft.com/login, with this account as the
    /// login hint.
    /// </summary>
    public static string ApprovalSignInLink(string relationshipId, string account) =>
        "https://admin.microsoft.com/login?ru=" + Uri.EscapeDataString("/AdminPortal/Home#/partners/invitation/granularAdminRelationships/" + relationshipId) +
        "&login_hint=" + Uri.EscapeDataString(account);

    /// <summary>
    /// Every customer on the partner's Partner Center account, as customer tenant ids with the
    /// company names and domains entered in Partner Center.
    /// </summary>
    public async Task<List<(string TenantId, string Name, string Domain)>> PartnerCenterCustomersAsync()
    {
        string token = await tokens.GetAccessTokenAsync(current.Require(), "https://api.partnercenter.microsoft.com");

        // The next page is named by `links.next`: its uri plus the continuation token in its
        // headers. Without a token the listing ends.
        var found = new List<(string TenantId, string Name, string Domain)>();
        string? next = "/v1/customers?size=500";
        string? continuation = null;

        while (next != null)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, "https://api.partnercenter.microsoft.com" +
                (next.StartsWith("/v1") ? next : "/v1" + next));
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (continuation != null)
            {
                message.Headers.TryAddWithoutValidation("MS-ContinuationToken", continuation);
            }

            var watch = Stopwatch.StartNew();
            HttpResponseMessage response;
            try
            {
                response = await httpFactory.CreateClient("microsoft").SendAsync(message);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // A request that never got an answer is still logged to the activity list, with
                // status 0 and the time waited, before the error is raised.
                activity.Add("Partner Center", HttpMethod.Get, message.RequestUri!.ToString(), 0, watch.ElapsedMilliseconds);
                throw MicrosoftApi.NoAnswer();
            }
            using (response)
            {
                activity.Add("Partner Center", HttpMethod.Get, message.RequestUri!.ToString(), (int)response.StatusCode, watch.ElapsedMilliseconds);
                // The body is read before the status is checked and is only parsed on success; a
                // refusal carries just its status code into the message.
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new MicrosoftApiException(response.StatusCode,
                        Tr.T("Partner Center refused the list of customers ({0}).", (int)response.StatusCode));
                }

                var page = JsonNode.Parse(body);
                foreach (JsonNode? customer in page?["items"]?.AsArray() ?? [])
                {
                    JsonNode? company = customer?["companyProfile"];
                    // Partner Center may leave companyProfile.tenantId empty, so the customer's
                    // own id stands in for it; ids that don't parse as a GUID are dropped rather
                    // than added as tenants.
                    string id = Str(company, "tenantId") is { Length: > 0 } tenant
                        ? tenant
                        : Str(customer, "id");
                    if (Guid.TryParse(id, out _))
                    {
                        found.Add((id, Str(company, "companyName"), Str(company, "domain")));
                    }
                }

                JsonNode? links = page?["links"]?["next"];
                string location = Str(links, "uri");
                next = location.Length > 0 ? location : null;

                JsonArray headers = links?["headers"]?.AsArray() ?? [];
                // Partner Center names the next page only together with its continuation token, so
                // a next uri without a token ends the loop rather than fetching the first page
                // again.
                continuation = Str(headers.FirstOrDefault(h => Str(h, "key") == "MS-ContinuationToken"), "value");
                if (next != null && string.IsNullOrEmpty(continuation))
                {
                    next = null;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Every GDAP relationship on the partner, customer and status. One call answers both "who
    /// already has one" and "which one to act on".
    /// </summary>
    public Task<List<JsonNode>> RelationshipsAsync() =>
        api.GraphListAsync("/tenantRelationships/delegatedAdminRelationships?$select=id,displayName,status,customer,accessDetails,endDateTime,autoExtendDuration");

    /// <summary>Active relationships, nearest their end first.</summary>
    public static List<Term> Terms(List<JsonNode> relationships) =>
        relationships
            .Where(r => Str(r, "status") == "active")
            .Select(r =>
            {
                List<string> roles = RolesOf(r!);
                bool full = roles.Contains(GlobalAdministrator, StringComparer.OrdinalIgnoreCase);
                string autoExtend = Str(r, "autoExtendDuration");
                // A term holding Global Administrator never counts as extending itself, whatever
                // its autoExtendDuration says. PT0S is the zero duration and also means no
                // extension.
                return new Term(
                    Str(r, "id"),
                    Str(r!["customer"], "tenantId"),
                    Str(r!["customer"], "displayName"),
                    DateTimeOffset.TryParse(Str(r, "endDateTime"), out DateTimeOffset ends) ? ends : null,
                    Extends: !full && autoExtend.Length > 0 && autoExtend != "PT0S",
                    GlobalAdmin: full,
                    Roles: roles.Count);
            })
            .OrderBy(t => t.Ends ?? DateTimeOffset.MaxValue)
            .ToList();

    /// <summary>An active GDAP term: its relationship, customer, end, whether it extends itself,
    /// whether it holds Global Administrator, and how many roles it carries.</summary>
    public sealed record Term(string RelationshipId, string CustomerId, string Customer,
        DateTimeOffset? Ends, bool Extends, bool GlobalAdmin, int Roles)
    {
        /// <summary>Whole days left; negative once it has lapsed.</summary>
        public int? DaysLeft => this.Ends is DateTimeOffset end ? (int)Math.Floor((end - DateTimeOffset.Now).TotalDays) : null;

        /// <summary>Lapsed or running out within <paramref name="days"/> days; a term that
        /// extends itself never counts as one running out.</summary>
        public bool EndsWithin(int days) => !this.Extends && this.DaysLeft is int left && left <= days;
    }

    private static IEnumerable<JsonNode?> ForCustomer(List<JsonNode> relationships, string customerId) =>
        relationships.Where(r => Str(r!["customer"], "tenantId").Equals(customerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Where this customer stands: null when a relationship is active, "pending" while one waits
    /// for the customer's approval, "ended" when there have only been ones that are no longer
    /// active, "none" when the customer has never had one.
    /// </summary>
    public static string? StateOf(List<JsonNode> relationships, string customerId)
    {
        // Statuses are collected over every relationship on the customer, so one active
        // relationship outweighs any pending or ended ones.
        List<string> states = ForCustomer(relationships, customerId).Select(r => Str(r, "status")).ToList();
        if (states.Contains("active"))
        {
            return null;
        }
        // Any status still on its way to active counts as pending, even if other relationships for
        // the customer have ended.
        if (states.Any(s => s is "approvalPending" or "created" or "approved" or "activating"))
        {
            return "pending";
        }
        return states.Count > 0 ? "ended" : "none";
    }

    private static List<string> RolesOf(JsonNode relationship) =>
        (relationship?["accessDetails"]?["unifiedRoles"]?.AsArray() ?? [])
            .Select(r => Str(r, "roleDefinitionId")).ToList();

    /// <summary>
    /// The role set most active relationships share, or null when no active relationship
    /// carries roles.
    /// </summary>
    private static List<string>? MostUsed(List<JsonNode> relationships) =>
        relationships
            .Where(r => Str(r, "status") == "active")
            .Select(r => RolesOf(r).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
            .Where(r => r.Count > 0)
            .GroupBy(r => string.Join(',', r))
            .OrderByDescending(g => g.Count())
            .Select(g => g.First())
            .FirstOrDefault();

    public static List<string> RolesToAsk(List<JsonNode> relationships)
    {
        // With no active relationship carrying roles, the recommended set is asked for. Otherwise
        // the set most active relationships share is reused, so new customers get what others
        // granted.
        List<string> roles = MostUsed(relationships) ?? RecommendedRoles.ToList();
        // A set holding Global Administrator is asked for without it, topped up with the
        // recommended roles.
        if (!roles.Contains(GlobalAdministrator, StringComparer.OrdinalIgnoreCase))
        {
            return roles;
        }
        // Union drops duplicates without regard to case. For example, a shared set of Global
        // Administrator plus 2 recommended roles becomes those 2 plus the other 8 recommended, 10
        // in all.
        return roles.Where(r => !r.Equals(GlobalAdministrator, StringComparison.OrdinalIgnoreCase))
                    .Union(RecommendedRoles, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>True when the role set most active relationships share holds Global
    /// Administrator.</summary>
    public static bool OthersHaveGlobalAdmin(List<JsonNode> relationships) =>
        MostUsed(relationships)?.Contains(GlobalAdministrator, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>How many active relationships hold Global Administrator.</summary>
    public static int WithGlobalAdmin(List<JsonNode> relationships) =>
        relationships.Count(r => Str(r, "status") == "active" && RolesOf(r).Contains(GlobalAdministrator, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Creates a relationship and locks it for approval, or returns the pending one already open
    /// on that customer, so asking twice never produces two.
    /// </summary>
    public async Task<string> RequestAsync(TenantEntry customer, List<JsonNode> relationships,
        IReadOnlyList<string> roles, bool renewal = false)
    {
        // Global Administrator is never part of a request.
        roles = roles.Where(r => !r.Equals(GlobalAdministrator, StringComparison.OrdinalIgnoreCase)).ToList();

        // Only approvalPending and created count as reusable here; a relationship already approved
        // or activating is not reused, so a new request is created beside it.
        JsonNode? existing = ForCustomer(relationships, customer.TenantId)
            .FirstOrDefault(r => Str(r, "status") is "approvalPending" or "created");
        string id;
        if (existing is not null)
        {
            id = Str(existing, "id");
            // A create interrupted before its lockForApproval call left the relationship at
            // `created`; lock it now so the customer can approve it.
            if (Str(existing, "status") == "created")
            {
                // Locking has to follow creation; a relationship left at created cannot be
                // approved by the customer.
                await LockAsync(id);
            }
        }
        else
        {
            // Letters, digits, spaces, hyphens and underscores only, and at most 50 characters.
            string label = new string($"TS365 {DateTime.Now:yyyyMMdd HHmm} {customer.Label}"
                .Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : ' ').ToArray()).Trim();
            if (label.Length > 50)
            {
                // Cutting at 50 characters can leave a trailing space, which the second Trim
                // removes. For example, a label of 52 characters is cut to its first 50 and
                // trimmed again.
                label = label[..50].Trim();
            }
            JsonNode? created = await api.GraphSendAsync(HttpMethod.Post, "/tenantRelationships/delegatedAdminRelationships",
                new JsonObject
                {
                    ["displayName"] = label,
                    ["duration"] = "P730D",    // the most a single relationship allows is two years
                    ["autoExtendDuration"] = "P180D",  // it extends itself half a year at a time until the customer ends it
                    ["customer"] = new JsonObject { ["tenantId"] = customer.TenantId, ["displayName"] = customer.Label },
                    ["accessDetails"] = new JsonObject
                    {
                        ["unifiedRoles"] = new JsonArray(roles.Select(r => (JsonNode)new JsonObject { ["roleDefinitionId"] = r }).ToArray()),
                    },
                });
            // The create response must carry the new relationship's id; the lock and the stored
            // request id both depend on it.
            id = Str(created, "id");
            // If this lock fails the relationship stays at created, and the next request picks it
            // up and locks it then.
            await LockAsync(id);
            audit.Write(renewal ? "GDAP renewal requested" : "GDAP access requested", customer.Label,
                       $"{roles.Count} roles, 2 years, extends itself; waits for the customer's approval");
        }

        // A renewal keeps its own id; a first request marks the customer pending.
        if (renewal)
        {
            // A renewal leaves GdapState and GdapRequestId alone, so the current term still counts
            // as the customer's access while the renewal waits.
            tenants.Update(customer.TenantId, t => t.GdapRenewalId = id);
        }
        else
        {
            tenants.Update(customer.TenantId, t => { t.GdapState = "pending"; t.GdapRequestId = id; });
        }
        return id;
    }

    /// <summary>
    /// Once the relationship a renewal requested is active, gives its roles to the security
    /// group, then clears the renewal and drops the cached tokens. Returns false while the
    /// customer hasn't approved it yet, and when the renewal ended without becoming active.
    /// </summary>
    public async Task<bool> FinishRenewalAsync(TenantEntry customer, List<JsonNode> relationships,
        (string Id, string Name, bool New) group)
    {
        string? id = customer.GdapRenewalId;
        if (id is null)
        {
            return false;
        }
        // A renewal id missing from the list gives an empty status. That falls through to clearing
        // the renewal and returns false, the same as an ended renewal.
        JsonNode? term = relationships.FirstOrDefault(r => Str(r, "id") == id);
        string status = Str(term, "status");
        if (status is "approvalPending" or "created" or "approved" or "activating")
        {
            return false;
        }
        // Roles are given only when the relationship is active and carries roles; the audit entry
        // is written only when GiveRolesAsync reports true.
        if (status == "active" && RolesOf(term!) is { Count: > 0 } roles
            && await assign.GiveRolesAsync(id, group.Id, roles, group.New, customer.Label))
        {
            audit.Write("GDAP roles given to a security group", customer.Label, $"{group.Name}: {roles.Count} roles (renewal)");
        }

        // The renewal id is cleared on every outcome past the pending check, whether the renewal
        // became active or ended.
        tenants.Update(customer.TenantId, t => t.GdapRenewalId = null);
        // Cached tokens for the customer are dropped so the next sign-in picks up the changed
        // roles.
        tokens.ForgetAccessTokens(customer.TenantId);
        return status == "active";
    }

    /// <summary>
    /// Locks a relationship for approval, so the customer can approve it.
    /// </summary>
    private Task LockAsync(string relationshipId) => api.GraphSendAsync(
        HttpMethod.Post,
        "/tenantRelationships/delegatedAdminRelationships/" + Uri.EscapeDataString(relationshipId) + "/requests",
        new JsonObject { ["action"] = "lockForApproval" });

    /// <summary>
    /// Once a relationship is active, gives its roles to the customer's security group so
    /// sign-ins pick them up. Returns false while still waiting on the customer.
    /// </summary>
    public async Task<bool> FinishAsync(TenantEntry customer, List<JsonNode> relationships, (string Id, string Name, bool New) group)
    {
        // Nothing active yet: record where the request stands.
        string? state = StateOf(relationships, customer.TenantId);
        // A non-null state means no relationship is active; it is stored as pending, ended or
        // none, and nothing is assigned.
        if (state is not null)
        {
            tenants.Update(customer.TenantId, t => t.GdapState = state);
            return false;
        }

        // Every active relationship on the customer is given to the group, not just the newest, so
        // roles from older terms still running stay assigned.
        foreach (JsonNode? r in ForCustomer(relationships, customer.TenantId).Where(r => Str(r, "status") == "active"))
        {
            List<string> roles = RolesOf(r!);
            if (roles.Count > 0 && await assign.GiveRolesAsync(Str(r, "id"), group.Id, roles, group.New, customer.Label))
            {
                audit.Write("GDAP roles given to a security group", customer.Label, $"{group.Name}: {roles.Count} roles");
            }
        }
        // PrepareProblem is cleared along with the state once access is in place.
        tenants.Update(customer.TenantId, t => { t.GdapState = null; t.PrepareProblem = null; });
        tokens.ForgetAccessTokens(customer.TenantId);
        return true;
    }

    /// <summary>
    /// Reads the partner's GDAP and Partner Center customers into the customer list as tenants
    /// reached through the partner, and records on each where its approval stands. Returns how
    /// many were added and how many have no active relationship.
    /// </summary>
    public async Task<(int Added, int Pending)> ImportAsync(TenantEntry partner, IEnumerable<(string TenantId, string Name)> gdapCustomers)
    {
        List<JsonNode> relationships = await RelationshipsAsync();

        // Partner Center adds customers that have no GDAP relationship; when it can't be read,
        // the GDAP list alone is used.
        var all = gdapCustomers.Select(c => (c.TenantId, c.Name, Domain: "")).ToList();
        try
        {
            foreach ((string tenantId, string name, string domain) customer in await PartnerCenterCustomersAsync())
            {
                if (!all.Any(a => a.TenantId.Equals(customer.tenantId, StringComparison.OrdinalIgnoreCase)))
                {
                    all.Add(customer);
                }
            }
        }
        catch (Exception exception) when (exception is MicrosoftApiException or SignInRequiredException)
        {
            // Only API refusals and missing sign-ins are tolerated here; any other exception from
            // Partner Center still ends the import.
            log.LogWarning("Partner Center customer list not readable: {Error}", exception.Message);
        }

        int added = 0;
        int pending = 0;
        foreach ((string tenantId, string name, string domain) in all)
        {
            // The partner's own tenant is never imported as one of its customers.
            if (tenantId.Equals(partner.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            TenantEntry? existing = tenants.Find(tenantId);
            // A tenant on the list that is not reached through a partner keeps its own access
            // and is left alone.
            if (existing is not null && existing.Via is null)
            {
                continue;
            }

            // Every state but null counts as pending, including ended and none, so Pending is the
            // number without an active relationship.
            string? state = StateOf(relationships, tenantId);
            if (state is not null)
            {
                pending++;
            }

            if (existing is null)
            {
                tenants.Add(tenantId, domain, name, partner.TenantId);
                added++;
            }
            // The state is written for both new and existing partner-reached entries, so a
            // repeated import refreshes it and resets it to null once access is active.
            tenants.Update(tenantId, t => t.GdapState = state);
        }
        return (added, pending);
    }

    /// <summary>
    /// Adds the DelegatedAdminRelationship.ReadWrite.All Graph permission the requests need.
    /// </summary>
    public Task EnsureWriteAsync() => repair.AddGraphScopeAsync("DelegatedAdminRelationship.ReadWrite.All");

    /// <summary>
    /// The Entra role template ids asked for when no active relationship shows which roles
    /// customers grant.
    /// </summary>
    public static readonly string[] RecommendedRoles =
    [
        "fe930be7-5e62-47db-91af-98c3a49a38b1", "fdd7a751-b60b-444a-984c-02652fe8fa1c",
        "c4e39bd9-1100-46d3-8c65-fb160da0071f", "4d6ac14f-3453-41d0-bef9-a3e0c569773a",
        "29232cdf-9323-42fd-ade2-1d097af3e4de", "f28a1f50-f6e7-4571-818b-6a12f2af6b6c",
        "69091246-20e8-4a56-aa4d-066075b2a7a8", "158c047a-c907-4556-b7ef-446551a6b5f7",
        "f2ef992c-3afb-46b9-b7cf-a126ee74c451", "88d8e3e3-8f55-4a1e-953a-9b9898b8876b",
    ];

    /// <summary>
    /// Entra's Global Administrator role template id.
    /// </summary>
    private const string GlobalAdministrator = "62e90394-69f5-4237-9190-012177145e10";
}
