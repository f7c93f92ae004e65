namespace TenantSupport365.Services;

/// <summary>A page needs a customer and none is chosen; the middleware sends the browser to the list.</summary>
public sealed class NoTenantSelectedException() : Exception("No customer is selected.");
