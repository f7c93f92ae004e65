using System.Globalization;
using System.Text.Json;

namespace TenantSupport365.Services.Localization;

/// <summary>
/// Translates English source strings into the language given by Languages.Current.
/// English is the source of the text and the fallback: a string that is missing
/// from the chosen language's dictionary comes out in English rather than as an
/// error.
///
/// The Dutch dictionary is embedded JSON - Localization/nl.json, English source
/// to translation.
/// </summary>
public static class Tr
{
    /// <summary>
    /// Loaded once on first use of Tr; a missing resource or a "null" JSON body gives an empty
    /// dictionary, so everything comes out in English.
    /// </summary>
    private static readonly Dictionary<string, string> DutchTexts = Load();

    private static Dictionary<string, string> Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("TenantSupport365.Localization.nl.json");
        return stream is not null
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new()
            : new();
    }

    /// <summary>
    /// Translates the English source text; the source text itself when the
    /// current language has no translation for it. The language follows
    /// CultureInfo.CurrentUICulture.
    /// </summary>
    public static string T(string english) =>
        Languages.Current == Languages.Dutch && DutchTexts.TryGetValue(english, out var translated) && translated.Length > 0
            ? translated
            : english;

    /// <summary>Same, for format strings with {0}/{1} placeholders.</summary>
    public static string T(string english, params object?[] values) =>
        string.Format(CultureInfo.CurrentCulture, T(english), values);
}
