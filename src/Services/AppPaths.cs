namespace TenantSupport365.Services;

/// <summary>Where TenantSupport365 keeps its files: the signed-in Windows user's own data folder, and one
/// machine-wide settings file that the Setup page writes. TENANTSUPPORT365_DATA, when set, moves both (a second copy
/// of the program or a test run keeps its files apart).</summary>
public static class AppPaths
{
    private static readonly string? Root = Environment.GetEnvironmentVariable("TENANTSUPPORT365_DATA") is { Length: > 0 } root ? root : null;

    /// <summary>Per-user data: tokens.dat, launch.key, logs, problems, the audit log and the customer list. Created on first use.</summary>
    public static string UserData { get; } = Directory.CreateDirectory(Root is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TenantSupport365")
        : Path.Combine(Root, "user")).FullName;

    /// <summary>The machine-wide settings (the TenantSupport section) the Setup page writes.</summary>
    public static string MachineSettingsFile { get; } = Path.Combine(Root ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TenantSupport365"), "settings.json");

    /// <summary>The name of the mutex that keeps one instance per machine.</summary>
    public static string InstanceName => Root is null ? @"Global\TenantSupport365" : @"Global\TenantSupport365-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Root)))[..16];
}
