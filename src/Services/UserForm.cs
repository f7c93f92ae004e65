/*
 * Mutable bag of user profile fields, where the two required-looking names start as empty strings
 * and every other field starts null.
 */
namespace TenantSupport365.Services;

public sealed class UserForm
{
    public string DisplayName { get; set; } = "";
    public string UserPrincipalName { get; set; } = "";
    public string? GivenName { get; set; }
    public string? Surname { get; set; }
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public string? OfficeLocation { get; set; }
    public string? MobilePhone { get; set; }
    public string? CompanyName { get; set; }
    public string? UsageLocation { get; set; }
}
