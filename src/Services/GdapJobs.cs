using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Services;

/// <summary>
/// Tasks against Partner Center that take longer than an HTTP
/// request lives: the background work keeps running, the page polls the job's state.
/// State is kept in memory, one running job per partner, finished jobs are forgotten
/// after a day.
/// </summary>
public sealed class GdapJobs(IServiceScopeFactory scopes, ILogger<GdapJobs> log)
{
	private readonly ConcurrentDictionary<string, GroupRoleJob> _jobs = new();

	/// <summary>
	/// Creates the job — at most one running per partner, a second call gives back the one running — and
	/// starts the work in the background, one request scope of its own: the scope of a page request
	/// would be gone by then. Progress and the error show on the list page,
	/// <see cref="Find"/> looks the job up by id; <see cref="Running"/> shows an existing one to a
	/// reloaded tab.
	/// </summary>
	public GroupRoleJob Start(string partnerId, IReadOnlyList<TenantEntry> customers, string? groupId) =>
		Start(partnerId, customers.Count, "role", (services, job) =>
			services.GetRequiredService<GdapAssign>().GiveRoleToAllAsync(customers, groupId, job));

	/// <summary>
	/// Like the above, but for any operation: <paramref name="work"/> gets a fresh request scope to
	/// work in (the page's scope is gone by the time it runs).
	/// </summary>
	public GroupRoleJob Start(string partnerId, int total, string kind, Func<IServiceProvider, GroupRoleJob, Task> work)
	{
		// A second start while one is running returns that job and ignores the new arguments.
		if (Running(partnerId) is { } running) return running;

		// Finished jobs older than a day are forgotten.
		foreach (var old in _jobs.Values.Where(j => j.Finished && j.StartedOn < DateTimeOffset.Now.AddDays(-1)).ToList())
			_jobs.TryRemove(old.Id, out _);

		// Start isn't locked, so two calls at the same moment can both find nothing running and
		// create two jobs.
		var job = new GroupRoleJob { PartnerId = partnerId, Total = total, Kind = kind };
		_jobs[job.Id] = job;

		// Captured on the request thread, because Task.Run doesn't carry it over.
		var language = Languages.Current;
		_ = Task.Run(async () =>
		{
			// Background tasks don't inherit the request's language.
			Languages.Use(language);
			using var scope = scopes.CreateScope();
			// The new scope has no request of its own, so the partner tenant has to be set by hand
			// before any call.
			scope.ServiceProvider.GetRequiredService<CurrentTenant>().UseForThisRequest(partnerId);
			try
			{
				await work(scope.ServiceProvider, job);
			}
			catch (Exception ex)
			{
				log.LogError(ex, "Partner Center job ({Kind}) stopped", kind);
				// API and sign-in errors carry readable messages; any other error keeps its type
				// name so its cause can still be told apart.
				job.Error = ex is MicrosoftApiException or SignInRequiredException
					? ex.Message
					: $"{ex.GetType().Name}: {ex.Message}";
			}
			finally
			{
				// Set even after an error, so the job is no longer running and can be forgotten
				// after a day.
				job.Finished = true;
			}
		});

		return job;
	}

	/// <summary>The job with this id, but only if it belongs to this partner.</summary>
	public GroupRoleJob? Find(string? id, string partnerId) =>
		id is not null && _jobs.TryGetValue(id, out var job) && job.PartnerId == partnerId ? job : null;

	/// <summary>The job of this partner that is still working, if any (newest first).</summary>
	public GroupRoleJob? Running(string partnerId) =>
		_jobs.Values.Where(j => !j.Finished && j.PartnerId == partnerId).OrderByDescending(j => j.StartedOn).FirstOrDefault();
}
