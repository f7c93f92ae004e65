using System.Text.Json.Nodes;

using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// Seen from a customer: which groups of ours have an approved <b>GDAP</b> role there that
/// may authorize an app, and why one doesn't.
/// </summary>
public sealed class GdapCheck(MicrosoftApi api)
{
	/// <summary>
	/// Global Administrator, Privileged Role Administrator, Cloud Application Administrator and
	/// Application Administrator may grant application permissions, so only these authorize to
	/// grant our multi-tenant app at a customer (<i>…/grant-admin-consent?admin_hint</i>). An App
	/// has its fixed client id, so we check whether a security group of ours has such a role at
	/// the customer.
	/// </summary>
	private static readonly HashSet<string> ConsentRoles = new(StringComparer.OrdinalIgnoreCase)
	{
		"62e90394-69f5-4237-9190-012177145e10", // Global Administrator
		"e8611ab8-c189-46e8-94e1-60213ab1f814", // Privileged Role Administrator
		"158c047a-c907-4556-b7ef-446551a6b5f7", // Cloud Application Administrator
		"9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3", // Application Administrator
	};

	/// <summary>
	/// GDAP stores role definitions only as guids (directory role ids); the four
	/// consent roles get a readable name, everything else stays a guid.
	/// </summary>
	public static string RoleName(string roleDefinitionId) =>
		roleDefinitionId.ToLowerInvariant() switch
		{
			"62e90394-69f5-4237-9190-012177145e10" => Tr.T("Global Administrator"),
			"e8611ab8-c189-46e8-94e1-60213ab1f814" => Tr.T("Privileged Role Administrator"),
			"158c047a-c907-4556-b7ef-446551a6b5f7" => Tr.T("Cloud Application Administrator"),
			"9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3" => Tr.T("Application Administrator"),
			// The other roles a request asks for by default, so the page and the e-mail can name them.
			"fe930be7-5e62-47db-91af-98c3a49a38b1" => Tr.T("User Administrator"),
			"fdd7a751-b60b-444a-984c-02652fe8fa1c" => Tr.T("Groups Administrator"),
			"c4e39bd9-1100-46d3-8c65-fb160da0071f" => Tr.T("Authentication Administrator"),
			"4d6ac14f-3453-41d0-bef9-a3e0c569773a" => Tr.T("License Administrator"),
			"29232cdf-9323-42fd-ade2-1d097af3e4de" => Tr.T("Exchange Administrator"),
			"f28a1f50-f6e7-4571-818b-6a12f2af6b6c" => Tr.T("SharePoint Administrator"),
			"69091246-20e8-4a56-aa4d-066075b2a7a8" => Tr.T("Teams Administrator"),
			"f2ef992c-3afb-46b9-b7cf-a126ee74c451" => Tr.T("Global Reader"),
			"88d8e3e3-8f55-4a1e-953a-9b9898b8876b" => Tr.T("Directory Readers"),
			"729827e3-9c14-49f7-bb1b-9608f156bbb8" => Tr.T("Helpdesk Administrator"),
			"7be44c8a-adaf-4e2a-84d6-ab2649e08a13" => Tr.T("Privileged Authentication Administrator"),
			var rest => rest,
		};

	/// <summary>A security group of ours with an approved GDAP role at the customer.</summary>
	public sealed record ConsentGroup(string Id, string Name, IReadOnlyList<string> Roles, bool IsMember);

	/// <summary>
	/// The consent path: which security group of ours has which authorizing role at the customer.
	/// The groups come from the active relationship's access assignments, filtered to
	/// <see cref="ConsentRoles"/>; the group's name is looked up separately because an assignment
	/// only carries the id of its access container (<i>Graph security group</i>).
	/// <see cref="ConsentGroup.IsMember"/> says whether <i>we</i> are transitively in the group —
	/// only then can we grant consent this way. Sorted by name.
	/// </summary>
	public async Task<List<ConsentGroup>> ConsentGroupsAsync(string customerId)
	{
		// Every delegated admin relationship of ours is fetched, since the customer is filtered
		// locally, below, and not in the query.
		var relationships = (await api.GraphListAsync(
			"/tenantRelationships/delegatedAdminRelationships?$select=id,status,customer")).ToList();

		// Status is compared exactly, but the tenant id ignores case, like the set of group ids.
		var active = relationships
			.Where(r => r.Str("status") == "active"
			            && r["customer"].Str("tenantId").Equals(customerId, StringComparison.OrdinalIgnoreCase))
			.ToList();

		// The admin's own transitive group memberships decide which consent groups are usable.
		var myGroups = (await api.GraphListAsync(
				"/me/transitiveMemberOf/microsoft.graph.group?$select=id&$count=true", advanced: true))
			.Select(g => g.Str("id")).ToHashSet(StringComparer.OrdinalIgnoreCase);

		// Role ids collected per group over all active relationships with the customer.
		var roles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
		// A customer can have several active relationships; a group's roles from all of them merge
		// into one set.
		foreach (var relationship in active)
		{
			// Only active assignments count; a pending or removed one grants no role yet.
			var assignments = (await api.GraphListAsync(
				$"/tenantRelationships/delegatedAdminRelationships/{Uri.EscapeDataString(relationship.Str("id"))}" +
				"/accessAssignments?$select=status,accessContainer,accessDetails", 999)).Where(a => a.Str("status") == "active");
			foreach (var assignment in assignments)
			{
				var groupId = assignment["accessContainer"].Str("accessContainerId");
				// An assignment without unifiedRoles adds nothing, and roles outside ConsentRoles
				// are dropped, so a group only appears once it holds at least one consent role.
				foreach (var roleId in (assignment["accessDetails"]?["unifiedRoles"]?.AsArray() ?? new JsonArray())
				         .Select(r => r.Str("roleDefinitionId")).Where(ConsentRoles.Contains))
				{
					// The set is made on the first consent role only, so groups without one never
					// reach the name lookup.
					if (!roles.TryGetValue(groupId, out var set))
						roles[groupId] = set = new(StringComparer.OrdinalIgnoreCase);
					set.Add(roleId);
				}
			}
		}

		var result = new List<ConsentGroup>();
		// One Graph call per group; when several relationships share a group, its name is still
		// fetched only once.
		foreach (var (groupId, roleIds) in roles)
		{
			string name;
			try
			{
				var group = await api.GraphGetAsync($"/groups/{Uri.EscapeDataString(groupId)}?$select=displayName");
				name = group.Str("displayName");
			}
			catch (MicrosoftApiException)
			{
				// An unreadable group is left out of the list rather than failing the whole
				// answer.
				continue; // group deleted in the meantime or not readable
			}

			result.Add(new ConsentGroup(groupId, name,
				roleIds.Select(RoleName).ToList(), myGroups.Contains(groupId)));
		}

		// Sorting in the current culture matches the order the names are shown in.
		return result.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>Flattens unifiedRoles into the role ids that are present.</summary>
	internal static IEnumerable<string> AssignedRoles(JsonNode? details) =>
		(details?["unifiedRoles"]?.AsArray() ?? new JsonArray()).Select(r => r.Str("roleDefinitionId"));

	/// <summary>
	/// Customer → short real cause why app permissions couldn't be authorized <i>(best effort;
	/// Partner Center's own reason stays the fallback).</i>
	/// The customer side of the same relationships as above: which relationship, which role in it,
	/// which groups of ours hold it, are we in any of those groups (transitively).
	/// </summary>
	public async Task<Dictionary<string, string>> ExplainAsync(IEnumerable<string> customerIds)
	{
		var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// One list call covers all customers; each customer is then matched in memory, without a
		// call of its own.
		var relationships = (await api.GraphListAsync(
			"/tenantRelationships/delegatedAdminRelationships?$select=id,displayName,status,endDateTime,customer,accessDetails")).ToList();

		// Every group our admin is transitively a member of — that's "groups which we are part of".
		var myGroups = (await api.GraphListAsync(
				"/me/transitiveMemberOf/microsoft.graph.group?$select=id&$count=true", advanced: true))
			.Select(g => g.Str("id")).ToHashSet(StringComparer.OrdinalIgnoreCase);

		foreach (var customerId in customerIds)
		{
			// The null-tolerant test with == true skips a relationship without a customer instead
			// of throwing.
			var mine = relationships.Where(r => r?["customer"].Str("tenantId").Equals(customerId, StringComparison.OrdinalIgnoreCase) == true).ToList();
			// Each customer gets an entry, so a caller can look up any id it passed in.
			result[customerId] = await ExplainOneAsync(mine, myGroups);
		}

		return result;
	}

	private async Task<string> ExplainOneAsync(List<JsonNode> relationships, HashSet<string> myGroups)
	{
		// No relationship at all is reported first, ahead of any status reason.
		if (relationships.Count == 0)
			return Tr.T("There is no GDAP relationship with this customer in Partner Center (perhaps only a reseller relationship).");

		var active = relationships.Where(r => r.Str("status") == "active").ToList();
		if (active.Count == 0)
		{
			// The endDateTime strings are ISO timestamps, so ordering them as text picks the
			// latest; the status shown is that relationship's.
			var latest = relationships.OrderByDescending(r => r.Str("endDateTime")).First();
			// A missing or unparseable end date shows as an empty date instead of failing.
			var end = DateTimeOffset.TryParse(latest.Str("endDateTime"), out var e) ? e.LocalDateTime.ToString("d") : "";
			return latest.Str("status") switch
			{
				"expired" => Tr.T("The GDAP relationship expired on {0}.", end),
				"approvalPending" or "created" => Tr.T("The GDAP relationship is still waiting for the customer's approval."),
				"terminated" or "terminating" or "terminationRequested" => Tr.T("The GDAP relationship was ended."),
				var status => Tr.T("The GDAP relationship isn't active ({0}).", status),
			};
		}

		// This test uses the roles on the relationship itself; assignments are only fetched once
		// one of them holds a consent role.
		if (!active.SelectMany(r => ConsentRoles.Intersect(AssignedRoles(r["accessDetails"]))).Any())
			return Tr.T("The GDAP relationship has no role that may authorize apps (for example Cloud Application Administrator).");

		// The assignments name the groups that hold the roles.
		var anyGroup = false;
		foreach (var relationship in active)
		{
			var assignments = await api.GraphListAsync(
				$"/tenantRelationships/delegatedAdminRelationships/{Uri.EscapeDataString(relationship.Str("id"))}/accessAssignments?$select=status,accessContainer,accessDetails", 999);
			// A group only counts when its active assignment carries a consent role; being in a
			// group with other roles doesn't help.
			var withRoles = assignments.Where(a => a.Str("status") == "active" &&
				ConsentRoles.Intersect(AssignedRoles(a?["accessDetails"])).Any()).ToList();
			// The flag separates "a group exists but we aren't in it" from "no group has the role"
			// in the final message.
			anyGroup |= withRoles.Count > 0;
			// The first usable group ends the search: the setup is right, so Partner Center's
			// refusal is put down to timing.
			if (withRoles.Any(a => myGroups.Contains(a?["accessContainer"].Str("accessContainerId") ?? "")))
				return Tr.T("The GDAP relationship looks right; Partner Center refused anyway. Try again later.");
		}

		return anyGroup
			? Tr.T("Your account isn't in the security group that has a role for authorizing apps at this customer.")
			: Tr.T("No security group of yours has been given a role at this customer that may authorize apps.");
	}
}
