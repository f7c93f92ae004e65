using System.Globalization;

namespace TenantSupport365.Services.Localization;

/// <summary>
/// The application language, and the place that names language tags.
/// Everything downstream compares with == against these constants.
///
/// The language follows CultureInfo.CurrentUICulture; the default comes from
/// InstalledUICulture (the Windows install language), then English.
/// </summary>
public static class Languages
{
    public const string Dutch = "nl";
    public const string English = "en";
    public const string CookieName = "ts365.lang";

    /// <summary>
    /// The language of the current UI culture: Dutch for Dutch cultures, English otherwise.
    /// </summary>
    public static string Current =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            Dutch => Dutch,
            _ => English
        };

    /// <summary>
    /// Tag to language: tags starting with "nl" are Dutch, tags starting with "en" English,
    /// every other tag gives null.
    /// </summary>
    public static string? Normalize(string? value) =>
        value is null ? null
        : value.StartsWith(Dutch, StringComparison.OrdinalIgnoreCase) ? Dutch
        : value.StartsWith(English, StringComparison.OrdinalIgnoreCase) ? English
        : null;

    /// <summary>The default language, taken from the Windows install language.</summary>
    public static string Default => Normalize(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName) ?? English;

    private static readonly CultureInfo DutchCulture = CultureInfo.GetCultureInfo("nl-NL");
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Sets both the culture and the UI culture of the current context to the
    /// given language: nl-NL for Dutch, en-GB for anything else.
    /// </summary>
    public static void Use(string? language)
    {
        // Anything not exactly "nl", including null or "en", gets en-GB.
        var culture = language == Dutch ? DutchCulture : EnglishCulture;
        // Formatting and translation both follow this context; on an async flow it applies from
        // here onward.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
