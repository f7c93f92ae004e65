namespace TenantSupport365.Services;

/// <summary>Opens a link in a private Microsoft Edge window of its own per customer.</summary>
public static class PrivateBrowser
{
    public static bool Open(string link, string tenantId) => throw new NotImplementedException("issue 3");
}
