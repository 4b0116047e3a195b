/*
 * Finds a query in topic text with a case-insensitive regex built from the query's escaped words.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Zaldalia.Flare.Util
{
    public static class TextSearch
    {
        /// <summary>
        /// The first match of <paramref name="query"/> at or after <paramref name="startIndex"/>, or null
        /// when there is none. Case is ignored, and a run of whitespace in the query matches any run of
        /// whitespace in the text, because topics wrap in the file.
        /// </summary>
        public static Match Find(string text, string query, int startIndex)
        {
            // Regex.Match would throw past the end; a start equal to the length still searches.
            if (startIndex > text.Length) return null;
            // "style guide" becomes style\s+guide; an empty query gives an empty pattern, which
            // matches zero characters at startIndex.
            var pattern = string.Join(@"\s+", Regex.Split(query, @"\s+").Select(Regex.Escape));
            var match = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(text, startIndex);
            return match.Success ? match : null;
        }
    }
}
