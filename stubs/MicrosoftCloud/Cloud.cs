// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MicrosoftCloud;

/// <summary>
/// The whole stand-in: its state (seeded from a JSON file at start, changed by the calls, kept in memory for the
/// run), the sign-ins in progress and the key that signs its tokens. Every read or change of <see cref="State"/>,
/// <see cref="Codes"/> and <see cref="RefreshTokens"/> happens inside <c>lock (cloud.Gate)</c>.
/// </summary>
public sealed class Cloud
{
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";
    public const string SharePointAppId = "00000003-0000-0ff1-ce00-000000000000";
    public const string PartnerCenterAppId = "fa3d9a0c-3fb0-42cc-9193-47c7ecd2edbd";
    public const string GraphResource = "https://graph.microsoft.com";
    public const string PartnerCenterResource = "https://api.partnercenter.microsoft.com";

    public const string GlobalAdministrator = "62e90394-69f5-4237-9190-012177145e10";
    public const string PrivilegedRoleAdministrator = "e8611ab8-c189-46e8-94e1-60213ab1f814";
    public const string SharePointAdministrator = "f28a1f50-f6e7-4571-818b-6a12f2af6b6c";
    /// <summary>The role every member's token carries in <c>wids</c>; guests carry <see cref="GuestUser"/>.</summary>
    public const string MemberUser = "b79fbf4d-3ef9-4689-8143-76b194e85509";
    public const string GuestUser = "10dae51f-b6af-4016-8d66-8c2a99b929b3";

    /// <summary>Names of the directory role templates the seed and GDAP use.</summary>
    public static readonly Dictionary<string, string> RoleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        [GlobalAdministrator] = "Global Administrator",
        ["f2ef992c-3afb-46b9-b7cf-a126ee74c451"] = "Global Reader",
        ["fe930be7-5e62-47db-91af-98c3a49a38b1"] = "User Administrator",
        ["fdd7a751-b60b-444a-984c-02652fe8fa1c"] = "Groups Administrator",
        ["4d6ac14f-3453-41d0-bef9-a3e0c569773a"] = "License Administrator",
        ["729827e3-9c14-49f7-bb1b-9608f156bbb8"] = "Helpdesk Administrator",
        ["c4e39bd9-1100-46d3-8c65-fb160da0071f"] = "Authentication Administrator",
        ["7be44c8a-adaf-4e2a-84d6-ab2649e08a13"] = "Privileged Authentication Administrator",
        [PrivilegedRoleAdministrator] = "Privileged Role Administrator",
        ["158c047a-c907-4556-b7ef-446551a6b5f7"] = "Cloud Application Administrator",
        ["9b895d92-2cd3-44c7-9d02-a6ac2d5ea5c3"] = "Application Administrator",
        [SharePointAdministrator] = "SharePoint Administrator",
        ["29232cdf-9323-42fd-ade2-1d097af3e4de"] = "Exchange Administrator",
        ["69091246-20e8-4a56-aa4d-066075b2a7a8"] = "Teams Administrator",
        ["194ae4cb-b126-40b2-bd5b-6091b380977d"] = "Security Administrator",
        ["f023fd81-a637-4b56-95fd-791ac0226033"] = "Service Support Administrator",
        ["88d8e3e3-8f55-4a1e-953a-9b9898b8876b"] = "Directory Readers",
    };

    /// <summary>Microsoft's own applications whose delegated permissions an app can be granted, with their names.</summary>
    public static readonly Dictionary<string, string> ResourceApps = new(StringComparer.OrdinalIgnoreCase)
    {
        [GraphAppId] = "Microsoft Graph",
        [SharePointAppId] = "Office 365 SharePoint Online",
        [PartnerCenterAppId] = "Microsoft Partner Center",
    };

    /// <summary>Reads and writes the seed: camelCase, dates also as <c>now+30d</c> / <c>now-2d</c>.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new RelativeDate() },
    };

    /// <summary>Guards everything mutable here.</summary>
    public readonly Lock Gate = new();
    public State State { get; }
    /// <summary>Authorization codes not yet redeemed.</summary>
    public Dictionary<string, AuthCode> Codes { get; } = new();
    /// <summary>Every refresh token handed out this run. A used one keeps working (as at Microsoft) until the user's sessions are revoked.</summary>
    public Dictionary<string, RefreshGrant> RefreshTokens { get; } = new();

    private readonly RSA _key = RSA.Create(2048);
    /// <summary>The id of the signing key, in the token headers and the JWKS.</summary>
    public string KeyId { get; } = Guid.NewGuid().ToString("N")[..16];

    public Cloud(string seedFile)
    {
        State = JsonSerializer.Deserialize<State>(File.ReadAllText(seedFile), Json)
                ?? throw new InvalidDataException(seedFile + " holds no state.");
    }

    /// <summary>A tenant by id or by one of its domains; null for <c>organizations</c>, <c>common</c> or an unknown one.</summary>
    public Tenant? Tenant(string? idOrDomain) => idOrDomain is null ? null : State.Tenants.FirstOrDefault(t =>
        t.Id.Equals(idOrDomain, StringComparison.OrdinalIgnoreCase)
        || t.Domains.Contains(idOrDomain, StringComparer.OrdinalIgnoreCase));

    /// <summary>The tenant whose SharePoint answers at <paramref name="host"/> (name, name-my or name-admin .sharepoint.com).</summary>
    public Tenant? TenantOfSharePoint(string host) => State.Tenants.FirstOrDefault(t => t.SharePointHosts.Contains(host, StringComparer.OrdinalIgnoreCase));

    /// <summary>A user by object id, in whichever tenant holds it.</summary>
    public (Tenant Tenant, User User)? FindUser(string? id)
    {
        foreach (var t in State.Tenants)
            if (t.Users.FirstOrDefault(u => u.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is { } u) return (t, u);
        return null;
    }

    /// <summary>The object id of an application's service principal at a tenant: Microsoft's own are always there
    /// (an id derived from tenant and app), the program's app only once consented (null before).</summary>
    public string? ServicePrincipalId(Tenant t, string appId) =>
        appId.Equals(State.App.ClientId, StringComparison.OrdinalIgnoreCase) ? t.AppServicePrincipalId
        : ResourceApps.ContainsKey(appId) ? StableId(t.Id + "/" + appId) : null;

    /// <summary>The resource app behind a token audience such as https://graph.microsoft.com or https://name.sharepoint.com, at that tenant; null when none.</summary>
    public static string? ResourceAppOf(Tenant t, string resource)
    {
        if (!Uri.TryCreate(resource.TrimEnd('/'), UriKind.Absolute, out var uri)) return null;
        var r = uri.GetLeftPart(UriPartial.Authority);
        if (r.Equals(GraphResource, StringComparison.OrdinalIgnoreCase)) return GraphAppId;
        if (r.Equals(PartnerCenterResource, StringComparison.OrdinalIgnoreCase)) return PartnerCenterAppId;
        return t.SharePointHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase) ? SharePointAppId : null;
    }

    /// <summary>A GUID that is the same every run for the same text.</summary>
    public static string StableId(string text) => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text))[..16]).ToString();

    /// <summary>A random token for codes, refresh tokens and etags.</summary>
    public static string Random(int bytes = 32) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>A signed JWT (RS256) with the given claims.</summary>
    public string Sign(JsonObject claims)
    {
        var header = new JsonObject { ["typ"] = "JWT", ["alg"] = "RS256", ["kid"] = KeyId };
        var body = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return body + "." + Base64Url(_key.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>The claims of a token this stand-in signed and that has not expired; null otherwise.</summary>
    public JsonObject? Verify(string? token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3) return null;
        try
        {
            if (!_key.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var claims = JsonNode.Parse(FromBase64Url(parts[1])) as JsonObject;
            return claims?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The public half of the signing key as a JWKS.</summary>
    public JsonObject Keys()
    {
        var p = _key.ExportParameters(false);
        return new JsonObject { ["keys"] = new JsonArray(new JsonObject
        {
            ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = KeyId,
            ["n"] = Base64Url(p.Modulus!), ["e"] = Base64Url(p.Exponent!),
        }) };
    }

    /// <summary>Dates in the seed may be written relative to the start: <c>now</c>, <c>now+45d</c>, <c>now-300d</c>.</summary>
    private sealed class RelativeDate : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var text = reader.GetString() ?? "";
            if (!text.StartsWith("now", StringComparison.OrdinalIgnoreCase)) return DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            var days = text.Length > 3 ? double.Parse(text[3..].TrimEnd('d'), System.Globalization.CultureInfo.InvariantCulture) : 0;
            return DateTimeOffset.UtcNow.AddDays(days);
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
    }
}

/// <summary>A code the authorize page handed out, until the token endpoint redeems it.</summary>
public sealed record AuthCode(string TenantId, string UserId, string RedirectUri, string Scope, string? Nonce,
    string? Challenge, string? ChallengeMethod, DateTimeOffset Expires);

/// <summary>What a refresh token stands for: a user's sign-in to the app, made at <see cref="Issued"/>.</summary>
public sealed record RefreshGrant(string UserId, DateTimeOffset Issued);

/// <summary>Everything the seed holds.</summary>
public sealed class State
{
    /// <summary>TenantSupport365's multi-tenant app registration.</summary>
    public AppRegistration App { get; set; } = new();
    public List<Tenant> Tenants { get; set; } = [];
    /// <summary>GDAP: delegated admin relationships between a partner tenant and its customers.</summary>
    public List<GdapRelationship> Relationships { get; set; } = [];
}

/// <summary>The app registration (in the vendor's own tenant, not one of these): its id, secret and the delegated permissions it asks for.</summary>
public sealed class AppRegistration
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Per resource app id (Graph, SharePoint, Partner Center): the delegated scopes a consent grants.</summary>
    public Dictionary<string, List<string>> Asks { get; set; } = new();
}

public sealed class Tenant
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The verified domains; the first is the default, the *.onmicrosoft.com one the initial domain.</summary>
    public List<string> Domains { get; set; } = [];
    /// <summary>The SharePoint name: sites live at https://{name}.sharepoint.com, OneDrives at {name}-my.</summary>
    public string SharePoint { get; set; } = "";
    public string CountryLetterCode { get; set; } = "NL";
    /// <summary>A Microsoft partner (uses Partner Center and GDAP towards its customers).</summary>
    public bool IsPartner { get; set; }
    /// <summary>Conditional Access here refuses sign-ins of partner (GDAP) accounts: tokens answer AADSTS53003.</summary>
    public bool BlocksPartnerSignIn { get; set; }
    /// <summary>Security defaults (MFA for everyone) switched on.</summary>
    public bool SecurityDefaults { get; set; }
    public List<CaPolicy> ConditionalAccess { get; set; } = [];
    public List<User> Users { get; set; } = [];
    public List<Group> Groups { get; set; } = [];
    /// <summary>Activated directory roles with their members.</summary>
    public List<DirectoryRole> Roles { get; set; } = [];
    public List<Sku> Skus { get; set; } = [];
    /// <summary>The object id of TenantSupport365's service principal here; null while the app was never consented.</summary>
    public string? AppServicePrincipalId { get; set; }
    /// <summary>The delegated grants (oauth2PermissionGrants) of the app here, one per resource.</summary>
    public List<Grant> Grants { get; set; } = [];
    public List<Site> Sites { get; set; } = [];
    /// <summary>Partner Center: the customers of this partner, with their subscriptions.</summary>
    public List<PartnerCustomer> Customers { get; set; } = [];

    [JsonIgnore] public string DefaultDomain => Domains.FirstOrDefault() ?? "";
    [JsonIgnore] public string InitialDomain => Domains.FirstOrDefault(d => d.EndsWith(".onmicrosoft.com", StringComparison.OrdinalIgnoreCase)) ?? DefaultDomain;
    [JsonIgnore] public string[] SharePointHosts => [$"{SharePoint}.sharepoint.com", $"{SharePoint}-my.sharepoint.com", $"{SharePoint}-admin.sharepoint.com"];

    /// <summary>A user by object id or user principal name.</summary>
    public User? User(string? idOrUpn) => Users.FirstOrDefault(u =>
        u.Id.Equals(idOrUpn, StringComparison.OrdinalIgnoreCase) || u.UserPrincipalName.Equals(idOrUpn, StringComparison.OrdinalIgnoreCase));

    public Group? Group(string? id) => Groups.FirstOrDefault(g => g.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The groups an object (user or group) is in, directly or through other groups.</summary>
    public HashSet<Group> GroupsOf(string objectId)
    {
        var found = new HashSet<Group>();
        var todo = new Queue<string>([objectId]);
        while (todo.TryDequeue(out var id))
            foreach (var g in Groups.Where(g => g.Members.Contains(id, StringComparer.OrdinalIgnoreCase)))
                if (found.Add(g)) todo.Enqueue(g.Id);
        return found;
    }

    /// <summary>The role template ids the user holds here.</summary>
    public List<string> RolesOf(string userId) => Roles.Where(r => r.Members.Contains(userId, StringComparer.OrdinalIgnoreCase)).Select(r => r.TemplateId).ToList();

    /// <summary>The app's grant for all users to one resource app; null when there is none.</summary>
    public Grant? Grant(string resourceAppId) => Grants.FirstOrDefault(g => g.ResourceAppId.Equals(resourceAppId, StringComparison.OrdinalIgnoreCase));
}

public sealed class User
{
    public string Id { get; set; } = "";
    public string UserPrincipalName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? GivenName { get; set; }
    public string? Surname { get; set; }
    public string? Mail { get; set; }
    public bool AccountEnabled { get; set; } = true;
    /// <summary>"Member" or "Guest".</summary>
    public string UserType { get; set; } = "Member";
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public string? MobilePhone { get; set; }
    public string? OfficeLocation { get; set; }
    public string? CompanyName { get; set; }
    public string? UsageLocation { get; set; }
    public string Password { get; set; } = "";
    public bool ForceChangePasswordNextSignIn { get; set; }
    /// <summary>The SKU ids of the licences assigned to the user.</summary>
    public List<string> AssignedLicenses { get; set; } = [];
    /// <summary>Sign-in methods besides the password (which every user has).</summary>
    public List<AuthMethod> AuthMethods { get; set; } = [];
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Refresh tokens issued before this moment no longer work (sessions revoked, password reset).</summary>
    public DateTimeOffset SessionsValidFrom { get; set; } = DateTimeOffset.UnixEpoch;
}

/// <summary>A sign-in method; <see cref="Type"/> is the Graph type without "AuthenticationMethod":
/// microsoftAuthenticator, phone, fido2, softwareOath, email, windowsHelloForBusiness, temporaryAccessPass.</summary>
public sealed class AuthMethod
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A group: Microsoft 365 (groupTypes Unified, mail-enabled), security, mail-enabled security or distribution list.</summary>
public sealed class Group
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Description { get; set; }
    public string MailNickname { get; set; } = "";
    public List<string> GroupTypes { get; set; } = [];
    public bool SecurityEnabled { get; set; }
    public bool MailEnabled { get; set; }
    /// <summary>"Private" or "Public" for Microsoft 365 groups.</summary>
    public string? Visibility { get; set; }
    /// <summary>Object ids of member users and groups.</summary>
    public List<string> Members { get; set; } = [];
    public List<string> Owners { get; set; } = [];
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>An activated directory role; its object id is derived from tenant and template.</summary>
public sealed class DirectoryRole
{
    public string TemplateId { get; set; } = "";
    public List<string> Members { get; set; } = [];
}

/// <summary>A subscribed SKU; consumed units are counted from the users' assigned licences.</summary>
public sealed class Sku
{
    public string SkuId { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public int Enabled { get; set; }
    public int Warning { get; set; }
    public int Suspended { get; set; }
    public List<ServicePlan> ServicePlans { get; set; } = [];
}

public sealed class ServicePlan
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A Conditional Access policy; conditions and grant controls are kept in Graph's own shape.</summary>
public sealed class CaPolicy
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>enabled, disabled or enabledForReportingButNotEnforced.</summary>
    public string State { get; set; } = "enabled";
    public JsonObject? Conditions { get; set; }
    public JsonObject? GrantControls { get; set; }
}

/// <summary>An oauth2PermissionGrant of the app: delegated scopes (space separated) on one resource app.</summary>
public sealed class Grant
{
    public string Id { get; set; } = "";
    public string ResourceAppId { get; set; } = "";
    public string Scope { get; set; } = "";
    /// <summary>"AllPrincipals" (admin consent), or "Principal" with <see cref="PrincipalId"/>.</summary>
    public string ConsentType { get; set; } = "AllPrincipals";
    public string? PrincipalId { get; set; }
}

/// <summary>A SharePoint site (site collection with its root web).</summary>
public sealed class Site
{
    public string Id { get; set; } = "";
    /// <summary>Full address, e.g. https://fabrikam.sharepoint.com/sites/Finance.</summary>
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Web template, e.g. GROUP#0, SITEPAGEPUBLISHING#0, STS#3, SPSPERS#10.</summary>
    public string Template { get; set; } = "STS#3";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public List<Library> Libraries { get; set; } = [];
    /// <summary>The site's users, security groups and SharePoint groups, by their per-site integer ids.</summary>
    public List<SpPrincipal> Principals { get; set; } = [];
    /// <summary>Permissions on the site itself, which libraries and items inherit unless they have their own.</summary>
    public List<SpRoleAssignment> RoleAssignments { get; set; } = [];
    public List<RecycledItem> RecycleBin { get; set; } = [];
}

/// <summary>A document library (list with BaseTemplate 101).</summary>
public sealed class Library
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The root folder's name in the site, e.g. "Shared Documents".</summary>
    public string Folder { get; set; } = "";
    public int BaseTemplate { get; set; } = 101;
    public bool Hidden { get; set; }
    public bool HasUniqueRoleAssignments { get; set; }
    public List<SpRoleAssignment> RoleAssignments { get; set; } = [];
    public List<SpItem> Items { get; set; } = [];
}

/// <summary>A folder or file in a library, by its path below the library's root folder.</summary>
public sealed class SpItem
{
    public int Id { get; set; }
    /// <summary>e.g. "Projects/2024/Plan.docx".</summary>
    public string Path { get; set; } = "";
    public bool IsFolder { get; set; }
    /// <summary>Bytes of the current version (files).</summary>
    public long Size { get; set; }
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
    public string? ModifiedBy { get; set; }
    public bool HasUniqueRoleAssignments { get; set; }
    public List<SpRoleAssignment> RoleAssignments { get; set; } = [];
    /// <summary>Earlier versions, oldest first (the current one is the file itself).</summary>
    public List<FileVersion> Versions { get; set; } = [];
}

/// <summary>An earlier version of a file; SharePoint's id is 512 × major + minor.</summary>
public sealed class FileVersion
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A site user (1), security group (4) or SharePoint group (8).</summary>
public sealed class SpPrincipal
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>i:0#.f|membership|upn for users, c:0t.c|tenant|{id} or c:0o.c|federateddirectoryclaimprovider|{id} for groups.</summary>
    public string LoginName { get; set; } = "";
    public string? Email { get; set; }
    public int PrincipalType { get; set; } = 1;
    /// <summary>For SharePoint groups: the principal ids of the members.</summary>
    public List<int> Members { get; set; } = [];
    public bool IsSiteAdmin { get; set; }
}

/// <summary>Permission levels (SharePoint role types: 2 Read, 3 Contribute, 5 Full Control, 6 Edit) of one principal.</summary>
public sealed class SpRoleAssignment
{
    public int PrincipalId { get; set; }
    public List<int> Roles { get; set; } = [];
}

/// <summary>Something in the site's recycle bin (a deleted file version, for instance).</summary>
public sealed class RecycledItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string DirName { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset Deleted { get; set; } = DateTimeOffset.UtcNow;
    public string? DeletedBy { get; set; }
}

/// <summary>A GDAP relationship: the roles a partner may use at a customer, and which partner groups get which of them.</summary>
public sealed class GdapRelationship
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PartnerTenantId { get; set; } = "";
    public string CustomerTenantId { get; set; } = "";
    /// <summary>created, approvalPending, active, terminationRequested, terminated, expired.</summary>
    public string Status { get; set; } = "active";
    public List<string> Roles { get; set; } = [];
    public string Duration { get; set; } = "P730D";
    public string AutoExtendDuration { get; set; } = "PT0S";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Activated { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public List<AccessAssignment> Assignments { get; set; } = [];
}

/// <summary>A partner security group given some of a relationship's roles.</summary>
public sealed class AccessAssignment
{
    public string Id { get; set; } = "";
    public string GroupId { get; set; } = "";
    public List<string> Roles { get; set; } = [];
    /// <summary>pending, active, deleting, deleted, error.</summary>
    public string Status { get; set; } = "active";
    public string ETag { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A customer in the partner's Partner Center.</summary>
public sealed class PartnerCustomer
{
    public string TenantId { get; set; } = "";
    public List<PcSubscription> Subscriptions { get; set; } = [];
}

public sealed class PcSubscription
{
    public string Id { get; set; } = "";
    public string OfferId { get; set; } = "";
    public string OfferName { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    public int Quantity { get; set; }
    /// <summary>active, suspended, deleted.</summary>
    public string Status { get; set; } = "active";
    public bool AutoRenewEnabled { get; set; } = true;
    public bool IsTrial { get; set; }
    /// <summary>P1M or P1Y.</summary>
    public string TermDuration { get; set; } = "P1M";
    /// <summary>monthly or annual.</summary>
    public string BillingCycle { get; set; } = "monthly";
    public DateTimeOffset? CommitmentEndDate { get; set; }
    public DateTimeOffset? CancellationAllowedUntilDate { get; set; }
}
