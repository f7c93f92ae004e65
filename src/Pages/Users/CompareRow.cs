namespace TenantSupport365.Pages.Users;

/// <summary>One line of a comparison: what, and how it stands for each of the two people.</summary>
public sealed record CompareRow(string What, string Left, string Right)
{
    public bool Differs => Left != Right;
}
