using System.Text.Json.Nodes;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TenantSupport365.Pages.Users;

/// <summary>View and change a user: staff fields, access, groups, licences, passwords, MFA, sign-out.</summary>
public class EditModel : AppPageModel
{
    public EditModel(DirectoryService directory, MicrosoftApi api) { _directory = directory; _api = api; }
    private readonly DirectoryService _directory;
    private readonly MicrosoftApi _api;

    [BindProperty(SupportsGet = true)] public string? Id { get; set; }      // user Object ID

    /// <summary>Fields of the form, shared by the new-user and edit pages.</summary>
    [BindProperty] public UserForm Form { get; set; } = new();
    [BindProperty] public string? UpnName { get; set; }      // e-mail name, new users only
    [BindProperty] public string? UpnDomain { get; set; }

    /// <summary>
    /// An empty or missing Id means the page creates a user. Every other handler assumes Id is set.
    /// </summary>
    public bool IsNew => string.IsNullOrEmpty(Id);

    // Not form fields: they are written next to the form, not in it.
    public bool Enabled { get; private set; } = true;
    public string UserType { get; private set; } = "";
    public List<string> Domains { get; private set; } = new();
    public List<SkuRow> Skus { get; private set; } = new();
    public HashSet<string> UserSkus { get; private set; } = new();
    public List<GroupRow> Groups { get; private set; } = new();
    public List<SignInMethod> Methods { get; private set; } = new();
    public string? MethodsProblem { get; private set; }
    public string MethodsProblemKind { get; private set; } = "other";

    /// <summary>Role IDs that may manage the sign-in methods of other users.</summary>
    private static readonly string[] MfaRoles =
    {
        "62e90394-69f5-4237-9190-012177145e10",  // Global Administrator
        "c4e39bd9-1100-46d3-8c65-fb160da0071f",  // Authentication Administrator
        "7be44c8a-adaf-4e2a-84d6-ab2649e08a13"   // Privileged Authentication Administrator
    };

    public async Task OnGetAsync() => await LoadAsync(() => FillAsync(loadForm: true));

    /// <summary>Reads the user, and for a new user the domains and the default country.</summary>
    private async Task FillAsync(bool loadForm)
    {
        if (IsNew)
        {
            (_, Domains, string? first) = await _directory.OrganizationAsync();
            // A domain already posted back is kept. Otherwise the organisation's first-returned
            // domain is used, then the first in the list.
            UpnDomain ??= first ?? Domains.FirstOrDefault();
            // The default country is only set on the first load, so a value the admin changed is
            // not overwritten after a failed post.
            if (loadForm) Form.UsageLocation = "NL";
            return;
        }

        var user = await _directory.UserAsync(Id!);
        Enabled = user.Bool("accountEnabled");
        UserType = user.Str("userType");
        if (loadForm)
            Form = new UserForm
            {
                DisplayName = user.Str("displayName"),
                UserPrincipalName = user.Str("userPrincipalName"),
                GivenName = user.Str("givenName"),
                Surname = user.Str("surname"),
                JobTitle = user.Str("jobTitle"),
                Department = user.Str("department"),
                OfficeLocation = user.Str("officeLocation"),
                MobilePhone = user.Str("mobilePhone"),
                CompanyName = user.Str("companyName"),
                UsageLocation = user.Str("usageLocation")
            };

        Skus = await _directory.SkusAsync();
        UserSkus = await _directory.UserSkuIdsAsync(Id!);
        Groups = await _directory.UserGroupsAsync(Id!);
        // Only this call is guarded. A failure loading the user, SKUs or groups still ends the
        // whole page load.
        try { Methods = await _directory.SignInMethodsAsync(Id!); }
        // Without this permission the rest of the page still loads; the reason is shown instead.
        catch (MicrosoftApiException ex) { MethodsProblem = ex.Message; MethodsProblemKind = await MethodsProblemKindAsync(); }
    }

    /// <summary>Why the sign-in methods could not be read. "approval": the token lacks the
    /// permission to manage authentication methods. "role": the admin has directory roles,
    /// but none that may manage sign-in methods. Otherwise "other".</summary>
    private async Task<string> MethodsProblemKindAsync()
    {
        try
        {
            // The permission check runs before the role check, so a token that lacks the scope is
            // reported as "approval" even when the admin also has no suitable role.
            var claims = await _api.TokenClaimsAsync(TokenStore.GraphResource);
            var scopes = claims.Str("scp").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!scopes.Contains("UserAuthenticationMethod.ReadWrite.All", StringComparer.OrdinalIgnoreCase))
                return "approval";
            // "wids" holds the directory role template IDs of the signed-in admin. If it is
            // missing or not an array, the list stays empty and the result falls through to
            // "other".
            var roles = claims?["wids"] is JsonArray a
                ? a.Select(n => n?.GetValue<string>() ?? "").ToList() : new List<string>();
            // An empty role list gives "other", not "role". The claim may simply be absent, so
            // "role" is only reported when roles are listed and none of them is in MfaRoles.
            if (roles.Count > 0 && !roles.Any(r => MfaRoles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                return "role";
        }
        catch (Exception ex) when (ex is MicrosoftApiException or SignInRequiredException or FormatException) { }
        // If the token cannot be read or parsed, the exception filter above leaves the result at
        // "other". Any other exception type still propagates.
        return "other";
    }

    // ---------------------------------------------------------- saving

    /// <summary>Saves the form: a new user, or the staff fields of this user.</summary>
    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Form.DisplayName))
        {
            Error = Tr.T("A display name is needed.");
            // FillAsync is called with loadForm false so the admin's typed values survive.
            // Reloading from the directory would overwrite them.
            await LoadAsync(() => FillAsync(loadForm: false));
            return Page();
        }

        if (IsNew)
        {
            var local = UpnName?.Trim() ?? "";
            // The name must start and end with a letter or digit, with only dots, underscores or
            // dashes in between. For example "jan.jansen" passes, while ".jan", "jan-" and an
            // empty string fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(local, @"^[A-Za-z0-9]([A-Za-z0-9._-]*[A-Za-z0-9])?$")
                || string.IsNullOrEmpty(UpnDomain))
            {
                Error = Tr.T("Fill in the e-mail name (the part before the @) with letters, numbers, dots or dashes only, for example jan.jansen.");
                await LoadAsync(() => FillAsync(loadForm: false));
                return Page();
            }
            // The UPN is built from the two separate fields, which overrides any UserPrincipalName
            // posted inside Form.
            Form.UserPrincipalName = local + "@" + UpnDomain;
            try
            {
                var (newId, password) = await _directory.CreateUserAsync(Form);
                Flash = Tr.T("{0} was created.", Form.DisplayName);      // notice the user sees after this
                // The generated password is only available here. After the redirect it cannot be
                // read again.
                Secret = password;      // shown once, this one time
                return RedirectToPage(new { id = newId });
            }
            catch (MicrosoftApiException ex)
            {
                Error = ex.Message;
                await LoadAsync(() => FillAsync(loadForm: false));
                return Page();
            }
        }

        return await ChangeAsync(
            async () => { await _directory.UpdateUserAsync(Id!, Form); return Tr.T("Saved."); },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: false)); return Page(); });
    }

    /// <summary>Resets the password, to a generated one or to one the admin typed.</summary>
    public async Task<IActionResult> OnPostPasswordAsync(string pwMode, string? ownPassword, bool mustChange)
    {
        string? chosen;
        // Any mode other than "own", including a missing value, means a generated password.
        if (pwMode != "own") chosen = null;     // let the service generate one
        else if (string.IsNullOrWhiteSpace(ownPassword))
        {
            FlashError = Tr.T("Type the new password, or choose \"{0}\".", Tr.T("Make one up for me"));
            return RedirectToPage(new { id = Id });
        }
        else chosen = ownPassword.Trim();
        // The user is read before ChangeAsync; a failing read comes back as the page's error message, as in every post.
        var user = await _directory.UserAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                Secret = await _directory.ResetPasswordAsync(Id!, user.Str("userPrincipalName"), chosen, mustChange);
                return Tr.T("{0} has a new password.", user.Str("displayName"));
            },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }

    /// <summary>Removes every sign-in method but the password, so the user has to do MFA again.</summary>
    public async Task<IActionResult> OnPostResetMfaAsync()
    {
        var user = await _directory.UserAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                var failed = await _directory.ResetSignInMethodsAsync(Id!, user.Str("userPrincipalName"));
                // Partial failures are shown as an error next to the success notice, rather than
                // failing the whole action.
                if (failed.Count > 0)
                    FlashError = Tr.T("Some sign-in methods could not be removed: {0}", string.Join("; ", failed));
                return Tr.T("MFA is reset for {0}. At the next sign-in they are asked to set up the Authenticator app again.", user.Str("displayName"));
            },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }

    /// <summary>Ends all their sessions on all devices; mobile and already-open apps must sign in again.</summary>
    public async Task<IActionResult> OnPostSignOutAsync()
    {
        var user = await _directory.UserAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                await _directory.SignOutEverywhereAsync(Id!, user.Str("userPrincipalName"));
                return Tr.T("{0} is signed out on all devices (within a few minutes).", user.Str("displayName"));
            },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }

    /// <summary>Lets the user sign in again, or blocks this.</summary>
    public async Task<IActionResult> OnPostEnabledAsync(bool enabled)
    {
        var user = await _directory.UserAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                await _directory.SetEnabledAsync(Id!, user.Str("userPrincipalName"), enabled);
                return enabled ? Tr.T("Sign-in is allowed again.")
                               : Tr.T("Sign-in is blocked and all sessions were ended.");
            },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }

    /// <summary>Deletes the user; Entra keeps it restorable for 30 days.</summary>
    public async Task<IActionResult> OnPostDeleteAsync()
    {
        var user = await _directory.UserAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                await _directory.DeleteUserAsync(Id!, user.Str("userPrincipalName"));
                return Tr.T("{0} was deleted (restorable for 30 days in the Entra admin center).", user.Str("displayName"));
            },
            () => RedirectToPage("Index"),      // the user is gone, so back to the list
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }

    /// <summary>Adds and removes licences so the user has exactly the ticked ones among the tenant's licences.</summary>
    public async Task<IActionResult> OnPostLicencesAsync(List<string>? skus)
    {
        var user = await _directory.UserAsync(Id!);
        var upn = user.Str("userPrincipalName");
        // The country is read fresh from the directory rather than from the posted form, so a
        // country typed but not yet saved doesn't count.
        if (string.IsNullOrWhiteSpace(user.Str("usageLocation")))
        {
            FlashError = Tr.T("Fill in the country first: Microsoft won't assign a licence without it.");
            return RedirectToPage(new { id = Id });
        }
        var all = await _directory.SkusAsync();
        var current = await _directory.UserSkuIdsAsync(Id!);
        // An empty or missing selection means every known licence the user has will be removed.
        var wanted = (skus ?? new List<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var known = all.Select(s => s.SkuId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only SKU IDs in the tenant's list are acted on. Posted IDs that are unknown, and
        // licences the user has that are not in that list, are left alone.
        var add = wanted.Where(s => known.Contains(s) && !current.Contains(s));
        // current is used as returned by UserSkuIdsAsync, so whether this check ignores case
        // depends on that set's comparer.
        var remove = current.Where(s => known.Contains(s) && !wanted.Contains(s));
        return await ChangeAsync(
            async () =>
            {
                // add and remove are lazy queries, so they are evaluated inside SetLicencesAsync,
                // against the sets read above.
                await _directory.SetLicencesAsync(Id!, upn, add, remove,
                    all.ToDictionary(s => s.SkuId, s => s.Name));
                return Tr.T("Licences saved.");
            },
            () => RedirectToPage(new { id = Id }),
            async () => { await LoadAsync(() => FillAsync(loadForm: true)); return Page(); });
    }
}
