namespace TenantSupport365.Services;

/// <summary>A storage run in the background: the page polls it.</summary>
public abstract class StorageJob
{
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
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
}

/// <summary>The storage runs of this program, per tenant.</summary>
public sealed class StorageJobs
{
    public T? Find<T>(string? id, string tenantId) where T : StorageJob => throw new NotImplementedException("issue 7");
    public T? Running<T>(string tenantId, string siteUrl) where T : StorageJob => throw new NotImplementedException("issue 7");
    public ScanJob StartSearch(string tenantId, string siteUrl, int minSizeMb) => throw new NotImplementedException("issue 7");
    public ScanJob StartScan(string tenantId, string siteUrl, string listId) => throw new NotImplementedException("issue 7");
    public CleanupJob StartCleanup(string tenantId, string siteUrl, List<(string Site, string File)> files, int keep, bool permanent) => throw new NotImplementedException("issue 7");
}
