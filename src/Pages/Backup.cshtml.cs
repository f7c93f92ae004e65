/*
 * Backup page for the whole app. GET counts every stored customer, hidden ones included, and every
 * stored sign-in, for the page to show. The download post checks the chosen password, asks
 * BackupService for the file bytes, writes an audit entry and sends the file. The restore post
 * reads the upload into memory, hands it to BackupService with the password, audits the result and
 * opens the customer list. Each failure becomes a flash message and a redirect back to this page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages;

/// <summary>In-app backup and restore. The file is encrypted with the password the engineer chooses.</summary>
public class BackupModel(BackupService backup, AuditLog audit, TenantStore tenants, TokenStore tokens) : AppPageModel
{
    public const int MinimumPassword = 12;
    public int Customers { get; private set; }
    public int SignIns { get; private set; }

    public void OnGet()
    {
        Customers = tenants.AllWithHidden().Count;
        SignIns = tokens.Export().Count;
    }

    public IActionResult OnPostDownload(string password, string repeat)
    {
        // A null password, or one shorter than 12 characters, stops here; the redirect lets the
        // TempData message show on the next GET.
        if (password is null || password.Length < MinimumPassword)
        { FlashError = T("Choose a password of at least {0} characters for the backup.", MinimumPassword); return RedirectToPage(); }
        if (password != repeat) { FlashError = T("The two passwords aren't the same. Type them again."); return RedirectToPage(); }

        var bytes = backup.Create(password, out var summary);
        audit.Write("Backup made", $"{summary.Customers} customers, {summary.SignIns} sign-ins");
        return File(bytes, "application/octet-stream", $"TenantSupport365-{DateTime.Now:yyyy-MM-dd}.ts365backup");
    }

    public async Task<IActionResult> OnPostRestoreAsync(IFormFile? file, string password)
    {
        // A missing file, an empty file or one over 20 * 1024 * 1024 = 20,971,520 bytes all get
        // this same message.
        if (file is null || file.Length == 0 || file.Length > 20 * 1024 * 1024)
        { FlashError = T("Choose the backup file first."); return RedirectToPage(); }
        await using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        try
        {
            // A null password is passed as an empty string. Any InvalidDataException from Restore
            // already carries a readable message, which the catch shows as it stands.
            var summary = backup.Restore(stream.ToArray(), password ?? "");
            audit.Write("Backup restored", file.FileName, $"{summary.Customers} customers, {summary.SignIns} sign-ins");
            Flash = T("Restored: {0} customers and {1} sign-ins. TenantSupport365 is ready; the customers open without signing in again.", summary.Customers, summary.SignIns);
            // On success the engineer lands on the customer list rather than back on this page.
            return Redirect("/Tenants");
        }
        catch (InvalidDataException ex) { FlashError = ex.Message; return RedirectToPage(); }
    }
}
