/*
 * Two records that hold library data and principal-access data.
 */
namespace TenantSupport365.Services;

public sealed record LibraryRow(
    string Id,
    string Title,
    int ItemCount,
    bool UniquePermissions,
    string? Url);

/// <summary>
/// Record equality compares Roles by list reference, so rows with separate lists of the same roles
/// are not equal.
/// </summary>
public sealed record AccessRow(
    int PrincipalId,
    string Name,
    string Login,
    string Email,
    string PrincipalType,
    List<string> Roles);
