using System.Security.Cryptography;

namespace TenantSupport365.Services;

/// <summary>One entry of the <see cref="ProblemLog"/>; a note shares the id of the problem it belongs to.</summary>
public sealed class Problem
{
    /// <summary>A short random token: the reference the notice shows.</summary>
    public string Id { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public string Where { get; set; } = "";
    public string? Tenant { get; set; }
    public string Version { get; set; } = "";
    public string? Note { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.Now;
}
