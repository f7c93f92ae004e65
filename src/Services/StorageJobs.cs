using System.Collections.Concurrent;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>A storage run in the background: the page polls it.</summary>
public abstract class StorageJob
{
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>The customer the run works on; only that customer's pages find it.</summary>
    public string TenantId { get; init; } = "";
    /// <summary>The site the run was started from.</summary>
    public string SiteUrl { get; init; } = "";
    public DateTimeOffset StartedOn { get; } = DateTimeOffset.Now;
    private volatile bool _stopRequested;
    public bool StopRequested => _stopRequested;
    public void RequestStop() => _stopRequested = true;
    public bool Finished { get; set; }
    public string? Error { get; set; }
}

public sealed class ScanJob : StorageJob
{
    public string? ListId { get; init; }
    public string? Library { get; set; }
    public int? MinSizeMb { get; init; }
    public int LibraryNumber { get; set; }
    public int LibraryCount { get; set; }
    public int Read { get; set; }
    public int ToMeasure { get; set; }
    public int Measured { get; set; }
    public (List<VersionHeavyFile> Files, int Scanned, bool Truncated)? Result { get; set; }
}

public sealed class CleanupJob : StorageJob
{
    public int Total { get; init; }
    public int Done { get; set; }
    public int Versions { get; set; }
    public long Bytes { get; set; }
    public string Current { get; set; } = "";
    /// <summary>What the cleanup came to, once it has finished or stopped.</summary>
    public CleanupResult? Result { get; set; }
}

/// <summary>The storage runs of this program, per tenant: each runs in the background in a request scope of its
/// own, on the tenant it was started for; finished runs are forgotten after a day.</summary>
public sealed class StorageJobs(IServiceScopeFactory scopes, ILogger<StorageJobs> log)
{
    private readonly ConcurrentDictionary<string, StorageJob> _jobs = new();

    /// <summary>The run with this id, but only if it is of this kind and belongs to this tenant.</summary>
    public T? Find<T>(string? id, string tenantId) where T : StorageJob =>
        id is not null && _jobs.TryGetValue(id, out var job) && job.TenantId == tenantId ? job as T : null;

    /// <summary>The newest run of this kind still working on this site, if any.</summary>
    public T? Running<T>(string tenantId, string siteUrl) where T : StorageJob =>
        _jobs.Values.OfType<T>().Where(j => !j.Finished && j.TenantId == tenantId
                && j.SiteUrl.TrimEnd('/').Equals(siteUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(j => j.StartedOn).FirstOrDefault();

    public ScanJob StartSearch(string tenantId, string siteUrl, int minSizeMb) =>
        Start(new ScanJob { TenantId = tenantId, SiteUrl = siteUrl, MinSizeMb = minSizeMb }, (storage, job) => storage.SearchAsync(job));

    public ScanJob StartScan(string tenantId, string siteUrl, string listId) =>
        Start(new ScanJob { TenantId = tenantId, SiteUrl = siteUrl, ListId = listId }, (storage, job) => storage.ScanAsync(job));

    public CleanupJob StartCleanup(string tenantId, string siteUrl, List<(string Site, string File)> files, int keep, bool permanent) =>
        Start(new CleanupJob { TenantId = tenantId, SiteUrl = siteUrl, Total = files.Count },
            (storage, job) => storage.CleanAsync(job, files, keep, permanent));

    private T Start<T>(T job, Func<StorageService, T, Task> work) where T : StorageJob
    {
        foreach (var old in _jobs.Values.Where(j => j.Finished && j.StartedOn < DateTimeOffset.Now.AddDays(-1)).ToList())
            _jobs.TryRemove(old.Id, out _);
        _jobs[job.Id] = job;

        // Captured on the request thread, because Task.Run doesn't carry it over.
        var language = Languages.Current;
        _ = Task.Run(async () =>
        {
            Languages.Use(language);
            using var scope = scopes.CreateScope();
            // The new scope has no request of its own, so the tenant is set by hand before any call.
            scope.ServiceProvider.GetRequiredService<CurrentTenant>().UseForThisRequest(job.TenantId);
            try
            {
                await work(scope.ServiceProvider.GetRequiredService<StorageService>(), job);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Storage run ({Kind}) stopped", job.GetType().Name);
                job.Error = ex is MicrosoftApiException or SignInRequiredException ? ex.Message : $"{ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                job.Finished = true;
            }
        });
        return job;
    }
}
