/*
 * Lists groups matching an optional query. The q parameter is trimmed, kept in Q for redisplay,
 * and passed to GroupsAsync inside LoadAsync.
 */
using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.Groups;

/// <summary>Groups, searchable by name or mail address.</summary>
public class IndexModel : AppPageModel
{
    private readonly DirectoryService _directory;

    public IndexModel(DirectoryService directory) => _directory = directory;

    public string Q { get; private set; } = "";
    public List<GroupRow> Rows { get; private set; } = [];

    public async Task OnGetAsync(string? q)
    {
        Q = q?.Trim() ?? "";
        await LoadAsync(async () => Rows = await _directory.GroupsAsync(Q));
    }
}
