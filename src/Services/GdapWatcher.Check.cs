namespace TenantSupport365.Services;

public sealed partial class GdapWatcher
{
    /// <summary>One sweep over the partners with a sign-in.</summary>
    public Task CheckAsync() => throw new NotImplementedException("issue 8");
}
