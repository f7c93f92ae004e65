using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TenantSupport365.Services;

/// <summary>Where something went wrong, remembered between sessions so the cause can be worked out later. The description lives in the log itself - what was being attempted and any Microsoft error - and never in the reference number the alert shows, which stays a bare token that cannot be mistaken for an account, a tenant or a client's data. Kept for 90 days, after which a month of records is deleted.</summary>
public sealed class ProblemLog(ILogger<ProblemLog> log)
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing this text makes every existing
    /// line unreadable, and Read skips those lines without error.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TenantSupport365 problems");
    private static readonly string Version = typeof(ProblemLog).Assembly.GetName().Version?.ToString(3) ?? "";
    public const int KeepDays = 90;
    private readonly Lock _lock = new();
    private DateTime _cleaned;
    public static string FileFor(DateTimeOffset at) => Path.Combine(AppPaths.UserData, $"problems-{at:yyyy-MM}.log");

    /// <summary>Records a problem and returns its reference for the notice, or null if it could not be written. The reference is only a handle - the description, what was being attempted and any error, goes to the log file.</summary>
    public string? Record(string kind, string message, string where, string tenant)
    {
        var problem = new Problem { Kind = kind, Message = message, Where = where, Tenant = tenant, Version = Version };
        return Append(problem) ? problem.Id : null;
    }

    /// <summary>Adds a note later, e.g. while working out what the user did; matched by id so it joins the record above.</summary>
    public bool AddNote(string id, string note) => Append(new Problem { Id = id, Kind = "note", Note = note.Length > 1000 ? note[..1000] : note, Version = Version });
    private bool Append(Problem problem)
    {
        try
        {
            // Base64 keeps each encrypted record on a single line, which Read relies on when it
            // splits the file with ReadAllLines.
            var line = Convert.ToBase64String(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(problem), Entropy, DataProtectionScope.CurrentUser));
            lock (_lock)
            {
                File.AppendAllText(FileFor(problem.At), line + Environment.NewLine);
                // _cleaned starts at DateTime.MinValue, so the first write of a session cleans,
                // and later writes clean at most once a day.
                if (_cleaned.Date != DateTime.Today) Clean();
            }
            log.LogInformation("Problem {Id} ({Kind}) at {Where}: {Message}", problem.Id, problem.Kind, problem.Where, problem.Message);
            return true;
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        {
            log.LogWarning("Problem log not written: {Error}", e.Message);
            return false;
        }
    }
    private void Clean()
    {
        _cleaned = DateTime.Today;
        foreach (var file in Directory.GetFiles(AppPaths.UserData, "problems-*.log"))
            try { if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-KeepDays)) File.Delete(file); }
            catch (IOException) { }
    }
    /// <summary>The recent problems, newest first, with notes merged in.</summary>
    public static List<Problem> Read(int days = KeepDays)
    {
        var all = new List<Problem>();
        foreach (var file in Directory.GetFiles(AppPaths.UserData, "problems-*.log"))
            foreach (var line in File.ReadAllLines(file))
                try { if (JsonSerializer.Deserialize<Problem>(ProtectedData.Unprotect(Convert.FromBase64String(line), Entropy, DataProtectionScope.CurrentUser)) is { } p) all.Add(p); }
                catch (Exception e) when (e is FormatException or CryptographicException or JsonException) { }
        // Notes are grouped by id and joined with " / " in file order. Notes sit in the file for
        // the month they were added, so they still join a problem from an earlier month.
        var notes = all.Where(p => p.Kind == "note").GroupBy(p => p.Id).ToDictionary(g => g.Key, g => string.Join(" / ", g.Select(n => n.Note)));
        // Only problems newer than the window are returned, but notes merge in whatever their age.
        return all.Where(p => p.Kind != "note" && p.At > DateTimeOffset.Now.AddDays(-days))
            .Select(p => { if (notes.TryGetValue(p.Id, out var n)) p.Note = n; return p; }).OrderByDescending(p => p.At).ToList();
    }
}
