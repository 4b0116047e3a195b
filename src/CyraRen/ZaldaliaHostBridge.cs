/*
 * Script-callable object that the panel page uses to read and edit the active document. GetText
 * returns the sanitized document XML. FindText and ReplaceText search the document's plain text
 * and use a DocumentSelector to place the editor selection before acting, and OpenUrl opens web
 * links. A single _busy flag, shared by GetText and Guarded, drops any call that arrives while
 * another is still running. _lastQuery and _lastMatchEnd carry the find position from one FindText
 * call to the next.
 */
using System;
using B3.PluginAPIKit;
using Zaldalia.Flare.Util;

namespace Zaldalia.Flare
{
    /// <summary>
    /// COM-visible surface exposed to the Zaldalia panel as window.ZaldaliaHost.
    /// Every method takes a single JSON-object-encoded string argument (keys depend on the
    /// method); the editing methods run Guarded so that a failure never reaches the host.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class ZaldaliaHostBridge
    {
        private readonly IEditorContext _editor;
        /// <summary>
        /// Where the next FindText for the same query resumes; a miss or a replacement clears it.
        /// </summary>
        private string _lastQuery;
        private int _lastMatchEnd;
        /// <summary>
        /// True for the whole of any bridge call; a call that arrives meanwhile sees it and returns
        /// without doing anything.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// One selector per bridge, so its per-document strategy cache lasts across calls.
        /// </summary>
        private readonly DocumentSelector _selector = new DocumentSelector();

        public ZaldaliaHostBridge(IEditorContext editor)
        {
            _editor = editor;
        }

        /// <summary>Active document XML, or "" if none is available.</summary>
        public string GetText(string json)
        {
            // The host can re-enter a COM getter while a previous bridge call is
            // still unwinding. Refuse re-entrant reads.
            if (_busy) return "";
            _busy = true;
            try
            {
                // With no active document the result is the empty string; otherwise highlight
                // elements and pending deletions are removed before the XML reaches the page.
                return DocumentXml.Sanitize(_editor.GetActiveDocument()?.GetDocumentXml() ?? "");
            }
            catch (Exception ex)
            {
                Log.Error("GetText failed", ex);
                return "";
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>Select the next occurrence of the query (wraps around).</summary>
        public void FindText(string json)
        {
            Guarded("FindText", () =>
            {
                var query = JsonParams.Get(JsonParams.Parse(json), "query");
                if (string.IsNullOrEmpty(query)) return;

                var document = _editor.GetActiveDocument();
                if (document == null) return;

                var text = document.GetDocumentText() ?? "";
                // Example: searching "term" in "term and term" first matches at 0 and stores end
                // 4. Repeating the search resumes at 4 and finds 9. A third call finds nothing and
                // resets, so a fourth selects index 0 again.
                var from = query == _lastQuery ? _lastMatchEnd : 0;
                var match = TextSearch.Find(text, query, from);
                if (match == null)
                {
                    // A miss selects nothing; only the following call starts again from the top.
                    _lastQuery = null; // wrap around on the next find
                    _lastMatchEnd = 0;
                    return;
                }

                _lastQuery = query;
                // The end is stored even when the selection then fails, so a repeated find moves
                // past a match the editor could not select.
                _lastMatchEnd = match.Index + match.Length;
                _selector.SelectRange(document, text, match.Index, match.Length);
            });
        }

        /// <summary>Select the next occurrence of query and replace it with replacement.</summary>
        public void ReplaceText(string json)
        {
            Guarded("ReplaceText", () =>
            {
                var parameters = JsonParams.Parse(json);
                var query = JsonParams.Get(parameters, "query");
                var replacement = JsonParams.Get(parameters, "replacement");
                // An empty replacement passes this check, so a match can be replaced with nothing.
                if (string.IsNullOrEmpty(query) || replacement == null) return;

                var document = _editor.GetActiveDocument();
                if (document == null) return;

                var text = document.GetDocumentText() ?? "";
                // ReplaceText always acts on the first match in the document, regardless of where
                // FindText last stopped.
                var match = TextSearch.Find(text, query, 0);
                if (match == null) return;

                // Never fall back to an approximate selection for a destructive action:
                // only a verified selection may be replaced.
                var selectResult = _selector.SelectRange(document, text, match.Index, match.Length);
                if (selectResult != SelectResult.Exact)
                {
                    Log.Info($"ReplaceText skipped: selection not verified ({selectResult})");
                    return;
                }

                Log.Info($"ReplaceText: applying replacement (TrackChange={SafeTrackChange(document)})");
                // The finally makes sure EndOperation runs even when the replacement throws;
                // Guarded then logs the exception.
                document.StartOperation("Zaldalia replace");
                try
                {
                    // Replaces the text inside the active selection.
                    document.Selection.ReplaceText(replacement);
                    // Marker cleanup happens inside the same operation as the replacement; its own
                    // failures are logged and do not undo the replacement.
                    RemoveSelectionMarkers(document);
                }
                finally
                {
                    document.EndOperation();
                }
                document.UpdateView();

                // The text has shifted, so the stored find position is discarded and the next find
                // starts from the top.
                _lastQuery = null;
                _lastMatchEnd = 0;
            });
        }

        /// <summary>Plugin version the panel consumes for update notes and the About footer.</summary>
        public string GetVersion(string json)
        {
            return PluginVersion.Current;
        }

        /// <summary>Open an http(s) URL in the system browser, from the About panel's link.</summary>
        public void OpenUrl(string json)
        {
            Guarded("OpenUrl", () =>
            {
                var url = JsonParams.Get(JsonParams.Parse(json), "url");
                if (string.IsNullOrEmpty(url)) return;
                // Only http and https URLs pass; any other scheme is logged and ignored.
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("OpenUrl refused non-http(s) url: " + url);
                    return;
                }
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// Exceptions from body are logged and swallowed, so the calling page never receives an
        /// error from these methods.
        /// </summary>
        private void Guarded(string name, Action body)
        {
            // The host can re-enter a COM method (a bridge call arriving while
            // the previous one is still unwinding) — see GetText. Drop re-entrant calls.
            if (_busy)
            {
                Log.Info(name + " ignored: another bridge call is in progress");
                return;
            }
            _busy = true;
            try
            {
                body();
            }
            catch (Exception ex)
            {
                Log.Error(name + " failed", ex);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Remove the SelectionMarker node(s) a host Select left behind. Flare serializes
        /// the translucent highlight as
        /// &lt;SelectionMarker markerid="…" markeroffset="…" markerstate="DisabledSelected" /&gt;;
        /// once the selection is replaced that node is orphaned and would otherwise be saved
        /// into the topic as literal markup.
        /// </summary>
        private static void RemoveSelectionMarkers(IDocument document)
        {
            try
            {
                // Every SelectionMarker in the document is removed, not only the one left by this
                // replacement.
                var markers = document.GetXmlDocument()?.SelectNodes(
                    "//*[local-name()='SelectionMarker']");
                if (markers == null || markers.Count == 0) return;
                foreach (System.Xml.XmlNode marker in markers)
                    document.RemoveDocumentNode(marker, false);
                Log.Info($"ReplaceText: removed {markers.Count} SelectionMarker node(s)");
            }
            catch (Exception ex)
            {
                Log.Error("Removing SelectionMarker nodes failed", ex);
            }
        }

        /// <summary>
        /// The track-change state is diagnostic only, so any failure reading it
        /// degrades to "unknown".
        /// </summary>
        private static string SafeTrackChange(IDocument document)
        {
            // Read only for the log line in ReplaceText; its value never changes what the
            // replacement does.
            try { return document.Selection?.TrackChange.ToString() ?? "unknown"; }
            catch { return "unknown"; }
        }

    }
}
