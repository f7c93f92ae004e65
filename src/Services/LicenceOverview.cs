using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// The licences of one customer tenant: the tenant's SKUs with their seats (`enabledUnits`)
/// and the seats taken (`consumedUnits`). When the tenant is reached through a partner, the
/// partner centre's subscriptions for it are read as well.
/// </summary>
public static class LicenceOverview
{
    /// <summary>
    /// Unused skips unlimited SKUs. NextRenewal looks only at auto-renewing active subscriptions.
    /// Min over nullable dates ignores nulls and gives null when nothing is left.
    /// </summary>
    public sealed record Result(List<SkuRow> Licences, List<Subscription> Subscriptions, string? SubscriptionsError)
    {
        /// <summary>How many licences are unused in total.</summary>
        public int Unused => Licences.Where(l => !l.Unlimited).Sum(l => l.Free);
        /// <summary>Subscriptions that are active now.</summary>
        public IEnumerable<Subscription> Active => Subscriptions.Where(s => s.Status.Equals("active", StringComparison.OrdinalIgnoreCase));
        /// <summary>The earliest end among the active subscriptions.</summary>
        public DateTimeOffset? NextRenewal => Active.Where(s => s.AutoRenew).Select(s => s.Ends).Min();
        /// <summary>Until when the partner can still change a subscription right now.</summary>
        public DateTimeOffset? ChangeWindowUntil => Active.Where(s => s.CanChangeNow).Select(s => s.ChangeUntil).Min();
    }

    /// <summary>
    /// What the tenant owns: SKU list and, through the partner, what the partner has bought for it.
    /// When the subscriptions cannot be read, the error text is kept beside the licences.
    /// </summary>
    public static async Task<object> ReadAsync(IServiceProvider services, TenantEntry customer)
    {
        var dir  = services.GetRequiredService<DirectoryService>();
        var list = await dir.SkusAsync();

        var subs = new List<Subscription>();
        string? subsError = null;
        // Subscriptions are read only for a tenant reached through a partner. Otherwise the list
        // stays empty and no error is set.
        if (customer.Via is { } via)
        {
            // Only API and sign-in failures become text here, so the licences are still returned.
            // Any other exception propagates.
            try { subs = await SubscriptionsAsync(services, via, customer.TenantId); }
            catch (Exception ex) when (ex is MicrosoftApiException or SignInRequiredException)
            { subsError = ex.Message; }
        }

        return new Result(list, subs, subsError);
    }

    /// <summary>
    /// Subscriptions from the partner centre: when they end, whether they renew and until when they can be changed.
    /// </summary>
    private static async Task<List<Subscription>> SubscriptionsAsync(IServiceProvider services, string partnerId, string customerId)
    {
        var tokens = services.GetRequiredService<TokenStore>();
        var activity = services.GetRequiredService<ApiActivity>();
        var token = await tokens.GetAccessTokenAsync(partnerId, "https://api.partnercenter.microsoft.com");

        var url = $"https://api.partnercenter.microsoft.com/v1/customers/{Uri.EscapeDataString(customerId)}/subscriptions";
        using var req = new HttpRequestMessage(HttpMethod.Get, url)
        { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token), Accept = { new MediaTypeWithQualityHeaderValue("application/json") } } };

        var watch = Stopwatch.StartNew();
        HttpResponseMessage answer;
        try { answer = await services.GetRequiredService<IHttpClientFactory>().CreateClient("microsoft").SendAsync(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A status of 0 records that no answer arrived at all.
            activity.Add("Partner Center", HttpMethod.Get, url, 0, watch.ElapsedMilliseconds);
            throw MicrosoftApi.NoAnswer();
        }
        using (answer)
        {
            // This is logged before the status check, so refused calls appear in the activity too.
            activity.Add("Partner Center", HttpMethod.Get, url, (int)answer.StatusCode, watch.ElapsedMilliseconds);
            if (!answer.IsSuccessStatusCode)
                throw new MicrosoftApiException(answer.StatusCode, Tr.T("Partner Center refused the subscriptions ({0}).", (int)answer.StatusCode));

            var body = await answer.Content.ReadAsStringAsync();
            // An empty body or a missing "items" array gives an empty list instead of an error.
            var items = (JsonNode.Parse(body)?["items"]?.AsArray()) ?? [];

            // Ordered by end date, and subscriptions without an end sort last because of MaxValue.
            return items.Select(s =>
            {
                // The friendly name is preferred, and offerName is used when it is empty or
                // absent.
                var offer = s.Str("friendlyName"); if (string.IsNullOrEmpty(offer)) offer = s.Str("offerName");
                return new Subscription(offer!, s.Int("quantity"), s.Str("status"), s.Bool("autoRenewEnabled"),
                    Date(s.Str("commitmentEndDate")), Date(s.Str("cancellationAllowedUntilDate")),
                    s.Str("termDuration"), s.Str("billingCycle"), s.Bool("isTrial"));
            }).OrderBy(x => x.Ends ?? DateTimeOffset.MaxValue).ToList();
        }

        // Text that cannot be parsed becomes null, and so does a date in the year 2000 or earlier.
        static DateTimeOffset? Date(string? text)
            => DateTimeOffset.TryParse(text, out var d) && d.Year > 2000 ? d : null;
    }

    /// <summary>
    /// CanChangeNow is evaluated against the clock on every read, so it can turn false while a
    /// result is held.
    /// </summary>
    public sealed record Subscription(string Offer, int Quantity, string Status, bool AutoRenew,
        DateTimeOffset? Ends, DateTimeOffset? ChangeUntil, string Term, string Billing, bool Trial)
    { public bool CanChangeNow => ChangeUntil is { } u && u > DateTimeOffset.Now; }
}
