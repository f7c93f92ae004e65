using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>Users, groups, licences and sign-in methods of the selected tenant, through Microsoft Graph. Every change
/// is written to the audit log.</summary>
public sealed class DirectoryService(MicrosoftApi api, AuditLog audit)
{
    private const string UserFields = "id,displayName,userPrincipalName,mail,accountEnabled,jobTitle,department,userType";
    private const string GroupFields = "id,displayName,description,mail,groupTypes,securityEnabled,mailEnabled";

    /// <summary>The enabled member accounts holding Global Administrator, by name; none while the role was never switched on.</summary>
    public async Task<List<(string Name, string Upn)>> GlobalAdminsAsync()
    {
        try
        {
            var admins = await api.GraphListAsync("/directoryRoles(roleTemplateId='62e90394-69f5-4237-9190-012177145e10')/members/microsoft.graph.user?$select=displayName,userPrincipalName,accountEnabled,userType");
            return admins.Where(u => u.Bool("accountEnabled") && u.Str("userType") != "Guest")
                .Select(u => (u.Str("displayName"), u.Str("userPrincipalName")))
                .OrderBy(u => u.Item1, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (MicrosoftApiException ex) when (ex.Status == HttpStatusCode.NotFound) { return []; }
    }

    /// <summary>Users sorted by name; a search text looks in the name, the mail address and the sign-in name.</summary>
    public async Task<List<UserRow>> UsersAsync(string? q, int max)
    {
        var search = string.IsNullOrWhiteSpace(q) ? "" : MicrosoftApi.Search(q, "displayName", "mail", "userPrincipalName");
        var users = await api.GraphListAsync("/users?$select=" + UserFields + "&$top=999" + search, max, advanced: search.Length > 0);
        return users.Select(u => new UserRow(u.Str("id"), u.Str("displayName"), u.Str("userPrincipalName"), u.Str("mail"),
                u.Bool("accountEnabled"), u.Str("jobTitle"), u.Str("department"), u.Str("userType")))
            .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Groups sorted by name; a search text looks in the name and the mail address.</summary>
    public async Task<List<GroupRow>> GroupsAsync(string? q)
    {
        var search = string.IsNullOrWhiteSpace(q) ? "" : MicrosoftApi.Search(q, "displayName", "mail");
        var groups = await api.GraphListAsync("/groups?$select=" + GroupFields + "&$top=999" + search, advanced: search.Length > 0);
        return groups.Select(Group).OrderBy(g => g.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The kind of a group as Graph describes it: Unified is Microsoft 365, otherwise by its security and mail flags.</summary>
    private static GroupRow Group(JsonNode? g) => new(g.Str("id"), g.Str("displayName"), g.Str("description"), g.Str("mail"),
        g.Strings("groupTypes").Contains("Unified", StringComparer.OrdinalIgnoreCase) ? "Microsoft 365"
        : g.Bool("securityEnabled") ? (g.Bool("mailEnabled") ? "Mail-enabled security" : "Security")
        : "Distribution list");

    /// <summary>The kind of a group in words for the page.</summary>
    public static string KindText(string kind) => kind switch
    {
        "Microsoft 365" => Tr.T("Microsoft 365 group"),
        "Security" => Tr.T("Security group"),
        "Mail-enabled security" => Tr.T("Mail-enabled security group"),
        "Distribution list" => Tr.T("Distribution list"),
        _ => kind
    };

    public async Task<GroupRow> GroupAsync(string id)
        => Group(await api.GraphGetAsync("/groups/" + Uri.EscapeDataString(id) + "?$select=" + GroupFields));

    /// <summary>The members or the owners of a group; Type is the kind of object (user, group, device, ...).</summary>
    public async Task<List<MemberRow>> MembersAsync(string groupId, string relation)
    {
        var list = await api.GraphListAsync($"/groups/{Uri.EscapeDataString(groupId)}/{relation}?$select=id,displayName,userPrincipalName&$top=999");
        return list.Select(m => new MemberRow(m.Str("id"), m.Str("displayName"), m.Str("userPrincipalName"),
                m.Str("@odata.type").Replace("#microsoft.graph.", "")))
            .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>One user by object id or sign-in name, with the fields the pages show.</summary>
    public async Task<JsonNode> UserAsync(string idOrUpn)
        => (await api.GraphGetAsync("/users/" + Uri.EscapeDataString(idOrUpn) + "?$select=" + UserFields
            + ",givenName,surname,officeLocation,mobilePhone,companyName,usageLocation"))!;

    public async Task AddMemberAsync(string groupId, string groupName, string relation, string objectId, string label)
    {
        await api.GraphSendAsync(HttpMethod.Post, $"/groups/{Uri.EscapeDataString(groupId)}/{relation}/$ref",
            new JsonObject { ["@odata.id"] = MicrosoftApi.Graph + "/directoryObjects/" + objectId });
        audit.Write(relation == "owners" ? "Owner added to group" : "Member added to group", groupName, label);
    }

    public async Task RemoveMemberAsync(string groupId, string groupName, string relation, string objectId, string label)
    {
        await api.GraphSendAsync(HttpMethod.Delete, $"/groups/{Uri.EscapeDataString(groupId)}/{relation}/{Uri.EscapeDataString(objectId)}/$ref");
        audit.Write(relation == "owners" ? "Owner removed from group" : "Member removed from group", groupName, label);
    }

    /// <summary>A Microsoft 365 group (mail-enabled, private or public), else a security group without mail. Without an
    /// alias the mail name is made from the group's name.</summary>
    public async Task<string> CreateGroupAsync(string name, string? description, string alias, bool m365, bool privateGroup)
    {
        if (string.IsNullOrWhiteSpace(alias)) alias = new string(name.Where(char.IsAsciiLetterOrDigit).ToArray());
        var body = new JsonObject
        {
            ["displayName"] = name,
            ["mailNickname"] = alias.Length > 0 ? alias : "group" + RandomNumberGenerator.GetHexString(6, true),
            ["mailEnabled"] = m365,
            ["securityEnabled"] = !m365,
            ["groupTypes"] = m365 ? new JsonArray("Unified") : new JsonArray()
        };
        // Graph refuses an empty description; none is sent then.
        if (!string.IsNullOrWhiteSpace(description)) body["description"] = description;
        if (m365) body["visibility"] = privateGroup ? "Private" : "Public";
        var made = await api.GraphSendAsync(HttpMethod.Post, "/groups", body);
        audit.Write("Group created", name, m365 ? "Microsoft 365" : "Security");
        return made.Str("id");
    }

    public async Task UpdateGroupAsync(string id, string name, string? description)
    {
        await api.GraphSendAsync(HttpMethod.Patch, "/groups/" + Uri.EscapeDataString(id),
            new JsonObject { ["displayName"] = name, ["description"] = string.IsNullOrWhiteSpace(description) ? null : description });
        audit.Write("Group saved", name, description);
    }

    public async Task DeleteGroupAsync(string id, string name)
    {
        await api.GraphSendAsync(HttpMethod.Delete, "/groups/" + Uri.EscapeDataString(id));
        audit.Write("Group deleted", name);
    }

    /// <summary>The organisation's name, its verified domains and the default one.</summary>
    public async Task<(string Name, List<string> Domains, string? Default)> OrganizationAsync()
    {
        var org = (await api.GraphListAsync("/organization?$select=displayName,verifiedDomains")).FirstOrDefault();
        var domains = org?["verifiedDomains"]?.AsArray() ?? [];
        return (org.Str("displayName"), domains.Select(d => d.Str("name")).ToList(),
            domains.FirstOrDefault(d => d.Bool("isDefault")).Str("name") is { Length: > 0 } d ? d : null);
    }

    /// <summary>Creates an enabled user with a generated password they must change at the first sign-in.</summary>
    public async Task<(string Id, string Password)> CreateUserAsync(UserForm form)
    {
        var password = NewPassword();
        var body = Fields(form);
        body["accountEnabled"] = true;
        body["userPrincipalName"] = form.UserPrincipalName;
        body["mailNickname"] = form.UserPrincipalName.Split('@')[0];
        body["passwordProfile"] = new JsonObject { ["forceChangePasswordNextSignIn"] = true, ["password"] = password };
        // Graph wants no nulls when creating, only the fields that have a value.
        foreach (var empty in body.Where(p => p.Value is null).Select(p => p.Key).ToList()) body.Remove(empty);
        var made = await api.GraphSendAsync(HttpMethod.Post, "/users", body);
        audit.Write("User created", form.UserPrincipalName, form.DisplayName);
        return (made.Str("id"), password);
    }

    /// <summary>Saves the staff fields; an emptied field is cleared (Graph takes null there, not an empty text).</summary>
    public async Task UpdateUserAsync(string id, UserForm form)
    {
        await api.GraphSendAsync(HttpMethod.Patch, "/users/" + Uri.EscapeDataString(id), Fields(form));
        audit.Write("User saved", form.UserPrincipalName, form.DisplayName);
    }

    private static JsonObject Fields(UserForm f)
    {
        static string? V(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        return new JsonObject
        {
            ["displayName"] = f.DisplayName.Trim(), ["givenName"] = V(f.GivenName), ["surname"] = V(f.Surname),
            ["jobTitle"] = V(f.JobTitle), ["department"] = V(f.Department), ["officeLocation"] = V(f.OfficeLocation),
            ["mobilePhone"] = V(f.MobilePhone), ["companyName"] = V(f.CompanyName), ["usageLocation"] = V(f.UsageLocation)?.ToUpperInvariant()
        };
    }

    /// <summary>A password that is strong and easy to read aloud: four blocks like "Kav7-Rum3-...", no look-alike characters.</summary>
    private static string NewPassword()
    {
        string Block() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 1)
            + RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyz", 2) + RandomNumberGenerator.GetString("23456789", 1);
        return string.Join("-", Block(), Block(), Block(), Block());
    }

    /// <summary>Sets a new password (a generated one when none is chosen) and returns it.</summary>
    public async Task<string> ResetPasswordAsync(string id, string upn, string? chosen, bool mustChange)
    {
        var password = chosen ?? NewPassword();
        await api.GraphSendAsync(HttpMethod.Patch, "/users/" + Uri.EscapeDataString(id), new JsonObject
        {
            ["passwordProfile"] = new JsonObject { ["forceChangePasswordNextSignIn"] = mustChange, ["password"] = password }
        });
        audit.Write("Password reset", upn, mustChange ? "must change it at the next sign-in" : null);
        return password;
    }

    /// <summary>Removes every sign-in method except the password and ends the sessions; returns what could not be removed.</summary>
    public async Task<List<string>> ResetSignInMethodsAsync(string id, string upn)
    {
        var failed = new List<string>();
        foreach (var m in (await SignInMethodsAsync(id)).Where(m => !m.IsPassword))
        {
            try { await api.GraphSendAsync(HttpMethod.Delete, $"/users/{Uri.EscapeDataString(id)}/authentication/{m.Collection}/{Uri.EscapeDataString(m.Id)}"); }
            catch (MicrosoftApiException ex) { failed.Add(m.Name + ": " + ex.Message); }
        }
        await api.GraphSendAsync(HttpMethod.Post, $"/users/{Uri.EscapeDataString(id)}/revokeSignInSessions");
        audit.Write("MFA reset", upn, failed.Count > 0 ? string.Join("; ", failed) : null);
        return failed;
    }

    public async Task SignOutEverywhereAsync(string id, string upn)
    {
        await api.GraphSendAsync(HttpMethod.Post, $"/users/{Uri.EscapeDataString(id)}/revokeSignInSessions");
        audit.Write("Signed out everywhere", upn);
    }

    /// <summary>Allows or blocks sign-in; blocking also ends the open sessions.</summary>
    public async Task SetEnabledAsync(string id, string upn, bool enabled)
    {
        await api.GraphSendAsync(HttpMethod.Patch, "/users/" + Uri.EscapeDataString(id), new JsonObject { ["accountEnabled"] = enabled });
        if (!enabled) await api.GraphSendAsync(HttpMethod.Post, $"/users/{Uri.EscapeDataString(id)}/revokeSignInSessions");
        audit.Write(enabled ? "Sign-in allowed" : "Sign-in blocked", upn);
    }

    public async Task DeleteUserAsync(string id, string upn)
    {
        await api.GraphSendAsync(HttpMethod.Delete, "/users/" + Uri.EscapeDataString(id));
        audit.Write("User deleted", upn);
    }

    /// <summary>The tenant's licences with their seats, by friendly name.</summary>
    public async Task<List<SkuRow>> SkusAsync()
    {
        var skus = await api.GraphListAsync("/subscribedSkus");
        return skus.Select(s => new SkuRow(s.Str("skuId"), SkuNames.Friendly(s.Str("skuPartNumber")), s.Str("skuPartNumber"),
                s["prepaidUnits"].Int("enabled"), s["prepaidUnits"].Int("warning"), s["prepaidUnits"].Int("suspended"), s.Int("consumedUnits")))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<HashSet<string>> UserSkuIdsAsync(string id)
    {
        var user = await api.GraphGetAsync("/users/" + Uri.EscapeDataString(id) + "?$select=assignedLicenses");
        return (user?["assignedLicenses"]?.AsArray() ?? []).Select(l => l.Str("skuId")).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The groups the user is a direct member of (directory roles and units left out).</summary>
    public async Task<List<GroupRow>> UserGroupsAsync(string id)
    {
        var all = await api.GraphListAsync($"/users/{Uri.EscapeDataString(id)}/memberOf?$select={GroupFields}&$top=999");
        return all.Where(o => o.Str("@odata.type") == "#microsoft.graph.group").Select(Group)
            .OrderBy(g => g.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<List<SignInMethod>> SignInMethodsAsync(string id)
        => (await api.GraphListAsync($"/users/{Uri.EscapeDataString(id)}/authentication/methods")).Select(Method).ToList();

    /// <summary>A method in words, with the collection under /authentication its removal goes to.</summary>
    private static SignInMethod Method(JsonNode m)
    {
        var type = m.Str("@odata.type").Replace("#microsoft.graph.", "");
        var (name, detail, collection) = type switch
        {
            "passwordAuthenticationMethod" => (Tr.T("Password"), "", "passwordMethods"),
            "microsoftAuthenticatorAuthenticationMethod" => (Tr.T("Microsoft Authenticator app"), m.Str("displayName"), "microsoftAuthenticatorMethods"),
            "phoneAuthenticationMethod" => (Tr.T("Phone (text message or call)"), m.Str("phoneNumber"), "phoneMethods"),
            "fido2AuthenticationMethod" => (Tr.T("Security key or passkey"), m.Str("displayName"), "fido2Methods"),
            "emailAuthenticationMethod" => (Tr.T("E-mail address"), m.Str("emailAddress"), "emailMethods"),
            "softwareOathAuthenticationMethod" => (Tr.T("Authenticator code app"), "", "softwareOathMethods"),
            "temporaryAccessPassAuthenticationMethod" => (Tr.T("Temporary access pass"), "", "temporaryAccessPassMethods"),
            "windowsHelloForBusinessAuthenticationMethod" => (Tr.T("Windows Hello"), m.Str("displayName"), "windowsHelloForBusinessMethods"),
            _ => (type, "", type.Replace("AuthenticationMethod", "Methods"))
        };
        return new SignInMethod(m.Str("id"), type, name, detail, collection, type == "passwordAuthenticationMethod");
    }

    /// <summary>Adds and removes licences in one call, with their names in the audit log.</summary>
    public async Task SetLicencesAsync(string id, string upn, IEnumerable<string> add, IEnumerable<string> remove, Dictionary<string, string> names)
    {
        List<string> plus = add.ToList(), minus = remove.ToList();
        if (plus.Count == 0 && minus.Count == 0) return;
        await api.GraphSendAsync(HttpMethod.Post, $"/users/{Uri.EscapeDataString(id)}/assignLicense", new JsonObject
        {
            ["addLicenses"] = new JsonArray(plus.Select(s => (JsonNode)new JsonObject { ["skuId"] = s, ["disabledPlans"] = new JsonArray() }).ToArray()),
            ["removeLicenses"] = new JsonArray(minus.Select(s => (JsonNode)JsonValue.Create(s)).ToArray())
        });
        string Name(string s) => names.GetValueOrDefault(s, s);
        audit.Write("Licences changed", upn, string.Join(", ", plus.Select(s => "+" + Name(s)).Concat(minus.Select(s => "-" + Name(s)))));
    }

    /// <summary>Everything a comparison shows of one person, read in one batch; a part that can't be read is named in
    /// Problems instead of failing the whole profile.</summary>
    public async Task<PersonProfile> ProfileAsync(string idOrUpn)
    {
        var u = "/users/" + Uri.EscapeDataString(idOrUpn);
        string[] paths = [u + "?$select=" + UserFields + ",officeLocation,companyName,usageLocation,createdDateTime",
            u + "/licenseDetails", u + "/memberOf?$select=id&$top=999", u + "/transitiveMemberOf?$select=id,displayName&$top=999",
            u + "/authentication/methods"];
        var got = await api.GraphBatchGetAsync(paths);
        var user = got.GetValueOrDefault(paths[0])
            ?? throw new MicrosoftApiException(HttpStatusCode.NotFound, Tr.T("{0} was not found.", idOrUpn));
        var p = new PersonProfile { Id = user.Str("id"), Name = user.Str("displayName"), Upn = user.Str("userPrincipalName") };
        p.Account[Tr.T("Sign-in")] = user.Bool("accountEnabled") ? Tr.T("allowed") : Tr.T("blocked");
        p.Account[Tr.T("Type")] = user.Str("userType");
        p.Account[Tr.T("Job title")] = user.Str("jobTitle");
        p.Account[Tr.T("Department")] = user.Str("department");
        p.Account[Tr.T("Office")] = user.Str("officeLocation");
        p.Account[Tr.T("Company")] = user.Str("companyName");
        p.Account[Tr.T("Country (for licences)")] = user.Str("usageLocation");

        JsonArray? Part(int i, string what)
        {
            if (got.GetValueOrDefault(paths[i])?["value"] is JsonArray a) return a;
            p.Problems.Add(Tr.T("{0} could not be read.", what));
            return null;
        }
        foreach (var l in Part(1, Tr.T("Licences")) ?? [])
        {
            p.Licences.Add(SkuNames.Friendly(l.Str("skuPartNumber")));
            foreach (var plan in l?["servicePlans"]?.AsArray() ?? [])
            {
                var name = ServicePlanNames.Friendly(plan.Str("servicePlanName"));
                p.Plans[name] = p.Plans.GetValueOrDefault(name) || plan.Str("provisioningStatus") != "Disabled";
            }
        }
        var direct = (Part(2, Tr.T("Groups and Teams")) ?? []).Select(o => o.Str("id")).ToHashSet();
        foreach (var o in Part(3, Tr.T("Groups and Teams")) ?? [])
        {
            if (o.Str("@odata.type") == "#microsoft.graph.directoryRole") p.Roles.Add(o.Str("displayName"));
            else if (o.Str("@odata.type") == "#microsoft.graph.group") p.Groups[o.Str("displayName")] = direct.Contains(o.Str("id"));
        }
        foreach (var m in (Part(4, Tr.T("Two-step sign-in (MFA)")) ?? []).Select(m => Method(m!)).Where(m => !m.IsPassword))
            p.Methods.Add(m.Name);
        return p;
    }

    /// <summary>The customers the signed-in partner has a GDAP relationship with, as tenant id and name.</summary>
    public async Task<List<(string TenantId, string Name)>> GdapCustomersAsync() =>
        (await api.GraphListAsync("/tenantRelationships/delegatedAdminCustomers?$select=tenantId,displayName"))
            .Select(c => (c.Str("tenantId"), c.Str("displayName"))).ToList();
}
