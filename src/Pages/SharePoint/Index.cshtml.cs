/*
 * Backs the SharePoint sites list. OnGetAsync trims the optional q, with null becoming empty, and
 * keeps it in Q. Within LoadAsync it replaces Sites with SharePointService.SitesAsync results for
 * that text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.SharePoint;

public class IndexModel : AppPageModel
{
    private readonly SharePointService _sharePoint;

    public string Q { get; private set; }
    public List<SiteRow> Sites { get; private set; }

    public IndexModel(SharePointService sharePoint)
    {
        _sharePoint = sharePoint;
        Q = "";
        Sites = new List<SiteRow>();
    }

    public async Task OnGetAsync(string? q)
    {
        Q = q?.Trim() ?? "";
        await LoadAsync(async () =>
        {
            Sites = await _sharePoint.SitesAsync(Q);
        });
    }
}
