using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Solutions;

/// <summary>SharePoint storage: the sites, a site's libraries, and the files whose old versions take the space.</summary>
public class StorageModel : AppPageModel
{
    /// <summary>The sizes offered for a search of big files.</summary>
    public static readonly int[] BigSizes = [10, 50, 100, 500];

    readonly StorageService storage;
    readonly StorageJobs jobs;
    readonly CurrentTenant current;

    public StorageModel(StorageService storage, StorageJobs jobs, CurrentTenant current)
    { this.storage = storage; this.jobs = jobs; this.current = current; }

    public string? SiteUrl { get; private set; }

    public List<SiteStorage> Sites { get; private set; } = [];

    public SiteStorage? Organisation { get; private set; }

    //──────────────── cleaning up versions ────────────────

    public List<VersionHeavyFile> Files { get; private set; } = [];

    public int Scanned { get; private set; }

    /// <summary>True when more files were found than are shown.</summary>
    public bool Truncated { get; private set; }

    /// <summary>The cleanup under way, while its page is open.</summary>
    public CleanupJob? Job { get; private set; }

    /// <summary>The library scan under way or just finished, while its page is open.</summary>
    public ScanJob? Scan { get; private set; }

    /// <summary>The library chosen, when one is.</summary>
    public string? ListId { get; private set; }

    /// <summary>What the files shown come from.</summary>
    public string? LibraryTitle { get; private set; }

    /// <summary>The site's address, shown when no library was found on it.</summary>
    public string? SiteTitle { get; private set; }

    public List<LibraryStorage> Libraries { get; private set; } = [];

    public int? BigMb { get; private set; }

    /// <summary>What to show: the cleanup under way, the sites, one site's libraries, one library's files, or a site's big files.</summary>
    public async Task<IActionResult> OnGetAsync(string? site, string? list, string? job, string? scan, int? big)
    {
        SiteUrl = string.IsNullOrWhiteSpace(site) ? null : site;
        // Only a list id that parses as a GUID is kept, in GUID form, so a scan's ListId compares
        // equal to it.
        ListId = Guid.TryParse(list, out var parsed) ? parsed.ToString() : null;
        // Only one of the offered sizes counts; any other value falls back to the libraries view.
        BigMb = big is { } size && BigSizes.Contains(size) ? size : null;

        // Work already under way on this site.
        var tenantId = current.Require();
        // An explicit job id wins; otherwise a cleanup still running on this site takes the page
        // over, so reopening the site shows its progress.
        Job = jobs.Find<CleanupJob>(job, tenantId) ?? (SiteUrl == null ? null : jobs.Running<CleanupJob>(tenantId, SiteUrl));
        if (Job != null)
            return Page();

        if (SiteUrl is null)
        {
            await LoadAsync(async () => (Sites, Organisation) = await storage.SitesAsync());
            return Page();
        }

        if (BigMb is { } mb)
        {
            Scan = jobs.Find<ScanJob>(scan, tenantId);
            // A missing scan, or one for a different size, starts a new search and redirects with
            // its id, so a refresh polls the same scan instead of starting another.
            if (Scan == null || Scan.MinSizeMb != mb)
                return RedirectToPage(new { site = SiteUrl, big = mb, scan = jobs.StartSearch(tenantId, SiteUrl, mb).Id });

            // While the scan runs, Result and Error are both empty and the page shows progress
            // only.
            if (Scan.Result is var (found, seen, cut))
            {
                Files = found;
                Scanned = seen;
                Truncated = cut;
            }
            else if (Scan.Error is { } searchError)
                Error = searchError;

            LibraryTitle = Tr.T("Files larger than {0} MB on this site", mb);
            return Page();
        }

        if (ListId is null)
        {
            await LoadAsync(async () =>
            {
                Libraries = await storage.LibrariesAsync(SiteUrl);
                // The site address is shown only when no library came back, as a hint about what
                // was asked for.
                SiteTitle = Libraries.Count > 0 ? null : SiteUrl;
            });
            return Page();
        }

        Scan = jobs.Find<ScanJob>(scan, tenantId);
        // The scan must be for the chosen library; a scan id carried over from another library
        // starts a fresh scan.
        if (Scan == null || Scan.ListId != ListId)
            return RedirectToPage(new { site = SiteUrl, list = ListId, scan = jobs.StartScan(tenantId, SiteUrl, ListId).Id });

        if (Scan.Result is var (libraryFiles, libraryScanned, libraryTruncated))
        {
            Files = libraryFiles;
            Scanned = libraryScanned;
            Truncated = libraryTruncated;
        }
        else if (Scan.Error is { } scanError)
        {
            Error = scanError;
        }
        LibraryTitle = Scan.Library;
        return Page();
    }

    /// <summary>How far the cleanup has got, for the page to show while it waits.</summary>
    public IActionResult OnGetProgress(string? job)
    {
        var run = jobs.Find<CleanupJob>(job, current.Require());
        if (run == null) return NotFound();
        return new JsonResult(new
        {
            percent = run.Total == 0 ? 100 : (int)(100.0 * run.Done / run.Total),
            detail = Tr.T("File {0} of {1}: {2} old versions removed ({3}).",
                Math.Min(run.Done + 1, run.Total), run.Total, run.Versions,
                StorageService.Format(run.Bytes)),
            current = run.Current,
            finished = run.Finished,
            stop = run.StopRequested,
        });
    }

    public IActionResult OnPostStop(string? id, string? site, string? list, int? big)
    {
        var run = jobs.Find<StorageJob>(id, current.Require());
        run?.RequestStop();

        // A scan goes back to that scan, a cleanup back to its progress.
        if (run is not CleanupJob)
            return RedirectToPage(new { site, list, big, scan = id });
        return RedirectToPage(new { site, list, big, job = id });
    }

    /// <summary>Where the scan has got to, for the page to poll.</summary>
    public IActionResult OnGetScanProgress(string? scan)
    {
        var run = jobs.Find<ScanJob>(scan, current.Require());
        if (run == null) return NotFound();
        return new JsonResult(new
        {
            percent = ScanPercent(run),
            detail = ScanText(run),
            current = "",
            finished = run.Finished,
            stop = run.StopRequested,
        });
    }

    /// <summary>One bar for both kinds of scan: the search by size, or reading a library's files and then measuring the biggest.</summary>
    public static int ScanPercent(ScanJob s)
    {
        // The size search fills 5 to 100: e.g. 10 of 40 measured gives 5 + 95*10/40 = 28. Before
        // it has files to measure the bar sits at 2.
        if (s.MinSizeMb is not null)
            return s.ToMeasure <= 0 ? 2 : 5 + 95 * s.Measured / s.ToMeasure;

        if (s.ToMeasure <= 0)
            return s.LibraryCount == 0 ? 2 : 90 * (s.LibraryNumber - 1) / s.LibraryCount + 1;   // still finding the libraries or reading them

        // Measuring fills the last tenth: 20 of 50 gives 94.
        return 90 + 10 * s.Measured / s.ToMeasure;                                             // measuring the biggest
    }

    public static string ScanText(ScanJob s)
    {
        if (s.MinSizeMb is not null)
            return s.ToMeasure <= 0
                ? Tr.T("Asking SharePoint's search index for files larger than {0} MB…", s.MinSizeMb.Value)
                : Tr.T("Measuring the history of the {0} biggest files: {1} done.", s.ToMeasure, s.Measured);

        if (s.ToMeasure <= 0)
            return s.LibraryCount == 0
                ? Tr.T("Finding the libraries…")
                : Tr.T("Library {0} of {1} ({2}): {3} files read.", s.LibraryNumber, s.LibraryCount, s.Library!, s.Read);

        return Tr.T("Measuring the {0} largest exactly: {1} done.", s.ToMeasure, s.Measured);
    }

    /// <summary>Removes the older versions of the chosen files, taking only files on the given site.</summary>
    public IActionResult OnPostClean(string? site, List<string>? files, int keep, string? mode, bool understood, string? scan, string? list, int? big)
    {
        // Back to wherever the files were shown.
        var back = RedirectToPage(new { site, list, big, scan });
        // Any mode other than "permanent" sends the versions to the recycle bin.
        var permanent = mode == "permanent";
        if (files is not { Count: > 0 })
        {
            FlashError = Tr.T("Tick the files whose old versions should go.");
            return back;
        }
        if (permanent && !understood)
        {
            FlashError = Tr.T("Tick that you understand permanent deletion can't be undone, or choose the recycle bin.");
            return back;
        }

        // The same file can be submitted twice; once is enough.
        // Only https files on this site: nothing posted is trusted.
        var host = new Uri(site!);
        // The prefix with a trailing "/" on the comparison keeps a sibling such as ".../sitesX"
        // from matching ".../sites".
        var prefix = site!.TrimEnd('/');
        var gone = new List<(string Site, string File)>();
        foreach (var f in files.Distinct())
        {
            // Each posted value is "site|file path"; splitting at most twice keeps any further "|"
            // inside the path.
            var bits = f.Split('|', 2);
            if (bits.Length != 2) continue;
            var binSite = bits[0].TrimEnd('/');
            if (!Uri.TryCreate(binSite, UriKind.Absolute, out var binHost) || binHost.Scheme != Uri.UriSchemeHttps
                || !binHost.Host.Equals(host.Host, StringComparison.OrdinalIgnoreCase)
                || !(binSite.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                     || binSite.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)))
                continue;
            // The file itself, nothing outside the site it's taken to be in.
            var binFolder = binHost.AbsolutePath.TrimEnd('/') + "/";
            // The file path must lie under the posted site's own path, so a file can't be paired
            // with a site it isn't in.
            if (!bits[1].StartsWith(binFolder, StringComparison.OrdinalIgnoreCase)) continue;
            gone.Add((binSite, bits[1]));
        }
        // Every posted value may have been dropped above, which is treated the same as none
        // ticked.
        if (gone.Count == 0)
        {
            FlashError = Tr.T("Tick the files whose old versions should go.");
            return back;
        }

        // The versions kept per file are held between 0 and 500 whatever was posted.
        keep = Math.Clamp(keep, 0, 500);
        var run = jobs.StartCleanup(current.Require(), site!, gone, keep, permanent);
        return RedirectToPage(new { site, list, big, job = run.Id });   // stays open, showing how far it's got
    }
}
