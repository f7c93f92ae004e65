/*
 * Reads a tenant's sign-in security state through Microsoft Graph and condenses it into a red,
 * orange or green verdict. ReadAsync runs its reads in sequence: security defaults, enabled
 * Conditional Access policies, members of one directory role, and up to MaxUsers licensed enabled
 * members. It then batch-fetches authentication methods for the union of those admins and people.
 * Any read that throws MicrosoftApiException leaves its value null or empty and adds a translated
 * label to the shared unknown list, so the rest still runs. The Result record carries these facts,
 * and its Verdict method grades them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

public static class SecurityOverview
{
    /// <summary>The most users read out — more gives little extra overview.</summary>
    public const int MaxUsers = 300;

    /// <summary>
    /// Returns the Result boxed as object; GetRequiredService throws if MicrosoftApi isn't
    /// registered.
    /// </summary>
    public static async Task<object> ReadAsync(IServiceProvider services, TenantEntry customer)
    {
        var api = services.GetRequiredService<MicrosoftApi>();
        var unknown = new List<string>();

        // Null means not read, which is distinct from false meaning switched off; the three-state
        // checks further down depend on that difference.
        bool? defaults = null;
        try
        {
            var p = await api.GraphGetAsync("/policies/identitySecurityDefaultsEnforcementPolicy?$select=isEnabled");
            defaults = p.Bool("isEnabled");
        }
        catch (MicrosoftApiException) { unknown.Add(Tr.T("security defaults")); }

        int? policiesOn = null;
        bool mfaPolicy = false;
        bool legacyPolicy = false;
        try
        {
            // Only policies whose state is exactly "enabled" are kept, and policiesOn counts just
            // those.
            var policies = (await api.GraphListAsync("/identity/conditionalAccess/policies?$select=displayName,state,conditions,grantControls"))
                .Where(p => p.Str("state") == "enabled")
                .ToList();
            policiesOn = policies.Count;

            foreach (var p in policies)
            {
                var grants = p["grantControls"]?["builtInControls"]?.AsArray() ?? [];
                var controls = grants.Select(c => c?.GetValue<string>() ?? "").ToList();
                var users = p["conditions"]?["users"]?["includeUsers"]?.AsArray() ?? [];
                bool forAll = users.Any(u => u?.GetValue<string>() == "All");
                var clients = p["conditions"]?["clientAppTypes"]?.AsArray() ?? [];
                var apps = clients.Select(a => a?.GetValue<string>() ?? "").ToList();

                // A policy counts as requiring MFA only when its included users contain "All" and
                // it grants the built-in "mfa" control or carries an authenticationStrength
                // object; a policy for chosen groups doesn't count.
                if (forAll && (controls.Contains("mfa") || p["grantControls"]?["authenticationStrength"] is JsonObject))
                {
                    mfaPolicy = true;
                }
                // Legacy sign-in counts as blocked when a policy has a "block" control and targets
                // exchangeActiveSync or other clients; its user scope isn't checked.
                if (controls.Contains("block") && (apps.Contains("exchangeActiveSync") || apps.Contains("other")))
                {
                    legacyPolicy = true;
                }
            }
        }
        catch (MicrosoftApiException)
        {
            // Without any policy read, no claim can be made.
            if (defaults != true) { unknown.Add(Tr.T("Conditional Access")); }
        }

        // True if defaults are on or a matching policy exists; false only when both reads
        // succeeded and neither holds; otherwise null. Example: defaults read as false but the
        // policy read failed gives null, not false.
        bool? mfaRequired = defaults == true || mfaPolicy ? true
            : defaults is not null && policiesOn is not null ? false
            : null;
        bool? legacyBlocked = defaults == true || legacyPolicy ? true
            : defaults is not null && policiesOn is not null ? false
            : null;

        var admins = new List<(string Id, string Name)>();
        try
        {
            var members = await api.GraphListAsync("/directoryRoles(roleTemplateId='62e90394-69f5-4237-9190-012177145e10')/members/microsoft.graph.user?$select=id,displayName,userPrincipalName,accountEnabled,userType");
            // Disabled accounts and guests are dropped; each entry pairs the id with "displayName
            // (userPrincipalName)" for display.
            admins = members
                .Where(u => u.Bool("accountEnabled") && u.Str("userType") != "Guest")
                .Select(u => (u.Str("id"), $"{u.Str("displayName")} ({u.Str("userPrincipalName")})"))
                .ToList();
        }
        catch (MicrosoftApiException) { unknown.Add(Tr.T("Global Administrators")); }

        var people = new List<(string Id, string Name)>();
        bool truncated = false;
        try
        {
            // The filter keeps enabled members with at least one licence; MaxUsers + 1 is passed
            // as the upper limit of items to read.
            var users = await api.GraphListAsync(
                "/users?$filter=accountEnabled eq true and userType eq 'Member' and assignedLicenses/$count ne 0" +
                "&$count=true&$select=id,displayName,userPrincipalName", MaxUsers + 1, advanced: true);
            // 301 is read so it is clear whether there are really more; only 300 are kept.
            truncated = users.Count > MaxUsers;
            people = users.Take(MaxUsers)
                .Select(u => (u.Str("id"), $"{u.Str("displayName")} ({u.Str("userPrincipalName")})"))
                .ToList();
        }
        catch (MicrosoftApiException) { unknown.Add(Tr.T("licensed people")); }

        // The ones to check: admins and everyone who can sign in (enabled,
        // actual member with a licence).
        var check = people.Concat(admins).DistinctBy(u => u.Id).ToList();
        // Ends up holding the ids of checked users whose methods show nothing beyond a password.
        var withoutMfa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int checkedCount = 0;
        // With no one to check, no batch is sent and checkedCount stays 0.
        if (check.Count > 0)
        {
            try
            {
                var results = await api.GraphBatchGetAsync(check.Select(u => $"/users/{u.Id}/authentication/methods").ToList());
                foreach (var (id, _) in check)
                {
                    // Results are keyed by the exact request path built for the batch, so both
                    // path strings must match; a missing body is skipped and not counted as
                    // checked.
                    var body = results.GetValueOrDefault($"/users/{id}/authentication/methods");
                    if (body is null) { continue; }
                    checkedCount++;
                    var methods = body["value"]?.AsArray() ?? [];
                    // "passwordAuthenticationMethod" is there for everyone and says nothing.
                    var odataTypes = methods.Select(m => m.Str("@odata.type")).ToList();
                    // Empty type strings are ignored, so a user with only a password method, or
                    // with no methods at all, lands in withoutMfa.
                    bool real = odataTypes.Any(m => m.Length > 0 && !m.EndsWith("passwordAuthenticationMethod", StringComparison.OrdinalIgnoreCase));
                    if (!real) { withoutMfa.Add(id); }
                }
                // Example: 10 to check and 8 bodies returned adds "sign-in methods of 2 people" to
                // unknown.
                if (checkedCount < check.Count)
                {
                    unknown.Add(Tr.T("sign-in methods of {0} people", check.Count - checkedCount));
                }
            }
            catch (MicrosoftApiException) { unknown.Add(Tr.T("sign-in methods")); }
        }

        // Both without-MFA lists come from the same set, so an admin who is also a licensed member
        // appears in each.
        return new Result(
            defaults, policiesOn, mfaRequired, legacyBlocked,
            admins.Select(a => a.Name).ToList(),
            admins.Where(a => withoutMfa.Contains(a.Id)).Select(a => a.Name).ToList(),
            people.Where(p => withoutMfa.Contains(p.Id)).Select(p => p.Name).ToList(),
            checkedCount,
            truncated,
            unknown);
    }

    public sealed record Result(
        bool? SecurityDefaults, int? PoliciesOn, bool? MfaRequired, bool? LegacyBlocked,
        List<string> GlobalAdmins, List<string> AdminsWithoutMfa, List<string> PeopleWithoutMfa,
        int PeopleChecked, bool Truncated, List<string> Unknown)
    {
        /// <summary>
        /// No grade of its own: red, orange or green is the scale.
        /// Unknown data alone do not become red (a wrongly shown problem
        /// burns more trust than a missing check), only mentioned as "Unknown".
        /// </summary>
        public (string Grade, List<string> Gaps) Verdict()
        {
            // Any problem makes the grade red; warnings, including unreadable items, are only
            // appended after problems.
            var problems = new List<string>();
            var warnings = new List<string>();

            // Compared with false, so an undecided null raises nothing here.
            if (MfaRequired == false)
            {
                problems.Add(Tr.T("MFA isn't required (no security defaults, no Conditional Access policy for everyone)"));
            }
            if (AdminsWithoutMfa.Count > 0)
            {
                problems.Add(Tr.T("{0} Global Administrators without MFA", AdminsWithoutMfa.Count));
            }
            // Zero admins, as after a failed role read, triggers neither this nor the single-admin
            // warning.
            if (GlobalAdmins.Count > 4)
            {
                problems.Add(Tr.T("{0} Global Administrators (Microsoft advises 2 to 4)", GlobalAdmins.Count));
            }
            if (PeopleWithoutMfa.Count > 0)
            {
                warnings.Add(Tr.T("{0} people without MFA", PeopleWithoutMfa.Count));
            }
            if (LegacyBlocked == false)
            {
                warnings.Add(Tr.T("Old sign-in methods (without MFA) aren't blocked"));
            }
            if (GlobalAdmins.Count == 1)
            {
                warnings.Add(Tr.T("Only 1 Global Administrator (a second prevents a lock-out)"));
            }
            warnings.AddRange(Unknown.Select(u => Tr.T("Not readable: {0}", u)));

            // Example: one admin without MFA and three people without MFA gives red, with the
            // admin gap listed before the people warning; with no problems and one unreadable item
            // the grade is orange.
            if (problems.Count > 0) { return ("red", problems.Concat(warnings).ToList()); }
            return warnings.Count > 0 ? ("orange", warnings) : ("green", []);
        }
    }

}

/// <summary>One site.</summary>
public sealed record SiteRow(string Id, string Name, string Url);
