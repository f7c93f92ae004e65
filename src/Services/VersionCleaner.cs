using System.Text.Json;

namespace TenantSupport365.Services;

public sealed record LibraryStorage(
    LibraryRow Library, long? Total, long? Current, long? Files)
{
    /// <summary>
    /// Null when either size is unknown; clamped at zero so a current size above the total never
    /// yields negative old-version bytes.
    /// </summary>
    public long? OldVersions => Total is long t && Current is long c
        ? Math.Max(0, t - c) : null;
}

public sealed record VersionHeavyFile(
    string Site, string Library, string Name, string ServerRelativeUrl,
    long FileSize, long VersionBytes, int Versions, bool Estimated,
    string WebUrl) { public string Key => WebUrl + "|" + ServerRelativeUrl; }

public sealed record CleanupResult(int Files, int Versions, long Bytes,
    List<string> Failed, bool Stopped = false);

/// <summary>The old versions of files: finding the files that carry the most, measuring them, and removing them.</summary>
public sealed partial class StorageService
{
    /// <summary>How many of a library's heaviest files are measured exactly, and how many files a list shows.</summary>
    private const int MeasuredFiles = 50, ShownFiles = 200;

    /// <summary>Reads every file of the job's library with the weight of its versions as SharePoint's list
    /// estimates it, then measures the heaviest exactly. Stopping keeps what was read and measured so far.</summary>
    public async Task ScanAsync(ScanJob job)
    {
        var site = job.SiteUrl;
        var list = $"/_api/web/lists(guid'{Guid.Parse(job.ListId!)}')";
        var title = await sharePoint.SiteTitleAsync(site);
        job.Library = (await sharePoint.LibraryAsync(site, job.ListId!)).Title;
        job.LibraryNumber = job.LibraryCount = 1;

        var files = new List<VersionHeavyFile>();
        string? next = list + "/items?$select=FileLeafRef,FileRef,FileSystemObjectType,File_x0020_Size,SMTotalSize,_UIVersionString&$top=5000";
        while (next is not null && !job.StopRequested)
        {
            var page = await api.SharePointAsync(HttpMethod.Get, site, next);
            foreach (var item in page?["value"]?.AsArray() ?? [])
            {
                // Type 1 is a folder.
                if (item.Int("FileSystemObjectType") == 1) continue;
                var size = Long(item, "File_x0020_Size") ?? 0;
                // Version 7.0 has six before it; minor versions aren't counted in this estimate.
                var versions = int.TryParse(item.Str("_UIVersionString").Split('.')[0], out var major) ? Math.Max(0, major - 1) : 0;
                // The storage total of an item holds the file with all its versions; without it each version counts
                // as big as the file is now.
                var weight = Long(item, "SMTotalSize") is long total ? Math.Max(0, total - size) : versions * size;
                files.Add(new VersionHeavyFile(title, job.Library, item.Str("FileLeafRef"), item.Str("FileRef"),
                    size, weight, versions, true, site));
                job.Read++;
            }
            // The next page comes as a full address on the same site.
            next = page.Str("odata.nextLink") is { Length: > 0 } link ? link[site.TrimEnd('/').Length..] : null;
        }

        var heaviest = files.Where(f => f.VersionBytes > 0).OrderByDescending(f => f.VersionBytes).ToList();
        var measured = await MeasureAsync(job, heaviest.Take(MeasuredFiles).ToList());
        var found = measured.Concat(heaviest.Skip(measured.Count)).Where(f => f.VersionBytes > 0)
            .OrderByDescending(f => f.VersionBytes).ToList();
        job.Result = (found.Take(ShownFiles).ToList(), job.Read, found.Count > ShownFiles);
    }

    /// <summary>Asks SharePoint's search index for the files on the job's site above its size, then measures the
    /// history of each.</summary>
    public async Task SearchAsync(ScanJob job)
    {
        var site = job.SiteUrl.TrimEnd('/');
        var query = $"path:\"{site}\" Size>{job.MinSizeMb!.Value * 1024L * 1024}";
        var node = await api.SharePointAsync(HttpMethod.Get, site, "/_api/search/query?querytext='"
            + Uri.EscapeDataString(query.Replace("'", "''")) + "'&selectproperties='Path,Filename,Size,SPWebUrl,SiteTitle'"
            + "&rowlimit=100&trimduplicates=false&sortlist='Size:descending'");
        var results = node?["PrimaryQueryResult"]?["RelevantResults"];
        var hits = (results?["Table"]?["Rows"]?.AsArray() ?? []).Select(row =>
        {
            // Every cell's value comes as a string, whatever its type.
            var cells = (row?["Cells"]?.AsArray() ?? []).ToDictionary(c => c.Str("Key"), c => c.Str("Value"));
            var web = cells.GetValueOrDefault("SPWebUrl") ?? site;
            var path = Uri.UnescapeDataString(new Uri(cells["Path"]).AbsolutePath);
            // The library is the first folder under the file's site.
            var library = path[Math.Min(path.Length, new Uri(web).AbsolutePath.TrimEnd('/').Length)..].TrimStart('/').Split('/')[0];
            return new VersionHeavyFile(cells.GetValueOrDefault("SiteTitle") ?? "", library,
                cells.GetValueOrDefault("Filename") ?? path[(path.LastIndexOf('/') + 1)..], path,
                long.TryParse(cells.GetValueOrDefault("Size"), out var size) ? size : 0, 0, 0, true, web);
        }).ToList();

        var found = (await MeasureAsync(job, hits)).OrderByDescending(f => f.FileSize + f.VersionBytes).ToList();
        job.Result = (found, found.Count, results.Int("TotalRows") > found.Count);
    }

    /// <summary>The files with the size and number of their old versions as SharePoint lists them; once a stop is
    /// asked, the rest keep their estimate.</summary>
    private async Task<List<VersionHeavyFile>> MeasureAsync(ScanJob job, List<VersionHeavyFile> files)
    {
        job.ToMeasure = files.Count;
        var measured = new List<VersionHeavyFile>();
        foreach (var file in files)
        {
            if (job.StopRequested) { measured.Add(file); continue; }
            var versions = await VersionsAsync(file.WebUrl, file.ServerRelativeUrl);
            measured.Add(file with { VersionBytes = versions.Sum(v => v.Size), Versions = versions.Count, Estimated = false });
            job.Measured++;
        }
        return measured;
    }

    /// <summary>Keeps the newest <paramref name="keep"/> old versions of each file (the current file always stays)
    /// and sends the rest to the site's recycle bin, or deletes them for good. A file that fails is listed and the
    /// next one goes on; a stop takes effect between files.</summary>
    public async Task CleanAsync(CleanupJob job, List<(string Site, string File)> files, int keep, bool permanent)
    {
        var failed = new List<string>();
        var cleaned = 0;
        foreach (var (site, file) in files)
        {
            if (job.StopRequested) break;
            job.Current = file[(file.LastIndexOf('/') + 1)..];
            int versionsBefore = job.Versions;
            long bytesBefore = job.Bytes;
            try
            {
                foreach (var version in (await VersionsAsync(site, file)).OrderByDescending(v => v.Id).Skip(keep))
                {
                    await api.SharePointAsync(HttpMethod.Post, site,
                        $"{FilePath(file)}/Versions/{(permanent ? "DeleteByID" : "RecycleByID")}(vid={version.Id})");
                    job.Versions++;
                    job.Bytes += version.Size;
                }
            }
            catch (MicrosoftApiException ex) { failed.Add(file + ": " + ex.Message); }
            if (job.Versions > versionsBefore)
            {
                cleaned++;
                audit.Write(permanent ? "Old versions deleted permanently" : "Old versions sent to the recycle bin",
                    file + " (" + site + ")", $"{job.Versions - versionsBefore} ({Format(job.Bytes - bytesBefore)}), {keep} kept");
            }
            job.Done++;
        }
        job.Result = new CleanupResult(cleaned, job.Versions, job.Bytes, failed, job.Done < job.Total);
    }

    /// <summary>A file's old versions (the current one isn't among them): id and size.</summary>
    private async Task<List<(int Id, long Size)>> VersionsAsync(string siteUrl, string file)
    {
        var node = await api.SharePointAsync(HttpMethod.Get, siteUrl, FilePath(file) + "/Versions?$select=ID,Size");
        return (node?["value"]?.AsArray() ?? []).Select(v => (v.Int("ID"), Long(v, "Size") ?? 0)).ToList();
    }

    private static string FilePath(string serverRelativeUrl) =>
        "/_api/web/GetFileByServerRelativePath(decodedurl='" + Uri.EscapeDataString(serverRelativeUrl.Replace("'", "''")) + "')";
}
