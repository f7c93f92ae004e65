/*
 * Looks up a license part number in a fixed table and returns its display name, or the part number
 * itself when absent. Unlike service plans, matching is by the whole key, not by prefix. So a SKU
 * that is not listed, even one close to a listed key, shows its raw part number. The names are
 * plain strings, not produced on each call.
 */
namespace TenantSupport365.Services;

/// <summary>
/// Friendly display names for license SKU part numbers.
/// </summary>
public static class SkuNames
{
    /// <summary>
    /// The comparer makes keys match regardless of case, so "spb" and "SPB" both give the Business
    /// Premium name. These entries use the indexer, not Add, so a key repeated under the same
    /// comparer silently replaces the earlier value rather than throwing at type load. Different
    /// keys may share a name; both Copilot Studio trial part numbers map to the same text. Keys
    /// keep their mixed case as written because matching ignores case anyway.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> Names = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["O365_BUSINESS_ESSENTIALS"] = "Microsoft 365 Business Basic",
        ["O365_BUSINESS_PREMIUM"] = "Microsoft 365 Business Standard",
        ["SPB"] = "Microsoft 365 Business Premium",
        ["O365_BUSINESS"] = "Microsoft 365 Apps for business",
        ["OFFICESUBSCRIPTION"] = "Microsoft 365 Apps for enterprise",
        ["EXCHANGESTANDARD"] = "Exchange Online (Plan 1)",
        ["EXCHANGEENTERPRISE"] = "Exchange Online (Plan 2)",
        ["EXCHANGEDESKLESS"] = "Exchange Online Kiosk",
        ["SPE_E3"] = "Microsoft 365 E3",
        ["SPE_E5"] = "Microsoft 365 E5",
        ["ENTERPRISEPACK"] = "Office 365 E3",
        ["ENTERPRISEPREMIUM"] = "Office 365 E5",
        ["STANDARDPACK"] = "Office 365 E1",
        ["SPE_F1"] = "Microsoft 365 F3",
        ["DESKLESSPACK"] = "Office 365 F3",
        ["POWER_BI_STANDARD"] = "Power BI (free)",
        ["POWER_BI_PRO"] = "Power BI Pro",
        ["FLOW_FREE"] = "Power Automate (free)",
        ["TEAMS_EXPLORATORY"] = "Teams Exploratory",
        ["Microsoft_Teams_Essentials"] = "Teams Essentials",
        ["MCOEV"] = "Teams Phone Standard",
        ["AAD_PREMIUM"] = "Entra ID P1",
        ["AAD_PREMIUM_P2"] = "Entra ID P2",
        ["EMS"] = "Enterprise Mobility + Security E3",
        ["INTUNE_A"] = "Intune Plan 1",
        ["VISIOCLIENT"] = "Visio Plan 2",
        ["PROJECTPROFESSIONAL"] = "Project Plan 3",
        ["Microsoft_365_Copilot"] = "Microsoft 365 Copilot",
        ["Office_365_w/o_Teams_Bundle_Business_Premium"] = "Microsoft 365 Business Premium (no Teams)",
        ["O365_BUSINESS_PREMIUM_NOTEAMS"] = "Microsoft 365 Business Standard (no Teams)",
        ["O365_BUSINESS_ESSENTIALS_NOTEAMS"] = "Microsoft 365 Business Basic (no Teams)",
        ["Microsoft_Teams_EEA_New"] = "Microsoft Teams EEA",
        ["Microsoft_Teams_Enterprise_New"] = "Microsoft Teams Enterprise",
        ["MDATP_XPLAT"] = "Microsoft Defender for Endpoint P2",
        ["DEFENDER_ENDPOINT_P1"] = "Microsoft Defender for Endpoint P1",
        ["MDE_SMB"] = "Microsoft Defender for Business",
        ["IDENTITY_THREAT_PROTECTION"] = "Microsoft 365 E5 Security",
        ["ATP_ENTERPRISE"] = "Defender for Office 365 (Plan 1)",
        ["THREAT_INTELLIGENCE"] = "Defender for Office 365 (Plan 2)",
        ["PBI_PREMIUM_PER_USER"] = "Power BI Premium Per User",
        ["POWERAPPS_PER_USER"] = "Power Apps Premium",
        ["POWERAPPS_DEV"] = "Power Apps Developer (free)",
        ["POWERAUTOMATE_ATTENDED_RPA"] = "Power Automate Premium",
        ["CCIBOTS_PRIVPREV_VIRAL"] = "Copilot Studio (viral trial)",
        ["Microsoft_Copilot_Studio_Viral_Trial"] = "Copilot Studio (viral trial)",
        ["STREAM"] = "Microsoft Stream (trial)",
        ["WINDOWS_STORE"] = "Windows Store for Business",
        ["RIGHTSMANAGEMENT_ADHOC"] = "Rights Management Adhoc (free)",
        ["EXCHANGEARCHIVE_ADDON"] = "Exchange Online Archiving",
        ["Win10_VDA_E3"] = "Windows Enterprise E3",
        ["M365_F1"] = "Microsoft 365 F1"
    };

    /// <summary>Friendly name for a SKU part number; unknown part numbers come back unchanged.</summary>
    public static string Friendly(string part)
        => Names.TryGetValue(part, out var n) ? n : part;
}
