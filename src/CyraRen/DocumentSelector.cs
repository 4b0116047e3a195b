/*
 * Moves the host editor's selection onto a match that was found in the document's plain text,
 * given as a start index and length in that text. SelectRange tries three strategies in turn and
 * stops at the first that works. It remembers, per document source URL, whether the occurrence
 * walk was needed, so later calls on that document skip the index-aligned attempt. Each exact
 * strategy is checked by reading back the selection text. The result tells the caller whether the
 * selection is exact, covers only the containing element, or was not made at all.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using B3.PluginAPIKit;
using Zaldalia.Flare.Util;

namespace Zaldalia.Flare
{
    /// <summary>
    /// Selects a regex match inside a MadCap Flare document.
    ///
    /// The document model is only exact for text that exists verbatim in a single text
    /// node. Everything else is handled by falling back to a coarser selection:
    ///
    ///   1. index-aligned  — cheap; valid only for single-node exact matches, where the
    ///                       host's text indexing and the XML agree.
    ///   2. occurrence walk — counts earlier occurrences of the match text via Find Next and
    ///                       selects the next one. Exact in any document, since both
    ///                       Selection.Select and Find Next use the host's text indexing.
    ///   3. containing node — last resort: select the whole text node that contains the match,
    ///                       so the user sees WHERE the term is even if the exact run cannot be
    ///                       isolated.
    /// </summary>
    public class DocumentSelector
    {
        /// Which strategy last worked for a document, so we do not redo failed attempts.
        private readonly Dictionary<string, Mode> _modeByDocument = new Dictionary<string, Mode>();

        /// <summary>
        /// Unknown is the value TryGetValue yields for an unseen document, so a new document starts
        /// with the index-aligned attempt.
        /// </summary>
        private enum Mode { Unknown, IndexAligned, WalkFallback }

        public SelectResult SelectRange(IDocument document, string documentText, int start, int length)
        {
            // Substring throws when the range lies outside documentText, so callers must pass a
            // range found in this same text.
            var exact = documentText.Substring(start, length);
            var key = SourceKey(document);
            Mode last;
            _modeByDocument.TryGetValue(key, out last);

            // Once a document has needed the walk, index alignment is not retried for it. An
            // IndexAligned entry is recorded but never causes anything to be skipped.
            if (last != Mode.WalkFallback && TryIndexAligned(document, exact, start))
            {
                _modeByDocument[key] = Mode.IndexAligned;
                return SelectResult.Exact;
            }
            if (TryOccurrenceWalk(document, documentText, exact, start))
            {
                _modeByDocument[key] = Mode.WalkFallback;
                return SelectResult.Exact;
            }
            // Approximate results leave the cached mode unchanged, so the next call for this
            // document tries the exact strategies again.
            if (TrySelectContainingNode(document, exact))
            {
                Log.Info("DocumentSelector: fell back to containing-node selection");
                return SelectResult.Approximate;
            }
            Log.Info("DocumentSelector: match could not be selected in the editor");
            return SelectResult.Failed;
        }

        /// <summary>
        /// Cursor one character before the match start, Find Next, verify.
        /// </summary>
        private static bool TryIndexAligned(IDocument document, string exact, int start)
        {
            try
            {
                // For a match at index 0 the clamp keeps the cursor at 0. Success is decided only
                // by the read-back check, so landing on another copy of the text fails here.
                document.SetCursorPosition(Math.Max(0, start - 1));
                document.Select(exact);
                return SelectionMatches(document, exact);
            }
            catch (Exception ex)
            {
                Log.Error("DocumentSelector: index-aligned select failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Position the cursor before the Nth earlier occurrence of <paramref name="exact"/>,
        /// where N is the number of complete occurrences before the match start, then
        /// Find-Next to land exactly on the match. Both Selection.Select and Find Next use
        /// the host's text indexing, so this is exact even when the document text holds
        /// control characters that shift XML position counts.
        /// </summary>
        private static bool TryOccurrenceWalk(IDocument document, string documentText, string exact, int start)
        {
            try
            {
                // Example: in "cat, Cat, cat" with the match at index 10, earlier is 2, so the
                // loop selects three times and stops on the third occurrence.
                var earlier = CountOccurrencesBefore(documentText, exact, start);
                document.SetCursorPosition(0);
                var previous = 0;
                var skipped = 0;
                for (;;)
                {
                    document.Select(exact);
                    if (skipped == earlier) break;
                    var current = document.GetCursorPosition();
                    // This forces the resume point forward on every pass. The loop always ends
                    // after earlier + 1 selects, because skipped rises by one on each pass.
                    if (current <= previous) current = previous + 1; // guard against a non-advancing cursor
                    document.SetCursorPosition(current);
                    previous = current;
                    skipped++;
                }
                return SelectionMatches(document, exact);
            }
            catch (Exception ex)
            {
                Log.Error("DocumentSelector: occurrence walk failed", ex);
                return false;
            }
        }

        /// <summary>Last resort: select the whole text node containing the match.</summary>
        private static bool TrySelectContainingNode(IDocument document, string exact)
        {
            try
            {
                // Walks every text node in document order and selects the first one whose value
                // contains the match text.
                var nodes = document.GetXmlDocument()?.SelectNodes("//text()");
                if (nodes == null) return false;
                foreach (XmlNode node in nodes)
                {
                    // A match split across several text nodes, for example by inline markup, is
                    // found in no single node, and the method then returns false.
                    if (string.IsNullOrEmpty(node.Value) || TextSearch.Find(node.Value, exact, 0) == null)
                        continue;
                    // The parent element is selected when there is one; a parentless text node is
                    // selected directly.
                    document.Select(node.ParentNode ?? node);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("DocumentSelector: containing-node select failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Verify the active selection text against the expected match. Whitespace is
        /// normalized because topics wrap in the file while the selection text collapses them.
        /// </summary>
        private static bool SelectionMatches(IDocument document, string expected)
        {
            try
            {
                var selectedText = document.Selection?.GetText();
                // Example: a selection of "term\r\n  base" and an expected "Term base" both
                // collapse to single-spaced text and compare equal, ignoring case.
                return selectedText != null &&
                       string.Equals(Collapse(selectedText), Collapse(expected), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Error("DocumentSelector: selection verification failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Any run of whitespace, including line breaks and tabs, becomes one space, and both ends
        /// are trimmed.
        /// </summary>
        private static string Collapse(string text) => Regex.Replace(text, @"\s+", " ").Trim();

        /// <summary>How many complete earlier occurrences of <paramref name="value"/> start before <paramref name="limit"/>.</summary>
        private static int CountOccurrencesBefore(string text, string value, int limit)
        {
            // Only occurrences that start before limit count. The search resumes one past each
            // hit, so overlaps count too: for "aa" in "aaaa" with limit 3, the starts 0, 1 and 2
            // give 3.
            var count = 0;
            for (var i = 0; i < limit; i++)
            {
                i = text.IndexOf(value, i, StringComparison.OrdinalIgnoreCase);
                if (i < 0 || i >= limit) break;
                count++;
            }
            return count;
        }

        /// <summary>Changes when a different document is opened, so per-document state does not bleed across.</summary>
        private static string SourceKey(IDocument document)
        {
            // Documents with no source URL, or whose URL cannot be read, share the empty key and
            // therefore one cached mode.
            try { return document.GetSourceUrl() ?? ""; }
            catch { return ""; }
        }
    }
}
