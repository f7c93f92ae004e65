namespace TenantSupport365.Services;

/// <summary>The tenant has no usable sign-in (none remembered, or Microsoft refused it); the middleware starts a new one.</summary>
public sealed class SignInRequiredException(string tenantId, string? message = null)
    : Exception(message ?? "A sign-in is needed for " + tenantId + ".")
{
    public string TenantId { get; } = tenantId;
}
