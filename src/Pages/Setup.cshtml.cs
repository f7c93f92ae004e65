using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages;

/// <summary>The settings of this computer: the app registration, the address colleagues open, Caddy and the tray icon.
/// Saved in the TenantSupport section of the machine settings file, which the next start reads.</summary>
public class SetupModel(IOptions<TenantSupportOptions> options) : AppPageModel
{
    [BindProperty]
    public TenantSupportOptions Settings { get; set; } = new();

    public void OnGet() => Settings = options.Value;

    public IActionResult OnPost()
    {
        if (!Uri.TryCreate(Settings.PublicUrl, UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
        {
            Error = T("\"{0}\" isn't a web address. Type it with https:// in front, for example https://support.local.", Settings.PublicUrl);
            return Page();
        }

        // Other keys in the file stay as they are; an empty secret keeps the one saved before.
        var file = AppPaths.MachineSettingsFile;
        var root = System.IO.File.Exists(file) ? JsonNode.Parse(System.IO.File.ReadAllText(file)) as JsonObject ?? [] : [];
        if (root["TenantSupport"] is not JsonObject section) root["TenantSupport"] = section = [];
        section["ClientId"] = Settings.ClientId?.Trim() ?? "";
        if (Settings.ClientSecret is { Length: > 0 } secret) section["ClientSecret"] = secret;
        section["PublicUrl"] = url.GetLeftPart(UriPartial.Authority);
        section["UseCaddy"] = Settings.UseCaddy;
        section["HttpPort"] = Settings.HttpPort;
        section["ShowTrayIcon"] = Settings.ShowTrayIcon;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        Flash = T("Saved. Stop TenantSupport365 (tray icon > Stop) and start it again to use the new settings.");
        return RedirectToPage();
    }
}
