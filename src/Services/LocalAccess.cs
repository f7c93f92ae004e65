using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace TenantSupport365.Services;

/// <summary>
/// Who is here: the program runs on the user's own computer, so it does not ask for a username or password.
/// The browser is let in with a random key that is stored in the application's own data directory,
/// and the admission holds only for the run of the program that issued it.
/// </summary>
public sealed class LocalAccess
{
    /// <summary>The claim that says what run the tab belongs to – without it, the cookie says nothing.</summary>
    public const string RunClaim = "ts365_run";

    /// <summary>
    /// There are 32 fresh random bytes per instance, so every start yields a different key.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    /// <summary>One run per execution: a tab from a past run does not work any more when the program is started again.</summary>
    public string RunId { get; } = Guid.NewGuid().ToString("N");

    public string Key => Base64Url(_key);

    /// <summary>The file that holds the key of the latest run.</summary>
    public static string KeyFile => Path.Combine(AppPaths.UserData, "launch.key");

    /// <summary>
    /// The file is overwritten each start, so ReadKey only ever sees the key of the latest
    /// instance.
    /// </summary>
    public LocalAccess()
    {
        // A new key every time the program is started, written where it can be read back with ReadKey.
        File.WriteAllText(KeyFile, Key);
    }

    /// <summary>The address of the browser for opening the program: the way in is the key itself.</summary>
    public static string OpenPath(string key) => "/open?key=" + Uri.EscapeDataString(key);

    /// <summary>
    /// The comparison takes constant time for keys of equal length. A null key never matches, and a
    /// key of different length returns false.
    /// </summary>
    public bool Matches(string? key)
        => key is not null && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(key), System.Text.Encoding.ASCII.GetBytes(Key));

    public ClaimsPrincipal Principal()
        => new(new ClaimsIdentity([
            new Claim(ClaimTypes.Name, Environment.UserName),
            new Claim(RunClaim, RunId),
        ], CookieAuthenticationDefaults.AuthenticationScheme));

    /// <summary>
    /// Accepts the cookie only for the run that issued it: when the claim does not match,
    /// the cookie is rejected and the browser has to be admitted again.
    /// </summary>
    public Task ValidateAsync(CookieValidatePrincipalContext context)
    {
        // A cookie without the claim is rejected too, since null never equals RunId.
        if (context.Principal?.FindFirst(RunClaim)?.Value != RunId)
            context.RejectPrincipal();
        return Task.CompletedTask;
    }

    /// <summary>The key of the last instance – for tools that act without a browser.</summary>
    public static string? ReadKey()
    {
        // A missing or unreadable file gives null. Trim drops surrounding whitespace from the
        // stored key.
        try { return File.Exists(KeyFile) ? File.ReadAllText(KeyFile).Trim() : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// This is Base64url without padding, so 32 bytes become 43 characters that fit a query string
    /// unchanged.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
