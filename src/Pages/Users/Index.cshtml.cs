/*
 * Fetches up to Max directory users matching the trimmed query, narrows them by the show value,
 * and redirects a search with exactly one match to that user's edit page.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.Users;

public class IndexModel : AppPageModel
{
    public const int Max = 1000;

    public IndexModel(DirectoryService directory) : base()
    {
        _directory = directory;
        Q = "";
        Show = "";
        Rows = new List<UserRow>();
    }

    private DirectoryService _directory;

    public string Q { get; private set; }
    public string Show { get; private set; }
    public List<UserRow> Rows { get; private set; }

    public async Task<IActionResult> OnGetAsync(string? q, string? show)
    {
        Q = q?.Trim() ?? "";
        Show = show ?? "";
        await LoadAsync(async () =>
        {
            var all = await _directory.UsersAsync(Q, Max);
            // An empty or unknown show value keeps the full list, and "blocked" selects disabled
            // accounts of any user type.
            Rows = Show switch
            {
                "members" => all.Where(u => u.UserType != "Guest").ToList(),
                "guests" => all.Where(u => u.UserType == "Guest").ToList(),
                "blocked" => all.Where(u => !u.Enabled).ToList(),
                _ => all,
            };
        });
        // The query must be non-empty, so an unsearched list that happens to hold one user still
        // renders the page.
        if (Q.Length > 0 && Rows.Count == 1 && Error == null)
        {
            return RedirectToPage("Edit", new { id = Rows[0].Id });
        }
        return Page();
    }
}
