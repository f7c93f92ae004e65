using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;

namespace TenantSupport365.Pages;

/// <summary>Shared shell for every page: messages from the last action, and failures shown in plain words.</summary>
public abstract class AppPageModel : PageModel
{
    /// <summary>Something the page says back after an action.</summary>
    [TempData]
    public string? Flash { get; set; }

    /// <summary>Something that went wrong, already written for a human.</summary>
    [TempData]
    public string? FlashError { get; set; }

    /// <summary>A password the admin still needs to copy, e.g. the temporary password for a new account.</summary>
    [TempData]
    public string? Secret { get; set; }

    /// <summary>A problem met on this page, in plain words.</summary>
    public string? Error { get; set; }

    /// <summary>Microsoft reports that this tenant needs its own admin account signed in.</summary>
    public bool NeedsOwnSignIn { get; set; }

    /// <summary>The customer's Global Administrators, offered when one has to sign this tenant in. Loaded when the blocking error arrives.</summary>
    public List<(string Name, string Upn)> CustomerAdmins { get; private set; } = [];

    private async Task NoteAsync(MicrosoftApiException ex)
    {
        NeedsOwnSignIn = ex.NeedsOwnSignIn;
        // Only a blocking error loads the admin list; a failure there is swallowed so the original
        // error still reaches the page.
        if (NeedsOwnSignIn) try { CustomerAdmins = await HttpContext.RequestServices.GetRequiredService<DirectoryService>().GlobalAdminsAsync(); }
            catch (MicrosoftApiException) { /* no names to offer is still a valid answer */ }
    }

    /// <summary>Runs a change and turns any Microsoft error into a plain message, then carries on to <paramref name="onSuccess"/>.</summary>
    protected async Task<IActionResult> ChangeAsync(Func<Task<string>> change, Func<IActionResult> onSuccess, Func<Task<IActionResult>> onError)
    {
        // Flash is set only when the change returns; a throwing change leaves it untouched and the
        // error path runs instead.
        try { Flash = await change(); return onSuccess(); }
        catch (MicrosoftApiException ex) { Error = ex.Message; await NoteAsync(ex); return await onError(); }
    }

    /// <summary>A Microsoft error that a posted handler leaves unhandled becomes a flash message and a redirect back to the same link instead of an error screen.</summary>
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // The handler runs first; only its outcome is inspected here.
        var result = await next();
        var ex = result.Exception as MicrosoftApiException;
        // GET failures are left alone: redirecting a failed GET to itself would loop.
        if (ex is not null && !result.ExceptionHandled && !HttpMethods.IsGet(Request.Method))
        {
            // Marking it handled stops the exception from reaching the error page.
            result.ExceptionHandled = true;
            FlashError = ex.Message;
            // Back to the link the form was submitted from, with any ?id= it was carrying.
            result.Result = Redirect(Request.Path + QueryWithoutHandler(Request.Query));
        }
    }

    /// <summary>Rebuilds the query string minus the handler marker.</summary>
    public static string QueryWithoutHandler(IQueryCollection query)
    {
        // Every value of a repeated key is kept, each escaped, so ?id=a&id=b survives the round
        // trip.
        var kept = query.Where(q => !q.Key.Equals("handler", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(q => q.Value.Select(v => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(v ?? ""))).ToList();
        // An empty query yields "" rather than a bare "?".
        return kept.Count == 0 ? "" : "?" + string.Join("&", kept);
    }

    /// <summary>Records what the page met in the problem log, with the page and the current customer, and returns the entry's id.
    /// The same message is recorded only once per request.</summary>
    public string Track(string kind, string message)
    {
        // Keyed on the message text, so a repeat within this request returns the first entry's id
        // instead of a duplicate.
        if (_tracked.TryGetValue(message, out var id)) return id;
        var http = HttpContext.RequestServices;
        // The handler name is added so posts to different handlers on one path can be told apart,
        // e.g. "POST /Users [Reset]".
        var page = Request.Method + " " + Request.Path + (Request.Query.TryGetValue("handler", out var h) ? " [" + h + "]" : "");
        id = http.GetRequiredService<ProblemLog>().Record(kind, message, page, http.GetRequiredService<CurrentTenant>().Tenant?.Label);
        _tracked[message] = id;
        return id;
    }
    private readonly Dictionary<string, string> _tracked = new();

    /// <summary>Runs a read; a failure is shown on the page instead of a broken one. A change failing at the same time keeps its own message.</summary>
    protected async Task LoadAsync(Func<Task> load)
    {
        // Error is checked before NoteAsync so a read failing after a change keeps the change's
        // message and sign-in state.
        try { await load(); }
        catch (MicrosoftApiException ex) { if (Error is null) await NoteAsync(ex); Error ??= ex.Message; }
    }
}
