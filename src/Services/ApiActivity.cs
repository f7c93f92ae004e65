namespace TenantSupport365.Services;

/// <summary>The Microsoft API calls of this run, for the API button: a count and the latest entries.</summary>
public sealed class ApiActivity
{
    public sealed record Entry(long N, DateTimeOffset At, string Customer, string Method, string Url, int Status, long Ms);

    private const int Keep = 500;
    private readonly Lock _lock = new();
    private readonly LinkedList<Entry> _recent = new();
    private long _count;

    public long Count => Interlocked.Read(ref _count);

    public void Add(string customer, HttpMethod method, string url, int status, long ms)
    {
        lock (_lock)
        {
            _recent.AddLast(new Entry(++_count, DateTimeOffset.Now, customer, method.Method, url, status, ms));
            if (_recent.Count > Keep) _recent.RemoveFirst();
        }
    }

    /// <summary>The newest entries after running number <paramref name="after"/>, newest first, at most <paramref name="max"/>.</summary>
    public List<Entry> Recent(int max, long after)
    {
        lock (_lock) return _recent.Reverse().TakeWhile(e => e.N > after).Take(max).ToList();
    }
}
