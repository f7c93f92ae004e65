/*
 * Backs a page that either creates a group or shows one group's details, members and owners and
 * changes them through DirectoryService. A GET loads data only when Id is set. Every POST handler
 * except create first fetches the group, then passes ChangeAsync three things: an action that
 * returns a translated message, a redirect for success, and ShowAsync. ShowAsync reloads the same
 * data through FillAsync and renders the page. Create catches MicrosoftApiException itself and
 * re-renders with the trimmed input still in Name, Description and Alias.
 */
using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Groups;

/// <summary>
/// A Microsoft 365 or security group: its members and owners, and the ways to change
/// them.
/// </summary>
public class EditModel : AppPageModel
{
    private readonly DirectoryService _directory;

    public EditModel(DirectoryService directory) => _directory = directory;

    [BindProperty(SupportsGet = true)]
    public string? Id { get; set; }

    /// <summary>True when creating a new group rather than editing one.</summary>
    public bool IsNew => string.IsNullOrEmpty(Id);

    public string Name { get; private set; } = "";
    public string Description { get; private set; } = "";
    public string Alias { get; private set; } = "";
    public string Mail { get; private set; } = "";
    public string Kind { get; private set; } = "";

    public List<MemberRow> Members { get; private set; } = [];
    public List<MemberRow> Owners { get; private set; } = [];

    /// <summary>Enabled accounts, offered in the "add" dropdowns.</summary>
    public List<UserRow> UserChoices { get; private set; } = [];

    public async Task OnGetAsync()
    {
        // With no Id the text properties stay empty and the lists stay empty, so the page renders
        // a blank create form.
        if (!IsNew) await LoadAsync(FillAsync);
    }

    private async Task FillAsync()
    {
        var g = await _directory.GroupAsync(Id!);

        Name = g.DisplayName;
        Description = g.Description;
        Mail = g.Mail;
        Kind = g.Kind;

        Members = await _directory.MembersAsync(Id!, "members");
        Owners = await _directory.MembersAsync(Id!, "owners");

        // The choices are fetched again on each load, and accounts whose Enabled is false are
        // dropped so they can't be picked.
        UserChoices = (await _directory.UsersAsync(null, 1000)).Where(u => u.Enabled).ToList();
    }

    private async Task<IActionResult> ShowAsync()
    {
        await LoadAsync(FillAsync);
        return Page();
    }

    public async Task<IActionResult> OnPostCreateAsync(
        string? name, string? description, string? alias, string? kind, bool privateGroup)
    {
        // The trimmed values are stored on the model before the call, so that if creation fails
        // Page() shows the form again with what was typed.
        Name = name?.Trim() ?? "";
        Description = description?.Trim() ?? "";
        Alias = alias?.Trim() ?? "";

        try
        {
            // Only a kind of exactly "m365" creates a Microsoft 365 group; any other value, null
            // included, passes false.
            var id = await _directory.CreateGroupAsync(Name, Description, Alias, kind == "m365", privateGroup);
            Flash = Tr.T("Group {0} was created. Add members below.", Name);
            // Redirecting with the new id puts the page into edit mode, where IsNew is false and
            // members can be added.
            return RedirectToPage(new { id });
        }
        catch (MicrosoftApiException ex)
        {
            Error = ex.Message;
            return Page();
        }
    }

    public Task<IActionResult> OnPostSaveAsync(string? name, string? description) => ChangeAsync(
        async () =>
        {
            await _directory.UpdateGroupAsync(Id!, name!.Trim(), description?.Trim());
            return Tr.T("Saved.");
        },
        () => RedirectToPage(new { id = Id }),
        ShowAsync);

    public async Task<IActionResult> OnPostDeleteAsync()
    {
        // The group is read before the action so that its display name is available to both the
        // delete call and the message afterwards.
        var g = await _directory.GroupAsync(Id!);
        return await ChangeAsync(
            async () =>
            {
                await _directory.DeleteGroupAsync(Id!, g.DisplayName);
                return Tr.T("Group {0} was deleted.", g.DisplayName);
            },
            () => RedirectToPage("Index"),
            ShowAsync);
    }

    public async Task<IActionResult> OnPostAddAsync(string? relation, string? upn)
    {
        // Only the two relation names that FillAsync also reads are accepted; anything else gets
        // 400 before any directory call.
        if (relation is not ("members" or "owners")) return BadRequest();
        var g = await _directory.GroupAsync(Id!);

        return await ChangeAsync(
            async () =>
            {
                // The typed principal name is resolved to a user first, and that user's id and
                // userPrincipalName are what get passed to AddMemberAsync.
                var user = await _directory.UserAsync(upn!.Trim());
                await _directory.AddMemberAsync(Id!, g.DisplayName, relation!,
                    user.Str("id"), user.Str("userPrincipalName"));

                return Tr.T("{0} was added.", user.Str("displayName"));
            },
            () => RedirectToPage(new { id = Id }),
            ShowAsync);
    }

    public async Task<IActionResult> OnPostRemoveAsync(
        string? relation, string? objectId, string? label)
    {
        if (relation is not ("members" or "owners")) return BadRequest();
        var g = await _directory.GroupAsync(Id!);

        return await ChangeAsync(
            async () =>
            {
                // The label comes from the posted form, not from the directory, and appears
                // unchanged in the message.
                await _directory.RemoveMemberAsync(Id!, g.DisplayName, relation!, objectId!, label!);
                return Tr.T("{0} was removed.", label);
            },
            () => RedirectToPage(new { id = Id }),
            ShowAsync);
    }
}
