using System.Text.Json;

namespace TenantSupport365.Services;

public sealed record LibraryStorage(
    LibraryRow Library, long? Total, long? Current, long? Files)
{
    /// <summary>
    /// Null when either size is unknown; clamped at zero so a current size above the total never
    /// yields negative old-version bytes.
    /// </summary>
    public long? OldVersions => Total is long t && Current is long c
        ? Math.Max(0, t - c) : null;
}

public sealed record VersionHeavyFile(
    string Site, string Library, string Name, string ServerRelativeUrl,
    long FileSize, long VersionBytes, int Versions, bool Estimated,
    string WebUrl) { public string Key => WebUrl + "|" + ServerRelativeUrl; }

public sealed record CleanupResult(int Files, int Versions, long Bytes,
    List<string> Failed, bool Stopped = false);
