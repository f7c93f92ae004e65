namespace TenantSupport365.Services;

/// <summary>The SharePoint permission levels the program gives, as SharePoint's role type ids (getbytype).</summary>
public enum AccessLevel
{
    Read = 2,
    Contribute = 3,
    FullControl = 5,
    Edit = 6,
}
