/*
 * Shows one SharePoint site. An empty url redirects to Index. Otherwise OnGetAsync, within
 * LoadAsync, reads the site title and the site's libraries from SharePointService.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.SharePoint;

public class SiteModel : AppPageModel
{
    private readonly SharePointService _sharePoint;

    public string SiteUrl { get; private set; }
    public string Title { get; private set; }
    public List<LibraryRow> Libraries { get; private set; }

    public SiteModel(SharePointService sharePoint)
    {
        _sharePoint = sharePoint;
        SiteUrl = "";
        Title = "";
        Libraries = new List<LibraryRow>();
    }

    public async Task<IActionResult> OnGetAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
            return RedirectToPage("Index");

        SiteUrl = url;
        // The url remains the title unless SiteTitleAsync completes and replaces it. Libraries
        // stays empty unless LibrariesAsync returns.
        Title = url;
        await LoadAsync(async () =>
        {
            Title = await _sharePoint.SiteTitleAsync(url);
            Libraries = await _sharePoint.LibrariesAsync(url);
        });
        return Page();
    }
}
