/*
 * Tests drive the Storage page through a signed-in HttpClient and check what it shows against the
 * in-memory cloud model reached through app.Cloud.Cloud. Expected sizes are computed from that
 * same model and formatted with StorageService.Format, so the assertions follow whatever data the
 * fixture holds. Scans and cleanups run in the background: the response's final URL carries scan=
 * or job=, and FinishedAsync polls the matching progress handler before loading that URL again.
 * Cleanup posts need an antiforgery token scraped from /Tenants. The stop test holds the cloud's
 * Gate lock on another thread, so the job stalls until the stop request is in.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TenantSupport365.Services;

namespace TenantSupport365.Tests;

/// <summary>SharePoint storage: sites and libraries by size, a library scan, the big-file search and the cleanup of old versions.</summary>
[Collection("app")]
public sealed class StorageTests(AppFixture app)
{
    /// <summary>
    /// Root is itself used as a site in the stop test, alongside the two sites beneath it.
    /// </summary>
    private const string Root = "https://tailspinbouw.sharepoint.com", Projecten = Root + "/sites/Projecten", Tekenkamer = Root + "/sites/Tekenkamer";

    private static string Page(string site, string more = "") => "/Solutions/Storage?site=" + Uri.EscapeDataString(site) + more;

    /// <summary>
    /// The tenant is assumed to exist, and First throws if no site has exactly this URL.
    /// </summary>
    private MicrosoftCloud.Site Site(string url) => app.Cloud.Cloud.Tenant("tailspinbouw.nl")!.Sites.First(s => s.Url == url);

    /// <summary>
    /// Only the first library is searched, and EndsWith lets a bare file name match a full path;
    /// the first match wins.
    /// </summary>
    private MicrosoftCloud.SpItem File(string site, string path) => Site(site).Libraries[0].Items.First(i => i.Path.EndsWith(path));

    /// <summary>
    /// Entities are decoded so that names such as "Foto's" and symbols compare as plain text.
    /// </summary>
    private static async Task<string> Html(HttpResponseMessage response) => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    /// <summary>Waits for the run the page was sent to (scan or job) to finish, then shows the page again.</summary>
    private static async Task<string> FinishedAsync(HttpClient client, HttpResponseMessage page)
    {
        var at = page.RequestMessage!.RequestUri!.PathAndQuery;
        // Group 1 picks the progress handler and group 2 is the hex run id.
        var run = Regex.Match(at, "(scan|job)=([0-9a-f]+)");
        var handler = run.Groups[1].Value == "scan" ? "ScanProgress&scan=" : "Progress&job=";
        // Polls at most 100 times, 100 ms apart (about 10 seconds); after that the page is
        // reloaded anyway and the callers' assertions decide.
        for (var i = 0; i < 100 && !JsonNode.Parse(await client.GetStringAsync("/Solutions/Storage?handler=" + handler + run.Groups[2].Value))!["finished"]!.GetValue<bool>(); i++)
            await Task.Delay(100);
        return await Html(await client.GetAsync(at));
    }

    /// <summary>
    /// Each file becomes its own repeated "files" field, followed by the extra fields in the order
    /// given.
    /// </summary>
    private static Task<HttpResponseMessage> CleanAsync(HttpClient client, string token, string site, string[] files, params (string, string)[] fields) =>
        client.PostAsync("/Solutions/Storage?handler=Clean", new FormUrlEncodedContent([new("__RequestVerificationToken", token), new("site", site),
            .. files.Select(f => KeyValuePair.Create("files", f)), .. fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))]));

    /// <summary>
    /// The pattern expects the attributes in the order name, type, value.
    /// </summary>
    private static string Token(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    [Fact]
    public async Task SitesAndLibrariesShowTheirSizesAndOldVersionWeight()
    {
        var client = app.SignedInAt("tailspinbouw.nl");
        var files = Site(Tekenkamer).Libraries[0].Items;
        var current = files.Sum(f => f.Size);
        // Example: current files of 4 MB with versions of 6 MB give a total of 10 MB, so the
        // old-version weight checked below is 6 MB.
        var total = current + files.Sum(f => f.Versions.Sum(v => v.Size));

        var sites = await Html(await client.GetAsync("/Solutions/Storage"));
        Assert.Contains("Tekenkamer", sites);
        // The site list's figure also counts the recycle bin, unlike the library page.
        Assert.Contains(StorageService.Format(total + Site(Tekenkamer).RecycleBin.Sum(r => r.Size)), sites);

        var libraries = await Html(await client.GetAsync(Page(Tekenkamer)));
        // The surrounding > and < make the size match a whole cell, not part of a larger number.
        Assert.Contains($">{StorageService.Format(total)}<", libraries);
        Assert.Contains($">{StorageService.Format(total - current)}<", libraries);
    }

    [Fact]
    public async Task ALibraryScanListsTheVersionHeaviestFilesMeasured()
    {
        var client = app.SignedInAt("tailspinbouw.nl");
        var heaviest = StorageService.Format(File(Tekenkamer, "Standaarddetails.dwg").Versions.Sum(v => v.Size));

        var page = await FinishedAsync(client, await client.GetAsync(Page(Tekenkamer, "&list=dd239517-8a0c-5abb-8bff-51ca5b9723d9")));

        // Line endings become spaces so .* can span rows; the file must appear before A1
        // kader.dwt, with its size in between.
        Assert.Matches($"Standaarddetails.dwg.*>{Regex.Escape(heaviest)}<.*A1 kader.dwt", page.ReplaceLineEndings(" "));
        Assert.DoesNotContain("≈", page);
    }

    [Fact]
    public async Task ABigFileSearchFindsTheFilesAboveTheSize()
    {
        var client = app.SignedInAt("tailspinbouw.nl");

        var page = await FinishedAsync(client, await client.GetAsync(Page(Projecten, "&big=10")));

        Assert.Contains("Tekening A-101.dwg", page);
        Assert.Contains("Bestek.pdf", page);
        Assert.DoesNotContain("Planning.xlsx", page);
    }

    [Fact]
    public async Task CleaningKeepsTheNewestVersionsToTheRecycleBinOrPermanentlyAndTheLibraryShrinks()
    {
        var client = app.SignedInAt("tailspinbouw.nl");
        var token = Token(await client.GetStringAsync("/Tenants"));
        // A file key is the site URL, a pipe, then the file's server-relative path.
        string Key(string path) => $"{Projecten}|/sites/Projecten/Shared Documents/{path}";
        var planning = File(Projecten, "Planning.xlsx");
        var offerte = File(Projecten, "Renovatie Utrecht/Offerte.docx");
        var bestek = File(Projecten, "Bestek.pdf");
        // A higher Id is treated as newer.
        var newest = planning.Versions.OrderByDescending(v => v.Id).Take(2).ToList();
        var binBefore = Site(Projecten).RecycleBin.Count;
        // Bestek is included because it is cleaned in the second step, before the library size is
        // checked.
        var removed = new[] { planning, offerte, bestek }.Sum(f => f.Versions.OrderByDescending(v => v.Id).Skip(2).Sum(v => v.Size));
        var totalBefore = Site(Projecten).Libraries[0].Items.Sum(i => i.Size + i.Versions.Sum(v => v.Size));
        // Two versions are kept per file; with 5 and 3 versions, 3 + 1 = 4 go to the bin.
        var recycled = planning.Versions.Count + offerte.Versions.Count - 4;

        var done = await FinishedAsync(client, await CleanAsync(client, token, Projecten,
            [Key("Renovatie Utrecht/Planning.xlsx"), Key("Renovatie Utrecht/Offerte.docx")], ("keep", "2"), ("mode", "recycle")));
        Assert.Contains($"Old versions removed: 2 of 2 files, {recycled} versions", done);
        // The kept versions remain in ascending Id order.
        Assert.Equal(newest.OrderBy(v => v.Id), planning.Versions);
        Assert.Equal(2, offerte.Versions.Count);
        Assert.Equal(binBefore + recycled, Site(Projecten).RecycleBin.Count);

        await FinishedAsync(client, await CleanAsync(client, token, Projecten, [Key("Nieuwbouw Almere/Bestek.pdf")],
            ("keep", "2"), ("mode", "permanent"), ("understood", "true")));
        Assert.Equal(2, bestek.Versions.Count);
        // Permanent mode adds nothing to the recycle bin.
        Assert.Equal(binBefore + recycled, Site(Projecten).RecycleBin.Count);

        Assert.Contains($">{StorageService.Format(totalBefore - removed)}<", await Html(await client.GetAsync(Page(Projecten))));
    }

    [Fact]
    public async Task NoFileTickedAndPermanentWithoutTheBoxAreRefused()
    {
        var client = app.SignedInAt("tailspinbouw.nl");
        var token = Token(await client.GetStringAsync("/Tenants"));
        var versions = File(Projecten, "Tekening A-101.dwg").Versions.Count;

        // No file is ticked, and no mode is sent.
        var none = await Html(await CleanAsync(client, token, Projecten, [], ("keep", "2")));
        // Permanent mode without the "understood" field.
        var unticked = await Html(await CleanAsync(client, token, Projecten,
            [$"{Projecten}|/sites/Projecten/Shared Documents/Nieuwbouw Almere/Tekening A-101.dwg"], ("keep", "2"), ("mode", "permanent")));

        Assert.Contains("Tick the files whose old versions should go.", none);
        Assert.Contains("Tick that you understand permanent deletion can't be undone, or choose the recycle bin.", unticked);
        // Neither refused request touched any versions.
        Assert.Equal(versions, File(Projecten, "Tekening A-101.dwg").Versions.Count);
    }

    [Fact]
    public async Task ARunningCleanupStopsBetweenFilesWhenAsked()
    {
        var client = app.SignedInAt("tailspinbouw.nl");
        var token = Token(await client.GetStringAsync("/Tenants"));
        // SharePoint holds its answers until the stop is in.
        using var release = new ManualResetEventSlim();
        using var held = new ManualResetEventSlim();
        // The thread takes the Gate lock and keeps it until release is set.
        var holder = new Thread(() => { lock (app.Cloud.Cloud.Gate) { held.Set(); release.Wait(); } });
        holder.Start();
        // Waiting here makes sure the lock is held before the cleanup starts.
        held.Wait();

        var page = await CleanAsync(client, token, Root, [$"{Root}|/Shared Documents/VCA certificaten.pdf",
            $"{Projecten}|/sites/Projecten/Shared Documents/Nieuwbouw Almere/Foto's/Bouwput.jpg"], ("keep", "0"), ("mode", "recycle"));
        // The job id comes from the URL the post ended up at.
        var job = Regex.Match(page.RequestMessage!.RequestUri!.Query, "job=([0-9a-f]+)").Groups[1].Value;
        // Waits until progress names the first file, at most 100 times 50 ms.
        for (var i = 0; i < 100 && !(await client.GetStringAsync("/Solutions/Storage?handler=Progress&job=" + job)).Contains("VCA"); i++)
            await Task.Delay(50);
        await client.PostAsync("/Solutions/Storage?handler=Stop", new FormUrlEncodedContent([new("__RequestVerificationToken", token), new("id", job), new("site", Root)]));
        // The stop is posted before the lock is freed, so the job sees it before it reaches the
        // second file.
        release.Set();

        var done = await FinishedAsync(client, page);
        Assert.Contains("Stopped early: 1 of the 2 files weren't handled.", done);
        // With keep at 0, the first file loses every version.
        Assert.Empty(File(Root, "VCA certificaten.pdf").Versions);
    }
}
