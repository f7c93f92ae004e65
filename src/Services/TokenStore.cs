using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TenantSupport365.Services;

/// <summary>
/// Holds, for every tenant, what is needed to sign a session back in without
/// asking again: the refresh token and the account that granted it, plus
/// in-memory access tokens per resource.
///
/// Refresh tokens rotate on use, so each exchange that returns a new one writes
/// it straight back to disk.
///
/// Kept in AppPaths.UserData as tokens.dat, encrypted at rest with Windows Data
/// Protection (DPAPI, per user). What this protects: a copy of tokens.dat leaked
/// off the machine cannot be replayed as this user. What it does not protect
/// against: code already running as the same Windows user, which can call
/// Unprotect exactly like the app does.
/// </summary>
public sealed class TokenStore(IHttpClientFactory httpFactory, IOptions<TenantSupportOptions> options,
    TenantStore tenants, ApiActivity activity,
    ILogger<TokenStore> log)
{
    /// <summary>The Microsoft Graph resource.</summary>
    public const string GraphResource = "https://graph.microsoft.com";

    /// <summary>The Microsoft Graph default scope.</summary>
    public const string GraphScope = "https://graph.microsoft.com/.default";

    /// <summary>
    /// Guards the loaded dictionary and the file write together; the dictionary is not thread-safe,
    /// so every read or change of All goes through this lock. Lock is re-entrant on the same
    /// thread, so Persist can take it while a caller already holds it.
    /// </summary>
    private readonly Lock _fileLock = new();
    /// <summary>
    /// Only one token refresh runs at a time across all tenants, so a rotated refresh token is
    /// written before the next exchange reads it.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> _access = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When each access token was fetched, kept apart from the expiry so ForgetIfOlderThan can
    /// judge age rather than remaining lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _fetchedOn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until first read; All loads the file once and later calls share this dictionary.
    /// </summary>
    private Dictionary<string, Saved>? _saved;

    // Name of the HTTP client used for token requests.
    public const string LoginClient = "login";

    private static string FilePath => Path.Combine(AppPaths.UserData, "tokens.dat");

    // Entropy that belongs to the app. It is not a secret - it sits in this
    // assembly - DPAPI binds the data to the user account.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TenantSupport365 sign-ins");

    private Dictionary<string, Saved> All
    {
        get
        {
            lock (_fileLock)
            {
                // Set before the read, so a failed read still leaves an empty dictionary and the
                // file is not tried again.
                if (_saved is not null) return _saved;
                _saved = new(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var protectedBytes = File.ReadAllBytes(FilePath);
                        // Throws CryptographicException when the file was protected by another
                        // Windows user or altered.
                        var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                        foreach (var entry in JsonSerializer.Deserialize<List<Saved>>(json) ?? [])
                            _saved[entry.TenantId] = entry;
                    }
                }
                catch (Exception e) when (e is CryptographicException or JsonException or IOException)
                {
                    // Another Windows account's file, or a damaged one: start empty and say so.
                    log.LogWarning("The remembered sign-ins could not be read ({Error}); every tenant asks for a sign-in again.", e.Message);
                }
                return _saved;
            }
        }
    }

    private void Persist()
    {
        lock (_fileLock)
        {
            // The whole set is rewritten on every change; there is no partial update.
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(All.Values.ToList()), Entropy, DataProtectionScope.CurrentUser);
            var temp = FilePath + ".tmp";
            // Written to a side file and then moved over the old one, so a crash mid-write leaves
            // the previous tokens.dat rather than a truncated one.
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    private static string AccessKey(string tenantId, string resource) => tenantId + "|" + resource.TrimEnd('/');

    /// <summary>
    /// Stores a refresh token. Seeds the access-token cache with the Graph token
    /// when one was given, so the first page needs no second round trip to Microsoft.
    /// </summary>
    public void Save(string tenantId, string account, string refreshToken, string graphToken, int expiresInSeconds)
    {
        lock (_fileLock)
            All[tenantId] = new Saved { TenantId = tenantId, Account = account, RefreshToken = refreshToken, SavedOn = DateTimeOffset.Now };
        Persist();
        if (!string.IsNullOrEmpty(graphToken))
        {
            // Expiry is absolute UTC: a token given with expiresInSeconds 3600 at 10:00 UTC
            // expires at 11:00 UTC.
            _access[AccessKey(tenantId, GraphResource)] = (graphToken, DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds));
            _fetchedOn[AccessKey(tenantId, GraphResource)] = DateTimeOffset.UtcNow;
        }
    }

    private Saved? SourceFor(string tenantId)
    {
        lock (_fileLock)
        {
            // A tenant signed into itself has its own refresh token; every other tenant
            // uses the session of the tenant it is managed through.
            if (All.TryGetValue(tenantId, out var own)) return own;

            // Only one hop is followed: if the managing tenant has no sign-in of its own, the
            // result is null even if it is managed through yet another tenant.
            var managedBy = tenants.Find(tenantId)?.Via;
            return managedBy is not null && All.TryGetValue(managedBy, out var partner) ? partner : null;
        }
    }

    /// <summary>
    /// True when this app could sign in for the tenant without showing a Microsoft login page.
    /// </summary>
    public bool Has(string tenantId) => SourceFor(tenantId) is not null;

    /// <summary>
    /// The account whose session would be used for the tenant: its own refresh token if there is one,
    /// otherwise the session of the tenant through which it is managed.
    /// </summary>
    public string? AccountFor(string tenantId) => SourceFor(tenantId)?.Account;

    /// <summary>True when the tenant has a remembered sign-in of its own.</summary>
    public bool HasOwn(string tenantId)
    {
        lock (_fileLock) return All.ContainsKey(tenantId);
    }

    /// <summary>
    /// True when the tenant is managed through another tenant that has a remembered sign-in, and the
    /// tenant either has no sign-in of its own or one made with that same account.
    /// </summary>
    public bool IsPartnerSignIn(string tenantId)
    {
        lock (_fileLock)
        {
            var partnerId = tenants.Find(tenantId)?.Via;
            // A tenant whose own sign-in came from the same account as its managing tenant still
            // counts as a partner sign-in.
            return partnerId is not null && All.TryGetValue(partnerId, out var partnerSession)
                && (!All.TryGetValue(tenantId, out var own) || own.Account.Equals(partnerSession.Account, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// True when the tenant has a sign-in of its own that was not made by the account of the
    /// tenant it is managed through.
    /// </summary>
    public bool HasOwnAdmin(string tenantId) => HasOwn(tenantId) && !IsPartnerSignIn(tenantId);

    /// <summary>Removes the remembered sign-in and the cached access tokens for a tenant.</summary>
    public void Forget(string tenantId)
    {
        lock (_fileLock) All.Remove(tenantId);
        Persist();
        // The trailing "|" keeps tenant "abc" from dropping keys of tenant "abcd". _fetchedOn
        // entries are left in place.
        foreach (var key in _access.Keys.Where(k => k.StartsWith(tenantId + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            _access.TryRemove(key, out _);
    }

    /// <summary>Drops one cached access token, so the next use of it refreshes.</summary>
    public void ForgetAccessToken(string tenantId, string resource) => _access.TryRemove(AccessKey(tenantId, resource.TrimEnd('/')), out _);

    /// <summary>Drops every cached access token for the tenant.</summary>
    public void ForgetAccessTokens(string tenantId)
    {
        foreach (var key in _access.Keys.Where(k => k.StartsWith(tenantId + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            _access.TryRemove(key, out _);
    }

    /// <summary>
    /// Drops the cached access token for the resource unless it was fetched less than
    /// <paramref name="age"/> ago. Returns true when it was dropped.
    /// </summary>
    public bool ForgetIfOlderThan(string tenantId, string resource, TimeSpan age)
    {
        var key = AccessKey(tenantId, resource.TrimEnd('/'));
        // A resource never fetched has no time recorded and is always dropped.
        if (_fetchedOn.TryGetValue(key, out var fetched) && fetched > DateTimeOffset.UtcNow - age) return false;
        _access.TryRemove(key, out _);
        return true;
    }

    /// <summary>Forgets every remembered sign-in and every cached access token.</summary>
    public void ForgetAll()
    {
        lock (_fileLock) All.Clear();
        Persist();
        _access.Clear();
    }

    /// <summary>The remembered sign-ins, for the backup.</summary>
    public List<Remembered> Export()
    {
        lock (_fileLock)
            return All.Values.Select(s => new Remembered(s.TenantId, s.Account, s.RefreshToken, s.SavedOn)).ToList();
    }

    /// <summary>
    /// Adds the sign-ins carried by a backup, keeping the newer token when this machine already
    /// holds one for the same tenant. Returns how many were added or replaced.
    /// </summary>
    public int Import(IEnumerable<Remembered> remembered)
    {
        var added = 0;
        lock (_fileLock)
        {
            // Entries without a tenant id or refresh token are skipped, not counted.
            foreach (var r in remembered.Where(r => r.TenantId.Length > 0 && r.RefreshToken.Length > 0))
            {
                // On an equal SavedOn the backup wins and the entry is replaced.
                if (All.TryGetValue(r.TenantId, out var current) && current.SavedOn > r.SavedOn) continue;
                All[r.TenantId] = new Saved { TenantId = r.TenantId, Account = r.Account, RefreshToken = r.RefreshToken, SavedOn = r.SavedOn };
                added++;
            }
        }
        Persist();
        // All cached access tokens are dropped, since a replaced refresh token may belong to
        // another account.
        _access.Clear();
        return added;
    }

    /// <summary>A remembered sign-in as carried by a backup.</summary>
    public sealed record Remembered(string TenantId, string Account, string RefreshToken, DateTimeOffset SavedOn);

    /// <summary>
    /// An access token for the requested resource, refreshing against Microsoft's token endpoint
    /// when the cached one is missing or near expiry.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(string tenantId, string resource, CancellationToken ct = default)
    {
        resource = resource.TrimEnd('/');
        // Tokens within two minutes of expiry are treated as expired, so a token is not handed out
        // just before it lapses mid-request.
        if (_access.TryGetValue(AccessKey(tenantId, resource), out var cached) &&
            cached.Expires > DateTimeOffset.UtcNow.AddMinutes(2))
            return cached.Token;

        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another request may have refreshed while this one waited.
            if (_access.TryGetValue(AccessKey(tenantId, resource), out cached) &&
                cached.Expires > DateTimeOffset.UtcNow.AddMinutes(2))
                return cached.Token;

            var source = SourceFor(tenantId) ?? throw new SignInRequiredException(tenantId);
            // False when the refresh token is borrowed from the managing tenant; decides below
            // whether a refusal may erase the remembered token.
            var own = source.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase);
            var o = options.Value;
            var form = new Dictionary<string, string>
            {
                ["client_id"] = o.ClientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = source.RefreshToken,
                ["scope"] = resource + "/.default offline_access"
            };
            if (!string.IsNullOrEmpty(o.ClientSecret)) form["client_secret"] = o.ClientSecret;

            var watch = Stopwatch.StartNew();
            using var response = await PostTokenRequestAsync(tenantId, form, ct);
            // The form carries the client secret and a refresh token, so only the endpoint is recorded.
            activity.Add((tenants.Find(tenantId)?.Label ?? tenantId), HttpMethod.Post,
                $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token ({new Uri(resource).Host})", (int)response.StatusCode, watch.ElapsedMilliseconds);
            // Parsed before the status check because error responses also carry a JSON body with
            // error and error_description.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

            if (!response.IsSuccessStatusCode)
            {
                var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "";
                var description = doc.RootElement.TryGetProperty("error_description", out var d) ? d.GetString() : "";
                log.LogWarning("Token for tenant {Tenant} ({Resource}, {Via}) refused: {Error} {Description}",
                    tenantId, resource, own ? "own sign-in" : "partner sign-in", error, FirstLine(description));

                // A refusal for a resource other than Graph leaves the Graph sign-in intact.
                if (!resource.Equals(GraphResource, StringComparison.OrdinalIgnoreCase))
                    throw new MicrosoftApiException(response.StatusCode, $"{error}: {FirstLine(description)} [token {new Uri(resource).Host}]");

                // Only a refusal of the tenant's own sign-in removes the remembered token.
                if (own && error is "invalid_grant" or "interaction_required")
                    Forget(tenantId);
                // Also reached for a partner sign-in refusal, which leaves the partner's token
                // stored; the caller must prompt a sign-in either way.
                throw new SignInRequiredException(tenantId, $"{error}: {FirstLine(description)}");
            }

            var token = doc.RootElement.GetProperty("access_token").GetString()!;
            // When the endpoint omits expires_in, one hour is assumed.
            var expires = doc.RootElement.TryGetProperty("expires_in", out var x) ? x.GetInt32() : 3600;

            if (doc.RootElement.TryGetProperty("refresh_token", out var rt) &&
                rt.GetString() is { Length: > 0 } newRefresh)
            {
                // The rotated token is stored under the requested tenant, so a tenant that
                // borrowed a partner session now gets an entry of its own with the partner's
                // account.
                lock (_fileLock)
                    All[tenantId] = new Saved { TenantId = tenantId, Account = source.Account, RefreshToken = newRefresh, SavedOn = DateTimeOffset.Now };
                Persist();
            }

            _access[AccessKey(tenantId, resource)] = (token, DateTimeOffset.UtcNow.AddSeconds(expires));
            _fetchedOn[AccessKey(tenantId, resource)] = DateTimeOffset.UtcNow;
            return token;
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Keeps log lines and error messages to the first line of Microsoft's multi-line description;
    /// null gives "".
    /// </summary>
    private static string FirstLine(string? s) => (s ?? "").Split('\n', 2)[0].Trim();

    // Microsoft's login endpoint sometimes drops a connection mid-handshake;
    // the request is tried once more before giving up.
    private async Task<HttpResponseMessage> PostTokenRequestAsync(string tenantId,
        Dictionary<string, string> form, CancellationToken ct)
    {
        var url = "https://login.microsoftonline.com/" + tenantId + "/oauth2/v2.0/token";
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A new FormUrlEncodedContent per attempt, since content is disposed after a send.
                return await httpFactory.CreateClient(LoginClient).PostAsync(url, new FormUrlEncodedContent(form), ct);
            }
            // A cancellation the caller asked for is not retried.
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                log.LogWarning("Token request for {Tenant} failed (attempt {Attempt}): {Error}", tenantId, attempt, e.Message);
                // Two attempts in all; the first failure is logged and the loop retries at once
                // without a delay.
                if (attempt >= 2) throw MicrosoftApi.NoAnswer();
            }
        }
    }

    private sealed class Saved
    {
        public string TenantId { get; set; } = "";
        public string Account { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset SavedOn { get; set; }
    }
}
