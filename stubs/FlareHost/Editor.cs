// Stands in for MadCap Flare: its XML editor, which holds the active topic.
using System;
using B3.PluginAPIKit;

namespace FlareHost
{
    public class Editor : IEditorContext
    {
        private TopicDocument _active;

        public event EventHandler DocumentSwitched;

        public IDocument GetActiveDocument() => _active;

        public void Activate(TopicDocument document)
        {
            _active = document;
            DocumentSwitched?.Invoke(this, EventArgs.Empty);
        }
    }
}
