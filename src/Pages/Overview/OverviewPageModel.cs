using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;

namespace TenantSupport365.Pages.Overview;

/// <summary>What every overview page does with its job: show the latest, start a read, stop it, report its progress.</summary>
public abstract class OverviewPageModel(OverviewJobs jobs, string kind, Func<IServiceProvider, TenantEntry, Task<object>> read) : AppPageModel
{
    public OverviewJob? Job { get; private set; }
    public int Readable { get; private set; }

    public void OnGet()
    {
        Job = jobs.Latest(kind);
        Readable = jobs.Readable().Count;
    }

    public IActionResult OnPostRead()
    {
        jobs.Start(kind, read);
        return RedirectToPage();
    }

    public IActionResult OnPostStop()
    {
        jobs.Latest(kind)?.RequestStop();
        return RedirectToPage();
    }

    public IActionResult OnGetProgress()
    {
        var job = jobs.Latest(kind);
        if (job is null) return NotFound();
        return new JsonResult(job.Progress());
    }
}
