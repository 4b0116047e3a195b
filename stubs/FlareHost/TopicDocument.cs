// Stands in for MadCap Flare: a topic open in Flare's XML editor, as the plug-in API shows it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using B3.PluginAPIKit;

namespace FlareHost
{
    /// <summary>
    /// An XHTML topic file. Its text is its text nodes in document order, concatenated; the cursor
    /// and the selection are indexes into that text.
    /// </summary>
    public class TopicDocument : IDocument, ISelection
    {
        private readonly string _path;
        private readonly XmlDocument _xml = new XmlDocument { PreserveWhitespace = true };
        private int _cursor;
        private int _selectionStart;
        private int _selectionLength;

        public TopicDocument(string path)
        {
            _path = path;
            _xml.Load(path);
        }

        /// <summary>Raised by UpdateView, for the main window to show the topic anew.</summary>
        public event EventHandler ViewUpdated;

        public ISelection Selection => this;
        public bool TrackChange => false;

        public string GetDocumentText() => string.Concat(TextNodes().Select(node => node.Value));
        public string GetDocumentXml() => _xml.OuterXml;
        public XmlDocument GetXmlDocument() => _xml;
        public string GetSourceUrl() => _path;
        public int GetCursorPosition() => _cursor;
        public void SetCursorPosition(int position) => _cursor = position;

        /// <summary>Selects the next occurrence at or after the cursor, ignoring case; none changes nothing.</summary>
        public void Select(string text)
        {
            var documentText = GetDocumentText();
            var index = documentText.IndexOf(text, Math.Min(_cursor, documentText.Length), StringComparison.OrdinalIgnoreCase);
            if (index < 0) return;
            _selectionStart = index;
            _selectionLength = text.Length;
            _cursor = index + text.Length;
        }

        /// <summary>Selects the node's text.</summary>
        public void Select(XmlNode node)
        {
            var offset = 0;
            foreach (var text in TextNodes())
            {
                for (var ancestor = text; ancestor != null; ancestor = ancestor.ParentNode)
                {
                    if (ancestor != node) continue;
                    _selectionStart = offset;
                    _selectionLength = node.InnerText.Length;
                    _cursor = offset + _selectionLength;
                    return;
                }
                offset += text.Value.Length;
            }
        }

        public string GetText() => GetDocumentText().Substring(_selectionStart, _selectionLength);

        /// <summary>Replaces the selected text in the text node or nodes that it covers.</summary>
        public void ReplaceText(string text)
        {
            var offset = 0;
            var inserted = false;
            foreach (var node in TextNodes())
            {
                var value = node.Value;
                var from = Math.Max(_selectionStart, offset) - offset;
                var to = Math.Min(_selectionStart + _selectionLength, offset + value.Length) - offset;
                offset += value.Length;
                if (from > to || from == to && _selectionLength > 0) continue;
                node.Value = value.Substring(0, from) + (inserted ? "" : text) + value.Substring(to);
                inserted = true;
            }
            _selectionLength = text.Length;
            _cursor = _selectionStart + text.Length;
        }

        /// <summary>Changes are never tracked here (TrackChange is false), so the node is simply removed.</summary>
        public void RemoveDocumentNode(XmlNode node, bool trackChange) => node.ParentNode?.RemoveChild(node);

        /// <summary>Flare groups an operation's edits into one undo step; this editor keeps no undo history.</summary>
        public void StartOperation(string name) { }

        public void EndOperation() { }

        public void UpdateView() => ViewUpdated?.Invoke(this, EventArgs.Empty);

        private IEnumerable<XmlNode> TextNodes() => _xml.SelectNodes("//text()").Cast<XmlNode>();
    }
}
