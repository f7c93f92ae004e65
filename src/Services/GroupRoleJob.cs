using System.Collections.Concurrent;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// A Partner Center task that may take minutes, for example the "Give this role to all customers"
/// operation (one GDAP assignment per customer).
/// </summary>
public sealed class GroupRoleJob
{
	/// <summary>
	/// Given, Already, Skipped and Failed sort each customer's result into one of four outcomes.
	/// </summary>
	public enum Outcome { Given, Already, Skipped, Failed }

	public sealed record Row(string Customer, Outcome Kind, string Text, string? Link = null);

	/// <summary>Short random id the page polls with.</summary>
	public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
	/// <summary>
	/// Find and Running compare this to keep one partner from seeing another's job.
	/// </summary>
	public required string PartnerId { get; init; }

	/// <summary>What the job does; <c>"role"</c> gives a GDAP role to all customers.</summary>
	public string Kind { get; init; } = "role";
	public DateTimeOffset StartedOn { get; } = DateTimeOffset.Now;

	/// <summary>
	/// Only the count is kept, to show progress against the number of rows.
	/// </summary>
	public required int Total { get; init; }
	public string GroupName { get; set; } = "";

	/// <summary>The next customer to process — shown from the moment the run starts, so a customer's name
	/// appears even when its own answer takes a while.</summary>
	public string Current { get; set; } = "";
	/// <summary>
	/// A concurrent queue lets the background task add rows while a poll reads them; Rows hands
	/// back a snapshot, not the live queue.
	/// </summary>
	private readonly ConcurrentQueue<Row> _rows = new();

	public IReadOnlyList<Row> Rows => _rows.ToArray();
	public void Add(string customer, Outcome kind, string text, string? link = null) => _rows.Enqueue(new(customer, kind, text, link));

	/// <summary>
	/// Volatile, because the stop is set by a request thread and read by the background task.
	/// </summary>
	private volatile bool _stopRequested;

	/// <summary>Asked of the background task by the progress poll — it then stops at the next customer.</summary>
	public bool StopRequested => _stopRequested;
	public void RequestStop() => _stopRequested = true;

	/// <summary>The task saw the stop and ended instead of running through all customers.</summary>
	public bool Stopped { get; set; }

	/// <summary>
	/// Set in a finally, so even a failed run stops counting as running.
	/// </summary>
	public bool Finished { get; set; }
	/// <summary>
	/// Null while no error happened; otherwise the text shown on the page.
	/// </summary>
	public string? Error { get; set; }

	/// <summary>The state for a progress display that polls it.</summary>
	public object Progress() => new
	{
		percent = Finished || Total == 0 ? 100 : 100 * Rows.Count / Total,
		text = Tr.T("Customer {0} of {1}", Math.Min(Rows.Count + 1, Total), Total),
		current = Current,
		stopping = StopRequested,
		finished = Finished,
	};
}
