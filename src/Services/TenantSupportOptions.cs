namespace TenantSupport365.Services;

/// <summary>The TenantSupport section: the machine settings file, then the command line.</summary>
public sealed class TenantSupportOptions
{
    /// <summary>The multi-tenant app registration the program signs in with.</summary>
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";

    /// <summary>The address colleagues on the LAN open (Caddy's site), e.g. https://support.local.</summary>
    public string PublicUrl { get; set; } = "https://localhost";

    /// <summary>Caddy in front for HTTPS on the LAN; off, the program serves <see cref="HttpPort"/> on 127.0.0.1 itself.</summary>
    public bool UseCaddy { get; set; } = true;
    public int HttpPort { get; set; } = 5365;

    public bool ShowTrayIcon { get; set; } = true;

    /// <summary>Empty: Microsoft itself. Otherwise a base address (http://127.0.0.1:5399) that stands in for Microsoft's hosts.</summary>
    public string MicrosoftAt { get; set; } = "";
}
