using System.Text.Json;

namespace TenantSupport365.Services;

/// <summary>The customer list, kept as a JSON file in the user's data folder.</summary>
public sealed class TenantStore
{
    /// <summary>
    /// Guards both _all and the file. Add, Update and HomePartner call Find while holding it, which
    /// Lock allows because the same thread may enter it again.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<TenantEntry> _all;
    private static string FilePath => Path.Combine(AppPaths.UserData, "tenants.json");

    public TenantStore()
    {
        // A missing file, or JSON that reads as null, gives an empty list. Malformed JSON throws
        // here.
        _all = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<TenantEntry>>(File.ReadAllText(FilePath)) ?? [] : [];
    }

    /// <summary>The customers that aren't hidden.</summary>
    public List<TenantEntry> All()
    {
        lock (_lock) return _all.Where(t => !t.Hidden).ToList();
    }

    public List<TenantEntry> AllWithHidden()
    {
        lock (_lock) return _all.ToList();
    }

    public TenantEntry? Find(string? tenantId)
    {
        // Returns null for null or empty without taking the lock. IDs match regardless of case.
        if (string.IsNullOrEmpty(tenantId)) return null;
        lock (_lock) return _all.FirstOrDefault(t => t.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds a customer, or fills in what an existing entry lacks.</summary>
    public TenantEntry Add(string tenantId, string domain, string? name = null, string? via = null)
    {
        lock (_lock)
        {
            var entry = Find(tenantId);
            // Never overwrites values already present: only an empty Domain and a null Name or Via
            // are filled in.
            if (entry is null) _all.Add(entry = new TenantEntry { TenantId = tenantId, Domain = domain, Name = name, Via = via });
            else
            {
                if (entry.Domain.Length == 0) entry.Domain = domain;
                entry.Name ??= name;
                entry.Via ??= via;
            }
            Save();
            return entry;
        }
    }

    public void Update(string tenantId, Action<TenantEntry> change)
    {
        lock (_lock)
        {
            // An unknown ID changes nothing, saves nothing and raises no error.
            if (Find(tenantId) is not { } entry) return;
            change(entry);
            Save();
        }
    }

    public void Remove(string tenantId)
    {
        lock (_lock)
        {
            _all.RemoveAll(t => t.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase));
            Save();
        }
    }

    /// <summary>The partner tenant most other customers are reached through.</summary>
    public TenantEntry? HomePartner()
    {
        // The Via shared by the most customers wins, and ties keep first-seen order. A Via that
        // names no listed customer is skipped for the next one.
        lock (_lock)
            return _all.Where(t => t.Via is not null).GroupBy(t => t.Via!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).Select(g => Find(g.Key)).FirstOrDefault(t => t is not null);
    }

    private void Save()
    {
        // Writing to a temporary file first means a failed write leaves the previous tenants.json
        // intact.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_all));
        File.Move(temp, FilePath, overwrite: true);
    }
}
