using System.Collections.Concurrent;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>One run of one overview over every readable customer.
/// Ends on its own or on request; results stay in memory.</summary>
public sealed class OverviewJob
{
    /// <summary>
    /// The first twelve hex digits of a new GUID.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
    public required string Kind { get; init; }
    public DateTimeOffset StartedOn { get; } = DateTimeOffset.Now;
    public required int Total { get; init; }
    public string Current { get; set; } = "";
    public bool Finished { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Results and errors are keyed by tenant id, case-insensitively, and written from several
    /// customers at once.
    /// </summary>
    public ConcurrentDictionary<string, object?> Results { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Errors { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int Done => _done;
    public bool StopRequested => _stopRequested;

    public void RequestStop() => _stopRequested = true;

    /// <summary>The state for a progress display that polls it.</summary>
    public object Progress() => new
    {
        pct = Total == 0 ? 100 : 100 * Done / Total,
        message = Tr.T("Customer {0} of {1}", Math.Min(Done + 1, Total), Total),
        current = Current,
        done = Finished,
        stopping = StopRequested,
    };

    private int _done;
    private volatile bool _stopRequested;
    /// <summary>
    /// Interlocked, since up to four customers finish at the same time.
    /// </summary>
    public void OneDone() => Interlocked.Increment(ref _done);
}

/// <summary>Cloud overviews of all customers, one run at a time per overview,
/// in the background.</summary>
public sealed class OverviewJobs(
    IServiceScopeFactory scopes,
    TenantStore tenants,
    TokenStore tokens,
    ILogger<OverviewJobs> log)
{
    private readonly ConcurrentDictionary<string, OverviewJob> _latest = new();

    public OverviewJob? Latest(string kind) => _latest.TryGetValue(kind, out var job) ? job : null;

    /// <summary>The customers an overview reads: signed in, not a partner other
    /// customers are reached through, without a GDAP state, and — when reached
    /// through a partner — prepared or with an own admin sign-in.</summary>
    public List<TenantEntry> Readable()
    {
        // Tenants that other customers are reached through are left out of the overview.
        var partners = tenants.All().Where(t => t.Via is not null).Select(t => t.Via!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return tenants.All()
            .Where(t => !partners.Contains(t.TenantId) && t.GdapState is null && tokens.Has(t.TenantId)
                && (t.Via is null || t.PreparedOn.HasValue || tokens.HasOwnAdmin(t.TenantId))).ToList();
    }

    /// <summary>Starts one run; while one of its kind is still going, that one is returned.</summary>
    public OverviewJob Start(string kind, Func<IServiceProvider, TenantEntry, Task<object>> read)
    {
        // Check and replace aren't atomic, so two calls at the same moment can each start a run;
        // the later one becomes Latest.
        if (_latest.TryGetValue(kind, out var running) && !running.Finished)
            return running;

        // The customer list is fixed at start; Total doesn't change during the run.
        var customers = Readable();
        var job = new OverviewJob { Kind = kind, Total = customers.Count };
        _latest[kind] = job;
        // Read on the calling thread, before the work moves to the background.
        var language = TenantSupport365.Services.Localization.Languages.Current;

        _ = Task.Run(async () =>
        {
            // Asynchronous flow doesn't carry the language — the background
            // work would answer in English mid-list of localized ones.
            TenantSupport365.Services.Localization.Languages.Use(language);
            try
            {
                // At most four customers are read at once.
                using var gate = new SemaphoreSlim(4);
                await Task.WhenAll(customers.Select(async customer =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        // After a stop request the waiting customers are skipped, but each still
                        // counts as done, so Done reaches Total.
                        if (job.StopRequested) return;
                        job.Current = customer.Label;
                        // Set again per customer, since each one continues on a pool thread after
                        // awaits.
                        TenantSupport365.Services.Localization.Languages.Use(language);
                        using var scope = scopes.CreateScope();
                        // A scope of its own per customer, so each read sees its own selected
                        // tenant instead of the others'.
                        scope.ServiceProvider.GetRequiredService<CurrentTenant>().UseForThisRequest(customer.TenantId);
                        try { job.Results[customer.TenantId] = await read(scope.ServiceProvider, customer); }
                        catch (Exception ex) when (ex is MicrosoftApiException or SignInRequiredException)
                        { job.Errors[customer.TenantId] = ex is SignInRequiredException ? Tr.T("A new sign-in is needed.") : ex.Message; }
                    }
                    finally
                    {
                        // Counted in finally, so a failed or skipped customer moves the progress
                        // along as well.
                        job.OneDone();
                        gate.Release();
                    }
                }));
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Overview {Kind} stopped", kind);
                job.Error = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                job.Current = "";
                // Finished is set last, after Current is cleared, so a new Start is only allowed
                // once the run is fully over.
                job.Finished = true;
            }
        });
        return job;
    }
}
