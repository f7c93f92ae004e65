/*
 * Turns a service plan identifier into display text by scanning an ordered table of prefix and
 * name pairs and returning the first match. Each name is a delegate, so its text is produced on
 * every lookup rather than fixed once when the type loads. Friendly is the only entry point and
 * keeps no state between calls, so lookups need no setup and may run in any order.
 */
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// Friendly names for the service plans inside Microsoft 365 licenses. Plans are
/// matched by family prefix, so a new SKU's plans resolve without a list change;
/// unknown plans come back unchanged. Prefix order matters (EXCHANGE_S_ARCHIVE_ADDON
/// starts with EXCHANGE_S_).
/// </summary>
public static class ServicePlanNames
{
    /// <summary>
    /// Because the first matching prefix wins, any prefix that starts with another listed prefix
    /// must come before it. So SHAREPOINTWAC sits above SHAREPOINT, and AAD_PREMIUM_P2 sits above
    /// AAD_PREMIUM. For example, AAD_PREMIUM_P2 stops at its own entry and gives "Entra ID P2"; if
    /// the two were swapped, it would match AAD_PREMIUM and give "Entra ID P1". Some prefixes share
    /// a name, such as OFFICESUBSCRIPTION and OFFICE_BUSINESS.
    /// </summary>
    static readonly (string Prefix, System.Func<string> Name)[] Families =
    [
        ("EXCHANGE_S_ARCHIVE", () => Tr.T("Exchange Online archive")),
        ("EXCHANGE_S_", () => Tr.T("Exchange Online (e-mail)")),
        ("TEAMS", () => "Microsoft Teams"),
        ("MCOEV", () => "Teams Phone"),
        ("MCOSTANDARD", () => Tr.T("Teams calls and meetings")),
        ("MCOMEETADV", () => Tr.T("Teams audio conferencing")),
        ("SHAREPOINTWAC", () => Tr.T("Office on the web")),
        ("SHAREPOINT", () => Tr.T("SharePoint and OneDrive")),
        ("ONEDRIVE", () => "OneDrive"),
        ("OFFICESUBSCRIPTION", () => Tr.T("Office apps (Word, Excel, Outlook...)")),
        ("OFFICE_BUSINESS", () => Tr.T("Office apps (Word, Excel, Outlook...)")),
        ("INTUNE", () => Tr.T("Intune (device management)")),
        ("AAD_PREMIUM_P2", () => "Entra ID P2"),
        ("AAD_PREMIUM", () => "Entra ID P1"),
        ("AAD_SMB", () => "Entra ID"),
        ("MFA_PREMIUM", () => Tr.T("Multi-factor authentication")),
        ("FORMS_PLAN", () => "Microsoft Forms"),
        ("PROJECTWORKMANAGEMENT", () => "Microsoft Planner"),
        ("BPOS_S_TODO", () => "Microsoft To Do"),
        ("MICROSOFTBOOKINGS", () => "Microsoft Bookings"),
        ("SWAY", () => "Sway"),
        ("YAMMER", () => "Viva Engage"),
        ("STREAM", () => "Microsoft Stream"),
        ("POWERAPPS", () => "Power Apps"),
        ("FLOW_", () => "Power Automate"),
        ("POWER_VIRTUAL_AGENTS", () => "Copilot Studio"),
        ("BI_AZURE", () => "Power BI"),
        ("ATP_ENTERPRISE", () => "Defender for Office 365 (Plan 1)"),
        ("THREAT_INTELLIGENCE", () => "Defender for Office 365 (Plan 2)"),
        ("MDE_SMB", () => "Defender for Business"),
        ("WINDEFATP", () => "Defender for Endpoint"),
        ("MDE_LITE", () => "Defender for Endpoint (Plan 1)"),
        ("RMS_S_", () => Tr.T("Information protection (encryption)")),
        ("MIP_S_", () => Tr.T("Information protection (labels)")),
        ("WHITEBOARD", () => "Microsoft Whiteboard"),
        ("VIVA", () => "Microsoft Viva"),
        ("WIN10_PRO_ENT_SUB", () => Tr.T("Windows Enterprise upgrade")),
        ("WINBIZ", () => Tr.T("Windows Enterprise upgrade")),
        ("M365_LIGHTHOUSE", () => "Microsoft 365 Lighthouse"),
        ("Bing_Chat_Enterprise", () => "Microsoft 365 Copilot Chat"),
    ];

    /// <summary>Friendly name for a service plan; unknown plans come back unchanged.</summary>
    public static string Friendly(string plan)
    {
        // The scan is linear and ignores case with ordinal rules, so "teams1" matches TEAMS. A
        // plan matching no prefix falls through and is returned as given.
        foreach (var (prefix, name) in Families)
            if (plan.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return name();
        return plan;
    }
}
