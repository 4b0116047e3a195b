/*
 * Builds the panel's web address by appending a two-letter language segment to a fixed base, using
 * the current UI culture unless a culture is passed in.
 */
using System.Globalization;

namespace Zaldalia.Flare
{
    /// <summary>
    /// Selects which Cyraren web client to load, localized to the current UI culture.
    /// </summary>
    public static class PluginUrl
    {
        private const string BaseUrl = "https://plugins.zaldalia.example/flare";

        /// <summary>Locales with a dedicated client. Anything else falls back to English.</summary>
        private static readonly string[] SupportedLocales = { "de", "en", "fr" };

        public static string Resolve() => Resolve(CultureInfo.CurrentUICulture);

        public static string Resolve(CultureInfo culture) => BaseUrl + "/" + LocaleOf(culture);

        private static string LocaleOf(CultureInfo culture)
        {
            var language = culture.TwoLetterISOLanguageName;
            // Example: de-CH gives "de", while ja-JP is not listed and gives "en"; the invariant
            // culture ("iv") also gives "en".
            return System.Array.IndexOf(SupportedLocales, language) >= 0 ? language : "en";
        }
    }
}
