using System.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;

namespace TenantSupport365.Pages;

/// <summary>
/// The error page is never cached, so each crash renders fresh.
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel(ProblemLog problems, CurrentTenant current, ILogger<ErrorModel> log) : PageModel
{
    public string? RequestId { get; private set; }

    /// <summary>The reference of the recorded problem, for the page to show.</summary>
    public string? ProblemId { get; private set; }

    /// <summary>Logs the exception that took the page down, with the URL it was on, and records it in the problem log.</summary>
    public void OnGet()
    {
        // Prefers the trace activity id, falling back to the request's own identifier.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        if (HttpContext.Features.Get<IExceptionHandlerPathFeature>() is { Error: { } ex } feature)
        {
            log.LogError(ex, "Unhandled error on {Path}", feature.Path);
            // The current tenant may not be resolvable here; the entry is still recorded.
            string? tenant = null;
            // Only InvalidOperationException is swallowed; the entry is then recorded with no
            // tenant.
            try { tenant = current.Tenant?.Label; } catch (InvalidOperationException) { }
            // Shows the page route when known, else the path, with the path always in brackets.
            ProblemId = problems.Record("crash", ex.GetType().Name + ": " + ex.Message, $"{feature.RouteValues?["page"] ?? feature.Path} ({feature.Path})", tenant);
        }
    }

    /// <summary>A failed post is re-run here as a post: recorded the same way.</summary>
    public void OnPost() => OnGet();
}
