using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TenantSupport365.Services;

/// <summary>
/// Watches the GDAP relationships the portal has granted and distinguishes the
/// two ways they lapse.
///
///   Expiring:  still live today, runs out in <see cref="ExpiryWarningDays"/>.
///              A renewal can be asked for well ahead of time, so this is a
///              warning the operator can act on quietly.
///
///   Finished:  already gone. There is nothing to renew; the only way back is
///              a fresh request and a fresh approval.
/// </summary>
public sealed partial class GdapWatcher : BackgroundService
{
    static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
    public const int ExpiryWarningDays = 60;

    readonly IServiceScopeFactory scopes;
    readonly TenantStore tenants;
    readonly ILogger<GdapWatcher> log;

    /// <summary>
    /// Partner id to the number of relationships close to lapsing. An unknown partner reads as 0.
    /// </summary>
    readonly ConcurrentDictionary<string, int> _expiring = new();
    /// <summary>
    /// Recent filters to the last day when it reads, so older entries are skipped there rather than
    /// by this queue.
    /// </summary>
    readonly ConcurrentQueue<Finished> _recent = new();
    /// <summary>
    /// Starts empty with a maximum of one, so at most one nudge is ever waiting, however often
    /// Nudge is called.
    /// </summary>
    readonly SemaphoreSlim _nudge = new(0, 1);

    // One sweep at a time. The background loop and a manual "Check now" on the
    // screen must not compare the same tenants against each other and write two
    // different warnings. A sweep that is already on its way is good enough.
    readonly SemaphoreSlim _busy = new(1, 1);

    public GdapWatcher(IServiceScopeFactory scopes, TenantStore tenants, ILogger<GdapWatcher> log)
    {
        this.scopes = scopes;
        this.tenants = tenants;
        this.log = log;
    }

    /// <summary>How many of this partner's relationships are close to lapsing.</summary>
    public int Expiring(string partnerId)
        => _expiring.TryGetValue(partnerId, out var n) ? n : 0;

    /// <summary>
    /// Relationships that have ended for the partner in the last day, newest
    /// first, with the customer each one was for.
    /// </summary>
    public IReadOnlyList<Finished> Recent(string partnerId)
        => _recent
            .Where(f => f.PartnerId == partnerId && f.On > DateTimeOffset.Now.AddDays(-1))
            .OrderByDescending(f => f.On)
            .ToList();

    /// <summary>A relationship that has ended: for which customer, and when.</summary>
    public sealed record Finished(string PartnerId, string Customer, DateTimeOffset On);

    /// <summary>Run a sweep soon rather than waiting for the next one.</summary>
    public void Nudge()
    {
        // Two callers can both see a count of zero before either releases. The losing Release then
        // throws SemaphoreFullException, which is swallowed, so any number of nudges between
        // sweeps collapses into one pending wake-up.
        try { if (_nudge.CurrentCount == 0) _nudge.Release(); } catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gives the host a minute to start before the first sweep. Stopping during this wait
        // throws an OperationCanceledException out of ExecuteAsync rather than passing the loop
        // check.
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            await CheckAsync();
            // Whichever comes first: the next scheduled sweep, or a nudge. A
            // nudge wakes this straight away and is consumed, so the sweep it
            // asked for is not run a second time when this wake-up comes round.
            await _nudge.WaitAsync(Every, stoppingToken);
        }
    }
}
