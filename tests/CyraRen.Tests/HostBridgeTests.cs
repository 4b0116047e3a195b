/*
 * Tests drive ZaldaliaHostBridge through its JSON-string methods on topics loaded into
 * TopicDocument, then check the document's XML, selection and cursor. Each test builds its own
 * file, Editor and bridge through Open, so only the log file that OpenUrl writes is shared between
 * runs.
 */
using System;
using System.IO;
using FlareHost;
using Xunit;

namespace Zaldalia.Flare.Tests
{
    /// <summary>The bridge jobs as the panel drives them, on topics open in the Flare stand-in.</summary>
    public class HostBridgeTests
    {
        /// <summary>
        /// The MadCap namespace declaration lets the markup use MadCap: prefixes; without it
        /// XmlDocument.Load rejects the topic.
        /// </summary>
        private const string Html = "<html xmlns:MadCap=\"http://www.madcapsoftware.com/Schemas/MadCap.xsd\">";
        private const string Marker = "<SelectionMarker markerid=\"1\" markeroffset=\"0\" markerstate=\"DisabledSelected\" />";

        /// <summary>
        /// The document is made active before the bridge is built, so the bridge sees it from its
        /// first call.
        /// </summary>
        private static ZaldaliaHostBridge Open(string markup, out TopicDocument document)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, markup);
            document = new TopicDocument(path);
            var editor = new Editor();
            editor.Activate(document);
            return new ZaldaliaHostBridge(editor);
        }

        [Fact]
        public void GetText_drops_the_selection_marker_and_tracked_deletions()
        {
            // Change 1 is listed as a RemoveChange, so its content is expected to vanish along
            // with the marker; change 2 has no such entry and stays.
            var bridge = Open(Html +
                "<head><MadCap:changeData><MadCap:RemoveChange MadCap:id=\"1\" /></MadCap:changeData></head>" +
                "<body><p>Keep <MadCap:change MadCap:changes=\"1\">gone</MadCap:change>" + Marker +
                "<MadCap:change MadCap:changes=\"2\">added</MadCap:change>.</p></body></html>", out _);

            Assert.Equal(Html +
                "<head><MadCap:changeData><MadCap:RemoveChange MadCap:id=\"1\" /></MadCap:changeData></head>" +
                "<body><p>Keep <MadCap:change MadCap:changes=\"2\">added</MadCap:change>.</p></body></html>",
                bridge.GetText("{}"));
        }

        [Fact]
        public void FindText_selects_successive_occurrences_and_wraps_around()
        {
            // The query occurs three times: in lower case, in title case, and split by a newline
            // and indent, which the whitespace rule of the search still matches.
            var bridge = Open("<html><body><p>Use the style guide. The Style Guide says: follow the style\n      guide.</p></body></html>",
                out var document);
            var text = document.GetDocumentText();
            const string find = "{\"query\": \"style guide\"}";

            bridge.FindText(find);
            Assert.Equal("style guide", document.Selection.GetText());
            var firstEnd = document.GetCursorPosition();
            // 11 is the length of "style guide", so the cursor sits just past the first match.
            Assert.Equal(text.IndexOf("style guide", StringComparison.Ordinal) + 11, firstEnd);
            bridge.FindText(find);
            Assert.Equal("Style Guide", document.Selection.GetText());
            bridge.FindText(find);
            Assert.Equal("style\n      guide", document.Selection.GetText());
            bridge.FindText(find); // none left: nothing changes
            Assert.Equal("style\n      guide", document.Selection.GetText());
            // After the miss, the next call wraps to the start and selects the first match again.
            bridge.FindText(find);
            Assert.Equal(firstEnd, document.GetCursorPosition());

            bridge.FindText("{\"query\": \"\"}");
            Assert.Equal(firstEnd, document.GetCursorPosition());
        }

        [Fact]
        public void FindText_starts_over_once_the_topic_is_shorter_than_the_last_match_end()
        {
            var bridge = Open("<html><body><p>A long long term.</p></body></html>", out var document);
            bridge.FindText("{\"query\": \"term\"}");
            // Select searches from the cursor, which sits past "term" at 16, so without this reset
            // "long long " would not be found.
            document.SetCursorPosition(0);
            document.Select("long long ");
            document.Selection.ReplaceText(""); // an edit in the editor: "A term."

            // "term" first ended at 16; the topic is now "A term." of length 7, so this search
            // finds nothing, and the next starts over, selecting "term" at 2 and ending at 6.
            bridge.FindText("{\"query\": \"term\"}"); // finds none past the end
            bridge.FindText("{\"query\": \"term\"}");
            Assert.Equal(6, document.GetCursorPosition());
        }

        [Fact]
        public void ReplaceText_replaces_the_first_occurrence_and_removes_the_selection_marker()
        {
            var bridge = Open("<html><body><p>Use the style guide." + Marker + " The style guide is short.</p></body></html>",
                out var document);
            var before = document.GetDocumentXml();

            // With no replacement key, nothing changes, marker included.
            bridge.ReplaceText("{\"query\": \"style guide\"}");
            Assert.Equal(before, document.GetDocumentXml());

            // Case is ignored, only the first occurrence is replaced, and the marker is dropped.
            bridge.ReplaceText("{\"query\": \"Style Guide\", \"replacement\": \"house style\"}");
            Assert.Equal("<html><body><p>Use the house style. The style guide is short.</p></body></html>",
                document.GetDocumentXml());
        }

        [Fact]
        public void GetVersion_gives_the_plugin_version()
        {
            var bridge = Open("<html />", out _);
            // ToString(3) keeps major, minor and build only.
            Assert.Equal(typeof(ZaldaliaHostBridge).Assembly.GetName().Version.ToString(3), bridge.GetVersion("{}"));
        }

        [Fact]
        public void OpenUrl_refuses_a_link_that_is_not_http()
        {
            var bridge = Open("<html />", out _);
            bridge.OpenUrl("{\"url\": \"file:///etc/passwd\"}");

            var log = File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zaldalia", "FlarePlugin.log"));
            // EndsWith checks only the last entry, since the log may hold earlier lines.
            Assert.EndsWith("OpenUrl refused non-http(s) url: file:///etc/passwd" + Environment.NewLine, log);
        }
    }
}
