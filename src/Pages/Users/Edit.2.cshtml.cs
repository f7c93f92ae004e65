using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Users;

public class EditModel : TenantPageModel
{
    public EditModel(GraphService graph, AuthorizedCustomers customers, LicenceService licences) : base(graph, customers) { Licences = licences; }
    private readonly LicenceService Licences;

    [BindProperty(SupportsGet = true)] public string? Tenant { get; set; }
    [BindProperty(SupportsGet = true)] public string Id { get; set; } = "";

    /// <summary>
    /// The route value "new" switches every handler into create mode, so "new" cannot be used as a
    /// user id.
    /// </summary>
    public bool IsNew => Id == "new";
    public UserFormData Form { get; set; } = new();
    public List<string> Domains { get; set; } = new();

    public string UpnName { get; set; } = "";
    public string UpnDomain { get; set; } = "";
    public string? MethodsProblem { get; set; }
    /// <summary>approval / role / error: bepaalt de tekst in de beheerkaart.</summary>
    public string MethodsProblemKind { get; set; } = "";
    /// <summary>Wachtwoord of telefoon per knop. Voor op de pagina, want PRG verliest TempData.</summary>
    public string? PwFixResult { get; set; }
    public List<SignInMethod> Methods { get; set; } = new();
    public List<SkuRow> Skus { get; set; } = new();
    public HashSet<string> UserSkus { get; set; } = new();
    public List<TenantSupport365.Services.GroupRow> Groups { get; set; } = new();
    public bool Enabled { get; set; } = true;
    /// <summary>Gebruiker zit in de gevoelige groep (TenantSupport365-Privileged).</summary>
    public bool IsPrivileged => Groups.Any(g => g.IsPrivileged);
    public string UserType { get; set; } = "Member";

    public async Task<IActionResult> OnGetAsync()
    {
        // Every handler calls this first. A non-null result ends the handler before any Graph call
        // is made.
        var r = await StartAsync(Tenant);
        if (r != null) return r;

        Domains = await Graph.VerifiedDomainsAsync(HttpContext, ScopeGebruikers);

        if (IsNew)
        {
            Form = new UserFormData
            {
                PasswordProfile = new PasswordProfile { Password = "", ForceChangePasswordNextSignIn = true },
                AccountEnabled = true,
                UserType = "Member"
            };
            // The first verified domain is preselected. If the tenant has none, this stays empty,
            // and Save rejects the form until a domain is chosen.
            UpnDomain = Domains.FirstOrDefault() ?? "";
            Enabled = true;
            return Page();
        }

        var (user, _) = await Graph.GetUserAsync(HttpContext, Id, ScopeGebruikers);
        if (user == null) { TempData["Error"] = Tr.T("User not found or no access."); return RedirectToPage("/Users/Index"); }
        Form = new UserFormData
        {
            GivenName = user.GivenName, Surname = user.Surname, DisplayName = user.DisplayName,
            UserPrincipalName = user.UserPrincipalName, JobTitle = user.JobTitle,
            Department = user.Department, MobilePhone = user.MobilePhone, OfficeLocation = user.OfficeLocation,
            CompanyName = user.CompanyName, UsageLocation = user.UsageLocation, AccountEnabled = user.AccountEnabled
        };
        Enabled = user.AccountEnabled;
        // An empty type counts as Member, so the Guest badge shows only when Graph reports
        // "Guest".
        UserType = string.IsNullOrEmpty(user.UserType) ? "Member" : user.UserType;
        Methods = await Graph.GetSignInMethodsAsync(HttpContext, Id, ScopeGebruikers);
        var accs = await Graph.AccessAsync(HttpContext, ScopeGebruikers);
        // When this is set, the MFA card shows the kind-specific help ("approval", "role" or
        // other) instead of the method list.
        MethodsProblem = accs.AuthMethodsError;
        MethodsProblemKind = accs.AuthMethodsErrorKind;

        var (skus, _) = await Graph.GetTenantSkusAsync(HttpContext, ScopeGebruikers);
        Skus = Licences.Summarise(skus);
        // This is a set so the view can check each tenant SKU against the user's SKUs.
        UserSkus = (await Graph.GetUserSkuIdsAsync(HttpContext, Id, ScopeGebruikers)).ToHashSet();

        // Groups without an Id are dropped because each row links to the group page by Id. They
        // are sorted by Rank, then by name.
        Groups = (await Graph.GetUserGroupsAsync(HttpContext, Id, ScopeGebruikers))
            .Where(g => !string.IsNullOrEmpty(g.Id))
            .OrderBy(g => g.Rank).ThenBy(g => g.DisplayName)
            .Select(g => new GroupRow(g.Id!, g.DisplayName ?? "?",
                DirectoryService.GroupKind(g.MailEnabled ?? false, g.SecurityEnabled ?? false, g.GroupTypes), g.IsPrivileged))
            .ToList();
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(UserFormData Form, string? UpnName, string? UpnDomain)
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;

        // These checks run before the create/update split, so they apply to both.
        if (string.IsNullOrWhiteSpace(Form.GivenName) || string.IsNullOrWhiteSpace(Form.Surname) || string.IsNullOrWhiteSpace(Form.DisplayName))
        { TempData["Error"] = Tr.T("Fill in first name, last name and name."); return RedirectToPage(FormPage(Id)); }

        if (IsNew)
        {
            if (string.IsNullOrWhiteSpace(UpnName) || string.IsNullOrWhiteSpace(UpnDomain))
            { TempData["Error"] = Tr.T("Fill in the name and the domain of the sign-in name."); return RedirectToPage(FormPage(Id)); }
            Form.UserPrincipalName = $"{UpnName.Trim()}@{UpnDomain.Trim()}";
            Form.MailNickname = Form.UserPrincipalName.Split('@')[0];
            // The view posts no password field, so a new user normally gets a generated password.
            // It is kept in TempData so it survives the redirect.
            if (Form.PasswordProfile == null || string.IsNullOrEmpty(Form.PasswordProfile.Password))
            {
                var pw = GenerateGraphPassword();
                Form.PasswordProfile = new PasswordProfile { Password = pw, ForceChangePasswordNextSignIn = true };
                TempData["TempPassword"] = pw;
            }
            Form.AccountEnabled = true;
            var (newId, newMsg) = await Graph.CreateUserAsync(HttpContext, Form, ScopeGebruikers);
            if (newId == null) { TempData["Error"] = newMsg; return RedirectToPage(FormPage(Id)); }
            TempData["ShowTempPassword"] = true;
            TempData["Info"] = Tr.T("User {0} created. Copy the password now; it isn't shown again.", Form.DisplayName);
            // Licences need the new id, so they are applied only after the user exists. A licence
            // failure only adds a warning; the user stays created.
            var licMsgNew = await Licences.ApplyFormSkusAsync(HttpContext, newId!, HttpContext.Request.Form, ScopeGebruikers);
            if (licMsgNew != null) TempData["Warn"] = licMsgNew;
            // This redirects to the new user's own page, not the "new" route.
            return RedirectToPage(FormPage(newId));
        }

        var ok = await Graph.UpdateUserAsync(HttpContext, Id, Form, ScopeGebruikers);
        TempData[ok ? "Info" : "Error"] = ok ? Tr.T("Saved.") : Tr.T("Saving failed.");
        if (ok)
        {
            // Licences are applied only after the profile update succeeds.
            var licMsg = await Licences.ApplyFormSkusAsync(HttpContext, Id, HttpContext.Request.Form, ScopeGebruikers);
            if (licMsg != null) { TempData["Warn"] = licMsg; return RedirectToPage(FormPage(Id)); }
        }
        return RedirectToPage(FormPage(Id));
    }

    public async Task<IActionResult> OnPostPasswordAsync(string? ownPassword, bool mustChange = true)
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        // The own-password input is disabled unless "own" is chosen, and browsers don't post
        // disabled inputs. So the automatic mode arrives empty and gets a generated password.
        var pw = string.IsNullOrEmpty(ownPassword) ? GenerateGraphPassword() : ownPassword;
        var name = Form.DisplayName ?? "";
        TempData[await Graph.SetPasswordAsync(HttpContext, Id, pw, mustChange, ScopeGebruikers) ? "Info" : "Error"] =
            Graph.LastError ?? Tr.T("Password couldn't be changed.");
        // Nieuw met de PRG-staart gaat het wachtwoord kwijt. Daarom op de pagina zelf.
        PwFixResult = Tr.T("New password for {0}", name) + ": " + pw;
        return Page();
    }

    public async Task<IActionResult> OnPostResetMfaAsync()
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        var name = Form.DisplayName ?? "";
        // The result goes into PwFixResult and the handler returns Page(), so the message appears
        // on this response without a redirect.
        PwFixResult = await Graph.ResetMfaAsync(HttpContext, Id, ScopeGebruikers)
            ? Tr.T("{0} has to set up sign-in again at the next sign-in. Their new phone and authenticator are requested on the next page.", name)
            : Tr.T("MFA couldn't be reset.");
        return Page();
    }

    public async Task<IActionResult> OnPostSignOutAsync()
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        TempData[await Graph.RevokeSessionsAsync(HttpContext, Id, ScopeGebruikers) ? "Info" : "Error"] =
            Graph.LastError ?? Tr.T("Signing out failed.");
        return RedirectToPage(new { tenant = Tenant, id = Id });
    }

    public async Task<IActionResult> OnPostEnabledAsync(bool enabled)
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        TempData[await Graph.SetEnabledAsync(HttpContext, Id, enabled, ScopeGebruikers) ? "Info" : "Error"] =
            Graph.LastError ?? Tr.T("Blocking sign-in failed.");
        return RedirectToPage(new { tenant = Tenant, id = Id });
    }

    public async Task<IActionResult> OnPostLicencesAsync()
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        var (user, _) = await Graph.GetUserAsync(HttpContext, Id, ScopeGebruikers);
        // The country is read fresh from Graph rather than from the posted form, so a country
        // typed but not yet saved doesn't count.
        if (string.IsNullOrWhiteSpace(user?.UsageLocation))
        { TempData["Error"] = Tr.T("Fill in the country first: Microsoft won't assign a licence without it."); return RedirectToPage(FormPage(Id)); }
        var licMsg = await Licences.ApplyFormSkusAsync(HttpContext, Id, HttpContext.Request.Form, ScopeGebruikers);
        if (licMsg != null) TempData["Warn"] = licMsg; else TempData["Info"] = Tr.T("Saved.");
        return RedirectToPage(FormPage(Id));
    }

    public async Task<IActionResult> OnPostDeleteAsync()
    {
        var r = await StartAsync(Tenant);
        if (r != null) return r;
        TempData[await Graph.DeleteUserAsync(HttpContext, Id, ScopeGebruikers) ? "Info" : "Error"] =
            Graph.LastError ?? Tr.T("Deleting failed.");
        // After deletion this user's page can no longer load, so the handler returns to the list.
        return RedirectToPage("/Users/Index");
    }
}
