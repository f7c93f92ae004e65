using System.ComponentModel;
using System.Diagnostics;

namespace TenantSupport365.Services;

/// <summary>Opens a link in a private Microsoft Edge window of its own per customer.</summary>
public static class PrivateBrowser
{
    /// <summary>False when Microsoft Edge isn't there. Each customer gets its own browser profile, so the sign-in of
    /// one customer's admin never mixes with another's or with the engineer's own.</summary>
    public static bool Open(string link, string tenantId)
    {
        var edge = OperatingSystem.IsWindows()
            ? new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                .Select(f => Path.Combine(Environment.GetFolderPath(f), @"Microsoft\Edge\Application\msedge.exe")).FirstOrDefault(File.Exists)
            : "microsoft-edge";
        if (edge is null) return false;
        var profile = Path.Combine(AppPaths.UserData, "edge", tenantId);
        try
        {
            Process.Start(new ProcessStartInfo(edge, ["--inprivate", "--user-data-dir=" + profile, link]))?.Dispose();
            return true;
        }
        catch (Win32Exception) { return false; }
    }
}
