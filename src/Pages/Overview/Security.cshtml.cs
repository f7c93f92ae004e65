using Microsoft.AspNetCore.Mvc;
using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages.Overview;

/// <summary>
/// One read against every readable tenant, sorted worst first.
/// </summary>
public class SecurityModel : OverviewPageModel
{
    /// <summary>
    /// This key ties the start, stop and progress handlers to the same job.
    /// </summary>
    public const string Kind = "security";

    private readonly TenantStore tenants;

    public SecurityModel(OverviewJobs jobs, TenantStore tenants) : base(jobs, Kind, SecurityOverview.ReadAsync)
    {
        this.tenants = tenants;
    }

    public record Row(TenantEntry Customer, SecurityOverview.Result? Result, string Level, List<string> Reasons, string? Error);

    /// <summary>Worst first. A customer that could not be read sorts with the worst ones, so it cannot
    /// hide at the foot of the page as if it had been checked and found clean.</summary>
    public List<Row> Rows => Job is null ? []
        : Job.Results.Keys.Concat(Job.Errors.Keys).Distinct()
            .Select(id =>
            {
                // Only entries that are SecurityOverview.Result yield a result; any other value
                // counts as unread and gets the grey level.
                var result = Job.Results.TryGetValue(id, out var r) ? r as SecurityOverview.Result : null;
                // No result means grey with no reasons, so an unread customer ranks after red and
                // orange but above every clean one.
                var (level, reasons) = result?.Verdict() ?? ("grey", []);
                // Errors and results may both hold the same id, hence the Distinct above; a row
                // keeps its error either way.
                return new Row(tenants.Find(id)!, result, level, reasons, Job.Errors.TryGetValue(id, out var e) ? e : null);
            })
            .Where(r => r.Customer is not null)
            .OrderBy(r => r.Level switch { "red" => 0, "orange" => 1, "grey" => 2, _ => 3 })
            .ThenBy(r => r.Customer!.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
