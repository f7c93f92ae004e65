using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TenantSupport365.Services;

public sealed partial class GdapWatcher
{
    /// <summary>One sweep over the partners with a sign-in: counts the terms ending within
    /// <see cref="ExpiryWarningDays"/>, and with a default group finishes approved requests and renewals onto it.</summary>
    public async Task CheckAsync()
    {
        // A sweep already on its way is good enough: this one waits for it to end instead of running again.
        if (!await _busy.WaitAsync(0)) { await _busy.WaitAsync(); _busy.Release(); return; }
        try
        {
            var partners = tenants.AllWithHidden().Where(t => t.Via is not null).Select(t => t.Via!)
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(tenants.Find).OfType<TenantEntry>().ToList();
            foreach (var partner in partners)
            {
                using var scope = scopes.CreateScope();
                var services = scope.ServiceProvider;
                if (!services.GetRequiredService<TokenStore>().HasOwn(partner.TenantId)) continue;
                services.GetRequiredService<CurrentTenant>().UseForThisRequest(partner.TenantId);
                var requests = services.GetRequiredService<GdapRequests>();
                try
                {
                    var relationships = await requests.RelationshipsAsync();
                    // A customer whose access goes on through a term that extends itself (a renewal) isn't counted.
                    var terms = GdapRequests.Terms(relationships);
                    _expiring[partner.TenantId] = terms.Count(t => t.EndsWithin(ExpiryWarningDays) && !terms.Any(o => o.CustomerId == t.CustomerId && o.Extends));
                    if (partner.DefaultGroupId is not { } groupId) continue;
                    var group = (groupId, partner.DefaultGroupName ?? groupId, false);
                    foreach (var customer in tenants.AllWithHidden().Where(t => t.Via == partner.TenantId))
                    {
                        if (customer.GdapState == "pending" && await requests.FinishAsync(customer, relationships, group)
                            || customer.GdapRenewalId is not null && await requests.FinishRenewalAsync(customer, relationships, group))
                            _recent.Enqueue(new Finished(partner.TenantId, customer.Label, DateTimeOffset.Now));
                    }
                }
                catch (Exception e) when (e is MicrosoftApiException or SignInRequiredException)
                {
                    log.LogWarning("GDAP sweep for {Partner} stopped: {Error}", partner.Label, e.Message);
                }
            }
        }
        finally { _busy.Release(); }
    }
}
