using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages;

/// <summary>What went wrong lately, newest first, with the notes added to it; the reference a notice showed opens its entry.</summary>
public class ProblemsModel(ProblemLog log) : AppPageModel
{
    public List<Problem> Problems { get; private set; } = [];

    /// <summary>The reference that was followed here, marked in the list and ready for a note.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Id { get; set; }

    public void OnGet() => Problems = ProblemLog.Read();

    public IActionResult OnPostNote(string note)
    {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(note))
            FlashError = T("Write a note first.");
        else if (log.AddNote(Id, note.Trim()))
            Flash = T("Note added to {0}.", Id);
        else
            FlashError = T("The note couldn't be written.");
        return RedirectToPage(new { id = Id });
    }
}
