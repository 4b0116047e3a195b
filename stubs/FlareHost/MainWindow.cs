// Stands in for MadCap Flare: its main window, which is the plug-in's host, nav context, ribbon
// and parent form. It lists the topic files, shows the active topic's markup and holds the
// ribbon buttons and Tool Strip menus that a plug-in adds.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using B3.PluginAPIKit;

namespace FlareHost
{
    public class MainWindow : Form, IHost, INavContext, IRibbon, IRibbonTab, IRibbonGroup
    {
        private readonly Editor _editor;
        private readonly List<TopicDocument> _documents;
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ListBox _topics = new ListBox { Dock = DockStyle.Left, Width = 240 };
        private readonly TextBox _markup = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both
        };

        public MainWindow(Editor editor, IEnumerable<string> topicFiles)
        {
            _editor = editor;
            _documents = topicFiles.Select(path => new TopicDocument(path)).ToList();
            Text = "Flare";
            Width = 1000;
            Height = 700;
            Controls.Add(_markup);
            Controls.Add(_topics);
            Controls.Add(_ribbon);
            Controls.Add(_menu);
            MainMenuStrip = _menu;

            _editor.DocumentSwitched += (sender, e) => ShowActiveTopic();
            foreach (var document in _documents)
            {
                document.ViewUpdated += (sender, e) => ShowActiveTopic();
                _topics.Items.Add(document.GetSourceUrl());
            }
            _topics.SelectedIndexChanged += (sender, e) => _editor.Activate(_documents[_topics.SelectedIndex]);
            if (_documents.Count > 0) _topics.SelectedIndex = 0;
        }

        private void ShowActiveTopic() => _markup.Text = _editor.GetActiveDocument()?.GetDocumentXml() ?? "";

        public IEditorContext GetEditorContext() => _editor;
        public INavContext GetNavContext() => this;
        public Form GetParentForm() => this;
        public IRibbon GetRibbon() => this;
        /// <summary>
        /// Tab and group names are ignored and both calls return this window, so every button lands
        /// in one panel; Flare adds a named tab and group.
        /// </summary>
        public IRibbonTab AddNewRibbonTab(string name) => this;
        public IRibbonGroup AddNewRibbonGroup(string name) => this;

        public System.Windows.Controls.Button AddRibbonButton(RibbonControlData data)
        {
            // Only the label and command are used; the images and tooltip in data are dropped,
            // while Flare's ribbon shows them.
            var button = new System.Windows.Controls.Button { Content = data.Label, Command = data.Command };
            _ribbon.Controls.Add(new ElementHost { Child = button, Width = 96, Height = 32 });
            return button;
        }

        public IToolStripMenu CreateToolStripMenu(string name)
        {
            var menu = new ToolStripMenuItem(name);
            _menu.Items.Add(menu);
            return new ToolStripMenu(menu);
        }

        private class ToolStripMenu : IToolStripMenu
        {
            private readonly ToolStripMenuItem _menu;

            public ToolStripMenu(ToolStripMenuItem menu) => _menu = menu;

            public void AddMenuItem(string text, ICommand command) =>
                _menu.DropDownItems.Add(text, null, (sender, e) => command.Execute(null));
        }
    }
}
