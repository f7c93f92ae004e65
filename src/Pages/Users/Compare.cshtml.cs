/*
 * Builds a side-by-side comparison of two directory users for a page. OnGetAsync trims both
 * identifiers and loads up to 1000 users as choices. Only when both identifiers are non-empty does
 * it fetch the two profiles and have Build add six sections in a fixed order. When SharePoint is
 * requested, an access section is appended after them, and the sites that comparison skipped are
 * collected in SkippedSites. Each section counts its differing rows, and Differences sums them
 * across sections.
 */
using TenantSupport365.Services;
using TenantSupport365.Services.Localization;

namespace TenantSupport365.Pages.Users;

/// <summary>
/// Two people side by side: sign-in, licences, groups, admin roles, MFA
/// and — when 🗂 SharePoint is on — who sees which site.
/// </summary>
public sealed record CompareSection(string Icon, string Title, List<CompareRow> Rows)
{
    public int Differences => Rows.Count(r => r.Differs);
}

public class CompareModel : AppPageModel
{
    private readonly DirectoryService _directory;
    private readonly SharePointService _sharePoint;

    public CompareModel(DirectoryService directory, SharePointService sharePoint)
    {
        _directory = directory;
        _sharePoint = sharePoint;
    }

    public string? A { get; private set; }
    public string? B { get; private set; }
    public bool WithSharePoint { get; private set; }
    public List<(string Site, string Reason)> SkippedSites { get; } = [];
    /// <summary>
    /// The SharePoint section is added after Build's six sections, so LastOrDefault finds it by
    /// icon. This is null when SharePoint is off or loading stopped before that section was added.
    /// </summary>
    public CompareSection? SharePointSection => WithSharePoint
        ? Sections.LastOrDefault(s => s.Icon == "🗂️")
        : null;
    public PersonProfile? First { get; private set; }
    public PersonProfile? Second { get; private set; }
    public List<CompareSection> Sections { get; } = [];
    public List<UserRow> Choices { get; private set; } = [];

    public int Differences => Sections.Sum(s => s.Differences);

    public async Task OnGetAsync(string? a, string? b, bool sp = false)
    {
        A = a?.Trim();
        B = b?.Trim();
        WithSharePoint = sp;

        await LoadAsync(async () =>
        {
            Choices = await _directory.UsersAsync(null, 1000);
            // With either identifier missing, only the picker list loads, Sections stays empty and
            // Differences is 0.
            if (string.IsNullOrEmpty(A) || string.IsNullOrEmpty(B)) return;

            // Both lookups are started before either is awaited, so they can run at the same time.
            var first = _directory.ProfileAsync(A);
            var second = _directory.ProfileAsync(B);
            First = await first;
            Second = await second;
            Build(First, Second);
            if (WithSharePoint)
            {
                // SkippedSites is handed to the service so it can record sites it left out, with a
                // reason for each.
                var access = await _sharePoint.CompareAccessAsync(First.Upn, Second.Upn, SkippedSites);
                Sections.Add(new CompareSection("🗂️", Tr.T("SharePoint: sites, libraries and folders"),
                    access.Select(r => new CompareRow(r.Where, r.ALevel, r.BLevel)).ToList()));
            }
        });
    }

    private void Build(PersonProfile a, PersonProfile b)
    {
        Sections.Add(new CompareSection("👤", Tr.T("Account"),
            a.Account.Keys.Union(b.Account.Keys).Select(k =>
                new CompareRow(k, Value(a.Account, k), Value(b.Account, k))).ToList()));

        Sections.Add(new CompareSection("🪪", Tr.T("Licences"),
            a.Licences.Union(b.Licences).Order().Select(l =>
                new CompareRow(l, a.Licences.Contains(l) ? "✔" : "—", b.Licences.Contains(l) ? "✔" : "—")).ToList()));

        Sections.Add(new CompareSection("🧩", Tr.T("Parts of the licences"),
            a.Plans.Keys.Union(b.Plans.Keys).Order().Select(n =>
                new CompareRow(n, Plan(a, n), Plan(b, n))).ToList()));

        Sections.Add(new CompareSection("👥", Tr.T("Groups and Teams"),
            a.Groups.Keys.Union(b.Groups.Keys).Order().Select(g =>
                new CompareRow(g, Group(a, g), Group(b, g))).ToList()));

        Sections.Add(new CompareSection("🛡️", Tr.T("Admin roles"),
            a.Roles.Union(b.Roles).Order().Select(r =>
                new CompareRow(r, a.Roles.Contains(r) ? "✔" : "—", b.Roles.Contains(r) ? "✔" : "—")).ToList()));

        Sections.Add(new CompareSection("📱", Tr.T("Two-step sign-in (MFA)"),
            a.Methods.Union(b.Methods).Order().Select(m =>
                new CompareRow(m, a.Methods.Contains(m) ? "✔" : "—", b.Methods.Contains(m) ? "✔" : "—")).ToList()));
    }

    /// <summary>
    /// A missing key and a blank value both show as "—", so the two cases look the same.
    /// </summary>
    private static string Value(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : "—";

    /// <summary>
    /// There are three states. A plan mapped to true shows "✔ on", one mapped to false shows "✘
    /// switched off", and an absent plan shows "—".
    /// </summary>
    internal static string Plan(PersonProfile p, string name) => p.Plans.TryGetValue(name, out var on)
        ? (on ? Tr.T("✔ on") : Tr.T("✘ switched off")) : "—";

    /// <summary>
    /// A true flag marks direct membership and false marks membership through another group. For
    /// example, false renders "✔ through another group".
    /// </summary>
    internal static string Group(PersonProfile p, string name) => p.Groups.TryGetValue(name, out var direct)
        ? (direct ? "✔" : Tr.T("✔ through another group")) : "—";
}
