/*
 * Maps a store language culture to a checkout locale and validates two-letter country codes. Map
 * tries an exact case-insensitive match against the supported list, then the language prefix, then
 * the default locale.
 */
using System.Linq;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaLocaleHelper
{
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
        {
            return SveaCheckoutDefaults.DefaultLocale;
        }
        string culture = languageCulture.Trim().Replace('_', '-');
        // Underscores were turned into hyphens first, so "sv_se" is compared as "sv-se", and a
        // match returns the list's own spelling.
        string exact = SveaCheckoutDefaults.SupportedLocales.FirstOrDefault(l => string.Equals(l, culture, System.StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }
        string lang = culture.Split('-')[0].ToLowerInvariant();
        switch (lang)
        {
            case "sv":
                return "sv-SE";
            case "fi":
                return "fi-FI";
            case "no":
            case "nb":
            case "nn":
                return "nb-NO";
            case "da":
                return "da-DK";
            case "de":
                return "de-DE";
            default:
                return SveaCheckoutDefaults.DefaultLocale;
        }
    }

    public static string NormalizeCountry(string iso2)
    {
        if (string.IsNullOrWhiteSpace(iso2))
        {
            return null;
        }
        string countryCode = iso2.Trim().ToUpperInvariant();
        // Only two ASCII letters pass after trimming and upper-casing: " se" gives "SE", while
        // "SWE" or "S1" give null.
        if (countryCode.Length != 2 || !countryCode.All(c => c >= 'A' && c <= 'Z'))
        {
            return null;
        }
        return countryCode;
    }
}
