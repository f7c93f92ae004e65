namespace TenantSupport365.Services;

/// <summary>One customer in the list.</summary>
public sealed class TenantEntry
{
    public string TenantId { get; set; } = "";
    public string Domain { get; set; } = "";
    public string? Name { get; set; }

    /// <summary>What the list shows: the name, else the domain, else the id.</summary>
    public string Label => !string.IsNullOrWhiteSpace(Name) ? Name : Domain.Length > 0 ? Domain : TenantId;

    /// <summary>The partner tenant this customer is reached through (GDAP), or null for a direct sign-in.</summary>
    public string? Via { get; set; }

    /// <summary>Null when GDAP works; "pending", "ended" or "none" otherwise.</summary>
    public string? GdapState { get; set; }
    public string? GdapRequestId { get; set; }
    public string? GdapRenewalId { get; set; }
    public DateTimeOffset? PreparedOn { get; set; }
    public string? PrepareProblem { get; set; }
    public bool Hidden { get; set; }

    /// <summary>The customer's own admin account, remembered for approvals.</summary>
    public string? AdminAccount { get; set; }

    /// <summary>For a partner: the security group that GDAP access goes to by default.</summary>
    public string? DefaultGroupId { get; set; }
    public string? DefaultGroupName { get; set; }
}
