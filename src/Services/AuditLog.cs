using System.Text.Json;

namespace TenantSupport365.Services;

/// <summary>Every change the program makes: when, who (the account signed in at the tenant), where and what.
/// One JSON array per line in audit.log in the user's data folder.</summary>
public sealed class AuditLog(CurrentTenant current, TokenStore tokens)
{
    private static readonly Lock FileLock = new();
    private static string FilePath => Path.Combine(AppPaths.UserData, "audit.log");

    public void Write(string action, string target, string? detail = null)
    {
        var tenantId = current.TenantId;
        var who = tenantId is null ? Environment.UserName : tokens.AccountFor(tenantId) ?? Environment.UserName;
        string[] line = [DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss"), who, current.Tenant?.Label ?? "", action, target, detail ?? ""];
        lock (FileLock) File.AppendAllText(FilePath, JsonSerializer.Serialize(line) + Environment.NewLine);
    }

    /// <summary>The newest <paramref name="count"/> entries, newest first: time, who, tenant, action, target, detail.</summary>
    public static IReadOnlyList<string[]> Recent(int count)
    {
        string[] lines;
        lock (FileLock) lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [];
        return lines.Reverse().Take(count).Select(l => JsonSerializer.Deserialize<string[]>(l) ?? []).ToList();
    }
}
