using System.Net;
using System.Text.Json.Nodes;

namespace TenantSupport365.Services;

public sealed partial class MicrosoftApi
{
    /// <summary>Sends once; an access token Microsoft no longer takes (401) is fetched anew and the call tried once more,
    /// unless that token was fetched only just now.</summary>
    private async Task<JsonNode?> SendAsync(HttpMethod method, string url, string resource,
        object? body, bool eventual, bool sharePoint, CancellationToken ct, string? ifMatch = null)
    {
        try { return await SendOnceAsync(method, url, resource, body, eventual, sharePoint, ct, ifMatch); }
        catch (MicrosoftApiException ex) when (ex.Status == HttpStatusCode.Unauthorized && !ex.NeedsOwnSignIn
            && tokens.ForgetIfOlderThan(current.Require(), resource, TimeSpan.FromMinutes(1)))
        {
            return await SendOnceAsync(method, url, resource, body, eventual, sharePoint, ct, ifMatch);
        }
    }
}
