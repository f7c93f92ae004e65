/*
 * Shows the start page of the customer chosen in the browser. OnGet requires a selected customer
 * and keeps its entry for the page, whose sections link to that customer's areas.
 */
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages;

/// <summary>The start page of the selected customer: its sections. Without a selected customer the list opens.</summary>
public class IndexModel(CurrentTenant current) : AppPageModel
{
    public TenantEntry Customer { get; private set; } = new();

    /// <summary>
    /// This is an expression body, so the list and its Tr.T texts are built anew each time the page
    /// reads it.
    /// </summary>
    public List<(string Icon, string Title, string Text, string Link)> Sections =>
    [
        ("👤", Tr.T("Users"), Tr.T("Accounts, passwords, MFA, licences."), "/Users"),
        ("👥", Tr.T("Groups"), Tr.T("Microsoft 365 and security groups, members and owners."), "/Groups"),
        ("🗂️", "SharePoint", Tr.T("Sites, libraries and who has access."), "/SharePoint"),
        ("💡", Tr.T("Solutions"), Tr.T("Compare two people, clean up SharePoint storage."), "/Solutions"),
        ("🩺", Tr.T("Check"), Tr.T("The connection, permissions and roles at this customer."), "/Check"),
    ];

    public void OnGet()
    {
        // Require throws NoTenantSelectedException when no customer is chosen, before Customer is
        // filled.
        current.Require();
        Customer = current.Tenant!;
    }
}
