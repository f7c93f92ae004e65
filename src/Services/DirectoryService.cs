using System.Text.Json.Nodes;

namespace TenantSupport365.Services;

/// <summary>Users, groups, licences and sign-in methods of the selected tenant, through Microsoft Graph. Every change
/// is written to the audit log.</summary>
public sealed class DirectoryService(MicrosoftApi api, AuditLog audit)
{
    public Task<List<(string Name, string Upn)>> GlobalAdminsAsync() => throw new NotImplementedException("issue 4");
    public Task<List<UserRow>> UsersAsync(string? q, int max) => throw new NotImplementedException("issue 5");
    public Task<List<GroupRow>> GroupsAsync(string? q) => throw new NotImplementedException("issue 5");
    public static string KindText(string kind) => throw new NotImplementedException("issue 5");
    public Task<GroupRow> GroupAsync(string id) => throw new NotImplementedException("issue 5");
    public Task<List<MemberRow>> MembersAsync(string groupId, string relation) => throw new NotImplementedException("issue 5");
    public Task<JsonNode> UserAsync(string idOrUpn) => throw new NotImplementedException("issue 5");
    public Task AddMemberAsync(string groupId, string groupName, string relation, string objectId, string label) => throw new NotImplementedException("issue 5");
    public Task RemoveMemberAsync(string groupId, string groupName, string relation, string objectId, string label) => throw new NotImplementedException("issue 5");
    public Task<string> CreateGroupAsync(string name, string? description, string alias, bool m365, bool privateGroup) => throw new NotImplementedException("issue 5");
    public Task UpdateGroupAsync(string id, string name, string? description) => throw new NotImplementedException("issue 5");
    public Task DeleteGroupAsync(string id, string name) => throw new NotImplementedException("issue 5");
    public Task<(string Name, List<string> Domains, string? Default)> OrganizationAsync() => throw new NotImplementedException("issue 5");
    public Task<(string Id, string Password)> CreateUserAsync(UserForm form) => throw new NotImplementedException("issue 5");
    public Task UpdateUserAsync(string id, UserForm form) => throw new NotImplementedException("issue 5");
    public Task<string> ResetPasswordAsync(string id, string upn, string? chosen, bool mustChange) => throw new NotImplementedException("issue 5");
    public Task<List<string>> ResetSignInMethodsAsync(string id, string upn) => throw new NotImplementedException("issue 5");
    public Task SignOutEverywhereAsync(string id, string upn) => throw new NotImplementedException("issue 5");
    public Task SetEnabledAsync(string id, string upn, bool enabled) => throw new NotImplementedException("issue 5");
    public Task DeleteUserAsync(string id, string upn) => throw new NotImplementedException("issue 5");
    public Task<List<SkuRow>> SkusAsync() => throw new NotImplementedException("issue 5");
    public Task<HashSet<string>> UserSkuIdsAsync(string id) => throw new NotImplementedException("issue 5");
    public Task<List<GroupRow>> UserGroupsAsync(string id) => throw new NotImplementedException("issue 5");
    public Task<List<SignInMethod>> SignInMethodsAsync(string id) => throw new NotImplementedException("issue 5");
    public Task SetLicencesAsync(string id, string upn, IEnumerable<string> add, IEnumerable<string> remove, Dictionary<string, string> names) => throw new NotImplementedException("issue 5");
    public Task<PersonProfile> ProfileAsync(string idOrUpn) => throw new NotImplementedException("issue 5");
    public Task<List<(string TenantId, string Name)>> GdapCustomersAsync() => throw new NotImplementedException("issue 8");
}
