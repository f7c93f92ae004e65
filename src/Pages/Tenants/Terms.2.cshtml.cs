using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Tenants;

/// <summary>
/// GDAP relationships and their remaining term.
///
/// A GDAP relationship extends itself on its own unless it holds Global Administrator;
/// one with Global Administrator ends after its term. This page shows the customers whose
/// relationship will end and renews those so the term is extended again — without
/// Global Administrator and with the right to extend itself.
/// </summary>
[Authorize(Policy = "Cockpit")]
public partial class TermsModel(Configuration configuration, ConsentStore consentStore,
    TenantStore tenantStore, PartnerCenterService partnerCenter, GroupRoleJob job,
    IWebHostEnvironment environment, AuditLog auditLog, IConfiguration app,
    ILoggerFactory loggerFactory) : PartnerPageModel(configuration, consentStore,
        tenantStore, partnerCenter, auditLog)
{
    public string? LookupError { get; private set; }
    public GroupRoleJob? Job { get; private set; }

    public void OnGet() => Load();
    /// <summary>
    /// The page script polls this about every 1.5 s until finished is true, then loads the result
    /// page.
    /// </summary>
    public IActionResult OnGetProgress(string id)
    {
        var current = job.Get(id);
        // A job id from another partner gets the same 404 as an unknown one. The polling script
        // then stops, since it only polls again after a successful JSON reply.
        if (current == null || current.PartnerId != Partner.TenantId)
        {
            return NotFound();
        }
        return new JsonResult(new
        {
            finished = current.Finished,
            text = current.Current,
            rows = current.Rows.Count
        });
    }

    public async Task<IActionResult> OnPostRenewAsync(string partnerId)
    {
        // The count in this description is taken when the job starts. TargetIds is read again
        // inside the job.
        return StartRenewal(partnerId, job, environment, Tr.T("Ask a new GDAP relationship, without Global Administrator and extending itself, for all {0} customers whose relationship ends after its term", TargetIds(loggerFactory).Count), "Terms",
            async (_, onProgress) =>
            {
                // Ids with no stored tenant are dropped. The later ! only silences the nullable
                // warning, because Where does not narrow the element type.
                var terms = TargetIds(loggerFactory)
                    .Select(id => TenantStore.TenantId(id)).Where(t => t != null).ToList();
                return await PartnerCenter.EnsureExtendingRelationshipsAsync(
                    terms!, CertificatePath(), CertificatePassword(), app["ApiClientId"],
                    preserveConsentExcludedOnEnd: true,
                    httpClient: ConsentTransport.HttpMessageHandler(app),
                    onProgress: onProgress);
            });
    }

    public async Task<IActionResult> OnPostApproveAsync(string partnerId, string tenantId,
        string? account)
    {
        Load();
        // Only tenants with a pending renewal id are passed to the mail lookup.
        var terms = tenantStore.Tenants(includeRemoved: false)
            .Where(t => t.GdapRenewalId != null).ToList();
        var (ok, mail, error) = await PartnerCenter.RenewedRelationshipMailAsync(
            PartnerTenantId(), CertificatePath(), CertificatePassword(), app["ApiClientId"],
            terms, httpClient: ConsentTransport.HttpMessageHandler(app));
        if (ok)
        {
            // While ApprovalWindow holds, every tenant gets the shared IncreaseLink instead of its
            // own approval link.
            return new JsonResult(new
            {
                start = ConsentTransport.IsCloud(app),
                url = ConsentTransport.Url(ApprovalWindow(app) ? ConsentTransport.IncreaseLink : ApprovalLinkFor(tenantId), app),
                account,
                tenantId,
                customer = tenantStore.TenantId(tenantId)?.Label ?? tenantId,
                mail
            });
        }
        LookupError = error;
        return Content("");
    }
}
