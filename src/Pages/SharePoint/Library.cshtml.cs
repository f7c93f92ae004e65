/*
 * Shows and changes access to one SharePoint library, given a site url and a list value. FillAsync
 * loads the site title, the library and its access entries, plus the members of each SharePoint
 * group among them and the directory's users and groups. Each POST handler gives ChangeAsync three
 * things: a delegate that re-reads the library, makes the change and returns a translated message;
 * a redirect back to the same url and list; and ShowAsync, which reloads the page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.SharePoint;

public class LibraryModel : AppPageModel
{
    private readonly SharePointService _sharePoint;
    private readonly DirectoryService _directory;

    public string SiteUrl { get; private set; }
    public string SiteTitle { get; private set; }
    public LibraryRow? Library { get; private set; }
    public List<AccessRow> Access { get; private set; }

    /// <summary>Members of each SharePoint group with access, keyed by the group's id.</summary>
    public Dictionary<int, List<string>> GroupMembers { get; private set; }
    public List<UserRow> Users { get; private set; }
    public List<GroupRow> Groups { get; private set; }

    public LibraryModel(SharePointService sharePoint, DirectoryService directory)
    {
        _sharePoint = sharePoint;
        _directory = directory;
        SiteUrl = "";
        SiteTitle = "";
        Access = new List<AccessRow>();
        GroupMembers = new Dictionary<int, List<string>>();
        Users = new List<UserRow>();
        Groups = new List<GroupRow>();
    }

    /// <summary>
    /// An empty url goes back to the Index page, and an empty list goes to the Site page for that
    /// url.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(string url, string list)
    {
        if (string.IsNullOrEmpty(url))
            return RedirectToPage("Index");
        if (string.IsNullOrEmpty(list))
            return RedirectToPage("Site", new { url });

        SiteUrl = url;
        // The url stands in as the title until FillAsync replaces it with the site's own title.
        SiteTitle = url;
        await LoadAsync(() => FillAsync(list));
        return Page();
    }

    private async Task FillAsync(string list)
    {
        SiteTitle = await _sharePoint.SiteTitleAsync(SiteUrl);
        Library = await _sharePoint.LibraryAsync(SiteUrl, list);
        Access = await _sharePoint.AccessAsync(SiteUrl, list);

        // Only entries of type SharePoint group get a member lookup, one call each, keyed by
        // PrincipalId, and a repeated id overwrites the earlier list.
        foreach (var a in Access.Where(a => a.PrincipalType == "SharePoint group"))
            GroupMembers[a.PrincipalId] = await _sharePoint.SharePointGroupMembersAsync(SiteUrl, a.PrincipalId);

        var users = await _directory.UsersAsync(null, 1000);
        // Disabled users are dropped, and so are groups whose Kind is "Distribution list".
        Users = users.Where(u => u.Enabled).ToList();
        var groups = await _directory.GroupsAsync(null);
        Groups = groups.Where(g => g.Kind != "Distribution list").ToList();
    }

    /// <summary>
    /// Reloads all page data for the list and renders the page, and every POST handler passes it to
    /// ChangeAsync.
    /// </summary>
    private async Task<IActionResult> ShowAsync(string list)
    {
        await LoadAsync(() => FillAsync(list));
        return Page();
    }

    /// <summary>Give a user or a group access to the library.</summary>
    public async Task<IActionResult> OnPostGrantAsync(string url, string list, string kind, string? upn,
        string? groupId, AccessLevel level)
    {
        SiteUrl = url;
        // Model binding can put an integer that names no AccessLevel member, such as 99, into
        // level, and that request gets a 400 before anything is read or changed.
        if (!Enum.IsDefined(level))
            return BadRequest();

        return await ChangeAsync(
            async () =>
            {
                var library = await _sharePoint.LibraryAsync(url, list);
                string login;
                string label;
                if (kind == "group")
                {
                    var group = await _directory.GroupAsync(groupId ?? "");
                    // A group of Kind "Microsoft 365" gets an m365group login and any other kind
                    // gets a securitygroup login, both built from the group's Id. A null groupId
                    // is looked up as an empty string.
                    login = SharePointService.LoginFor(group.Kind == "Microsoft 365" ? "m365group" : "securitygroup", group.Id);
                    label = group.DisplayName;
                }
                else
                {
                    // A blank sign-in name is thrown inside the delegate, so ChangeAsync receives
                    // it rather than the handler returning early.
                    if (string.IsNullOrWhiteSpace(upn))
                        throw new MicrosoftApiException(System.Net.HttpStatusCode.BadRequest, Tr.T("Enter the user's sign-in name."));
                    var user = await _directory.UserAsync(upn.Trim());
                    // Both login and label use the userPrincipalName the directory returns, not
                    // the typed text.
                    login = SharePointService.LoginFor("user", user.Str("userPrincipalName"));
                    label = user.Str("userPrincipalName");
                }
                await _sharePoint.GrantAsync(url, library, login, label, level);
                return Tr.T("{0} has {1} access to {2}.", label, LevelText(level), library.Title);
            },
            () => RedirectToPage(new { url, list }),
            () => ShowAsync(list));
    }

    /// <summary>Remove a principal's access to the library.</summary>
    public async Task<IActionResult> OnPostRemoveAsync(string url, string list, int principalId, string label)
    {
        SiteUrl = url;
        return await ChangeAsync(
            async () =>
            {
                var library = await _sharePoint.LibraryAsync(url, list);
                await _sharePoint.RemoveAsync(url, library, principalId, label);
                return Tr.T("{0} no longer has access to {1}.", label, library.Title);
            },
            () => RedirectToPage(new { url, list }),
            () => ShowAsync(list));
    }

    /// <summary>Turn off a library or folder's own permissions, so it uses the site's again.</summary>
    public async Task<IActionResult> OnPostInheritAsync(string url, string list)
    {
        SiteUrl = url;
        return await ChangeAsync(
            async () =>
            {
                var library = await _sharePoint.LibraryAsync(url, list);
                await _sharePoint.InheritAsync(url, library);
                return Tr.T("{0} uses the site's permissions again.", library.Title);
            },
            () => RedirectToPage(new { url, list }),
            () => ShowAsync(list));
    }

    /// <summary>
    /// Maps each level to translated text for the grant message, and any other value falls back to
    /// its enum name.
    /// </summary>
    private static string LevelText(AccessLevel level) => level switch
    {
        AccessLevel.Read => Tr.T("Read"),
        AccessLevel.Contribute => Tr.T("Contribute"),
        AccessLevel.Edit => Tr.T("Edit"),
        AccessLevel.FullControl => Tr.T("Full control"),
        _ => level.ToString(),
    };
}
