using TenantSupport365.Services;
using static TenantSupport365.Services.Localization.Tr;

namespace TenantSupport365.Pages.Overview;

/// <summary>
/// The licences of every readable tenant: free seats, their status, and what the partner bought for it.
/// </summary>
public class LicencesModel(OverviewJobs jobs, TenantStore tenants) : OverviewPageModel(jobs, Kind, LicenceOverview.ReadAsync)
{
    /// <summary>
    /// This key ties the start, stop and progress handlers (and the ⬡ menu's counter) to the same job.
    /// </summary>
    public const string Kind = "licences";

    public record Row(TenantEntry Customer, LicenceOverview.Result? Result, string? Error);

    /// <summary>Customers that could not be read first, then the most unused licences first.</summary>
    public List<Row> Rows => Job is null ? []
        : Job.Results.Keys.Concat(Job.Errors.Keys).Distinct()
            .Select(id => new Row(tenants.Find(id)!, Job.Results.GetValueOrDefault(id) as LicenceOverview.Result,
                Job.Errors.GetValueOrDefault(id)))
            .Where(r => r.Customer is not null)
            .OrderBy(r => r.Result is null ? 0 : 1)
            .ThenByDescending(r => r.Result?.Unused ?? 0)
            .ThenBy(r => r.Customer.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
