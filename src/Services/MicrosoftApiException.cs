using System.Net;

namespace TenantSupport365.Services;

/// <summary>
/// A Microsoft API error that carries the HTTP status of the answer.
/// </summary>
public sealed class MicrosoftApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;

    /// <summary>
    /// This is false unless set in an object initializer.
    /// </summary>
    public bool NeedsOwnSignIn { get; init; }
}
