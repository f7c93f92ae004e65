namespace TenantSupport365.Services;

/// <summary>The address the program answers on for the browser; empty until the server has it.</summary>
public sealed class PublicAddress
{
    public string Url { get; set; } = "";
}
