/*
 * Sends authenticated JSON requests to Microsoft Graph and to SharePoint Online sites for the
 * tenant held by CurrentTenant. The public calls build a full address and hand it to SendAsync.
 * SendOnceAsync fetches an access token for that tenant and resource, builds the headers and body,
 * and records each attempt in ApiActivity. It turns failed answers into MicrosoftApiException with
 * a readable message. Helpers page through lists, batch many GETs, decode token claims and build
 * $search query parts, and lenient JSON accessors read the answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TenantSupport365.Services.Localization;
namespace TenantSupport365.Services;

/// <summary>Calls Microsoft Graph and SharePoint Online for the tenant that's
/// currently selected.</summary>
public sealed partial class MicrosoftApi(
    IHttpClientFactory httpFactory,
    TokenStore tokens,
    CurrentTenant current,
    ApiActivity activity)
{
    /// <summary>
    /// Paths are appended to this base as they are, so they must start with "/", as in "/users".
    /// </summary>
    public const string Graph = "https://graph.microsoft.com/v1.0";

    public Task<JsonNode?> GraphGetAsync(string path, bool advanced = false,
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, Graph + path, TokenStore.GraphResource, null, advanced, false, ct);

    public Task<JsonNode?> GraphSendAsync(HttpMethod method, string path, object? body = null,
        CancellationToken ct = default, string? ifMatch = null)
        => SendAsync(method, Graph + path, TokenStore.GraphResource, body, false, false, ct, ifMatch);

    /// <summary>Follows @odata.nextLink to the end; the list cap keeps a big
    /// tenant from walking us across every page.</summary>
    public async Task<List<JsonNode>> GraphListAsync(string path, int max = 999,
        bool advanced = false, CancellationToken ct = default)
    {
        var items = new List<JsonNode>();
        string? next = Graph + path;
        while (next is not null && items.Count < max)
        {
            var page = await SendAsync(HttpMethod.Get, next, TokenStore.GraphResource,
                null, advanced, false, ct);
            // A missing page or a missing "value" array counts as an empty page, and null entries
            // are skipped.
            foreach (var item in page?["value"]?.AsArray() ?? [])
                if (item is not null) items.Add(item);
            // The next link is a full address and is sent as it is; when it is absent the loop
            // ends.
            next = page?["@odata.nextLink"]?.GetValue<string>();
        }
        // A page can overshoot the cap. With max 999 and pages of 100, the tenth page brings the
        // count to 1000, the loop stops, and only the first 999 are returned.
        return items.Count > max ? items[..max] : items;
    }

    /// <summary>Any SharePoint Online site, given by its https address.</summary>
    public Task<JsonNode?> SharePointAsync(HttpMethod method, string siteUrl, string path,
        object? body = null, CancellationToken ct = default)
    {
        // An address that is not absolute https on a host ending in .sharepoint.com fails with 400
        // before any token is fetched or request sent.
        if (!Uri.TryCreate(siteUrl, UriKind.Absolute, out var site)
            || site.Scheme != Uri.UriSchemeHttps
            || !site.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
            throw new MicrosoftApiException(HttpStatusCode.BadRequest,
                Tr.T("'{0}' is not a SharePoint Online site address.", siteUrl));
        return SendAsync(method, siteUrl.TrimEnd('/') + path, site.Scheme + "://" + site.Host,
            body, false, true, ct);
    }

    private async Task<JsonNode?> SendOnceAsync(HttpMethod method, string url, string resource,
        object? body, bool eventual, bool sharePoint, CancellationToken ct, string? ifMatch = null)
    {
        var tenantId = current.Require();
        var accessToken = await tokens.GetAccessTokenAsync(tenantId, resource, ct);

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // SharePoint gets nometadata so answers come without OData metadata. The same value is
        // reused as the body content type.
        var accept = sharePoint ? "application/json;odata=nometadata" : "application/json";
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(accept));
        if (eventual) request.Headers.Add("ConsistencyLevel", "eventual");
        if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        if (body is not null)
        {
            // A JsonNode is written as it stands, and any other object goes through JsonSerializer
            // with default options.
            var json = body is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(accept);
        }
        else if (sharePoint && method == HttpMethod.Post)
        {
            // A SharePoint POST without a body still carries empty content rather than none.
            request.Content = new StringContent("");
        }

        var watch = Stopwatch.StartNew();
        var customer = current.Tenant?.Label ?? tenantId;
        HttpResponseMessage response;
        // A network failure or timeout counts as no answer only when the caller's own token wasn't
        // cancelled. It is logged with status 0 and replaced by NoAnswer, while a caller's
        // cancellation passes through unchanged.
        try { response = await httpFactory.CreateClient("microsoft").SendAsync(request, ct); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { activity.Add(customer, method, url, 0, watch.ElapsedMilliseconds); throw NoAnswer(); }
        // Every answered attempt is logged with its status and elapsed milliseconds before the
        // body is read, so failures are recorded too.
        activity.Add(customer, method, url, (int)response.StatusCode, watch.ElapsedMilliseconds);
        using (response)
        {
            string text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // Never the address itself — it can hold a subscription id or name.
                string target = new Uri(url).AbsolutePath.Replace("/v1.0", "");
                // A partner (GDAP) sign-in can't reach a customer's SharePoint.
                if (response.StatusCode == HttpStatusCode.Unauthorized && tokens.IsPartnerSignIn(tenantId)
                    && (sharePoint || target.StartsWith("/sites", StringComparison.OrdinalIgnoreCase)
                                   || target.Contains("/drive", StringComparison.OrdinalIgnoreCase)))
                    throw new MicrosoftApiException(response.StatusCode,
                        Tr.T("Microsoft doesn't let partner accounts (GDAP) into the SharePoint sites of a customer. Sign in with an admin account of the customer itself."))
                    { NeedsOwnSignIn = true };
                // The thrown message ends with the method and path, as in "Insufficient privileges
                // [GET /users]".
                throw new MicrosoftApiException(response.StatusCode, $"{ErrorMessage(text, response)} [{method.Method} {target}]");
            }
            // An empty or blank body, as with 204, yields null instead of a parse error.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
    }

    private static string ErrorMessage(string text, HttpResponseMessage response)
    {
        // The message comes as a plain string, as an object with a value,
        // or under odata.error.
        try
        {
            // Text that isn't JSON, including an empty body, throws JsonException here, which
            // falls through to the status line.
            var error = JsonNode.Parse(text)?["error"];
            var message = error?["message"] is JsonValue plain
                ? plain.GetValue<string>() : error?["message"]?["value"]?.GetValue<string>();
            if (message is null)
                message = JsonNode.Parse(text)?["odata.error"]?["message"]?["value"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(message))
                return message;
        }
        catch (JsonException) { }
        // The fallback reads like "404 Not Found".
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    /// <summary>Timeout or a connection that dropped.</summary>
    public static MicrosoftApiException NoAnswer()
        => new(HttpStatusCode.ServiceUnavailable, Tr.T("Microsoft didn't answer in time, or the internet connection dropped. Please try again."));

    /// <summary>Many Graph resources at once, twenty to a batch — lists that
    /// need one extra detail per entry, without asking once per entry.</summary>
    public async Task<Dictionary<string, JsonNode?>> GraphBatchGetAsync(
        IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        var result = new Dictionary<string, JsonNode?>();
        // Duplicate paths are asked for once, and each chunk of up to 20 becomes one POST to
        // /$batch, so 45 paths take three posts of 20, 20 and 5.
        foreach (var chunk in paths.Distinct().Chunk(20))
        {
            var request = new JsonObject { ["requests"] = new JsonArray(chunk.Select((p, i) => (JsonNode)new JsonObject
            {
                // The id is the index within the chunk, which lets answers be matched back to
                // their paths whatever order they come in. Paths are relative to the v1.0 base.
                ["id"] = i.ToString(), ["method"] = "GET", ["url"] = p
            }).ToArray()) };
            var answers = (await GraphSendAsync(HttpMethod.Post, "/$batch", request, ct))?["responses"]?.AsArray() ?? [];
            foreach (var answer in answers)
                if (int.TryParse(answer.Str("id"), out var i) && i < chunk.Length)
                    result[chunk[i]] = answer.Int("status") is >= 200 and < 300 ? answer?["body"] : null;
        }
        return result;
    }

    /// <summary>The claims of the current sign-in for one protected service,
    /// read from the payload of its access token.</summary>
    public async Task<JsonNode?> TokenClaimsAsync(string resource, CancellationToken ct = default)
    {
        var tenantId = current.Require();
        var token = await tokens.GetAccessTokenAsync(tenantId, resource, ct);
        // The payload is the second dot-separated part of the token, in base64url. A token with
        // fewer than two parts gives null.
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        var raw = parts[1].Replace('-', '+').Replace('_', '/');
        // Base64url drops padding. A 10-character part gets (4 - 2) % 4 = 2 '=' signs, and a
        // 12-character part gets none.
        raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
        return JsonNode.Parse(Convert.FromBase64String(raw));
    }

    /// <summary>A $search query part over the given fields, joined with OR,
    /// plus $count.</summary>
    public static string Search(string text, params string[] fields)
    {
        // Backslashes and quotes are escaped so the text can't end the quoted term early.
        var escaped = text.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Search("ann", "displayName", "mail") gives "displayName:ann" OR "mail:ann". The whole
        // query is URL-escaped and starts with "&", so it follows a path that already holds a "?".
        var search = string.Join(" OR ", fields.Select(f => $"\"{f}:{escaped}\""));
        return "&$search=" + Uri.EscapeDataString(search) + "&$count=true";
    }
}

/// <summary>Lenient accessors for JSON trees; a missing or mistyped value gives
/// the empty default.</summary>
public static class JsonNodeExtensions
{
    /// <summary>
    /// A value of the wrong JSON type gives the default. A string "5" read through Int gives 0, and
    /// a number read through Str gives "".
    /// </summary>
    public static string Str(this JsonNode? node, string name)
        => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    public static bool Bool(this JsonNode? node, string name)
        => node?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static int Int(this JsonNode? node, string name)
        => node?[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
    /// <summary>
    /// Empty strings are dropped, and a missing or non-array property gives an empty sequence.
    /// </summary>
    public static IEnumerable<string> Strings(this JsonNode? node, string name)
        => node?[name] is JsonArray array
            ? array.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)
            : [];
}
